/*
 * Validates the RTF and HTML clipboard strings, then runs the exclusive Word import through
 * WordOptionGate.Run and returns its draft.
 */
using System;
using TypistCore;

namespace TypistWin.Native;

public static partial class WordRichImporter
{
    public static RichDocumentDraft Import(
        object application,
        string rtf,
        string html,
        Func<bool>? mayProceed = null,
        string? declaredSnapshotPlainText = null)
    {
        // Validation runs before the gate is entered.
        RichClipboardPreflight.Validate(rtf, html);
        return WordOptionGate.Run(() => ImportExclusive(application, rtf, html, mayProceed, declaredSnapshotPlainText));
    }
}
