using System;
using Microsoft.CSharp.RuntimeBinder;

namespace TypistWin.Native;

/// <summary>
/// A minimal late-bound Word (OLE Automation) reader for the geometry a document's compatibility checks
/// need. It reads page setup (orientation, page width/height, margins, gutter), sections, text columns
/// (count, width, spacing), tables and rows.
///
/// The shared corpus-quarantine cleanup state is owned by `WordApplicationExclusivity`; the members below
/// forward to it.
/// </summary>
internal static partial class WordRichCompatibilityPreflight
{
    public static string CorpusQuarantineCleanupError => WordApplicationExclusivity.CorpusQuarantineCleanupError;

    public static bool IsQuarantineCleanupLockTimeoutException(Exception exception) =>
        WordApplicationExclusivity.IsCorpusQuarantineCleanupLockTimeoutException(exception);
}
