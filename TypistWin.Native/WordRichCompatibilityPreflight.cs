/*
 * Runs a preflight in which Word opens a temporary copy of the compatibility package and maps its
 * styles and fonts. The public entry point hands the work to WordOptionGate, and RunExclusive does
 * it inside that call. RunExclusive saves three Word settings, changes them, and opens the package
 * as a hidden document that StrictlyPreview inspects. It then puts the settings back and deletes
 * the temporary file. A shared 30-second budget, which also consults shouldProceed, is checked
 * before each Word read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TypistCore;

namespace TypistWin.Native;

static internal partial class WordRichCompatibilityPreflight
{
    /// <summary>
    /// Passes every argument unchanged to RunExclusive and returns its result, so the whole
    /// preflight runs within WordOptionGate.Run.
    /// </summary>
    internal static WordCompatibilityStyle Run(
        object application,
        RichCompatibilityContext context,
        RichDocumentDraft draft,
        int firstRow,
        int firstColumn,
        bool wholeExisting,
        object targetNormalStyle,
        Func<bool> shouldProceed,
        System.Collections.Generic.IReadOnlyList<string>? nativeScope = null) =>
        WordOptionGate.Run(() => RunExclusive(
            application,
            context,
            draft,
            firstRow,
            firstColumn,
            wholeExisting,
            targetNormalStyle,
            shouldProceed,
            nativeScope));

    static WordCompatibilityStyle RunExclusive(
        object application,
        RichCompatibilityContext context,
        RichDocumentDraft draft,
        int firstRow,
        int firstColumn,
        bool wholeExisting,
        object targetNormalStyle,
        Func<bool> shouldProceed,
        System.Collections.Generic.IReadOnlyList<string>? nativeScope)
    {
        // The same budget goes to StrictlyPreview, so the time limit covers the preview as well as
        // the setup and teardown.
        var budget = new ReadOperationBudget(TimeSpan.FromSeconds(30), shouldProceed);
        void Throw() => budget.ThrowIfExpired();
        bool Proceed() { Throw(); return true; }
        // Checks the budget before each read, so an expired budget stops the run before another
        // Word call.
        T Run<T>(Func<T> read) { Throw(); return read(); }
        // These original values are captured before anything changes, because the finally block
        // writes them back.
        var options = Run(() => application.GetType().InvokeMember("Options", System.Reflection.BindingFlags.GetProperty, null, application, null, CultureInfo.InvariantCulture)!);
        var security = Run(() => (int)application.GetType().InvokeMember("AutomationSecurity", System.Reflection.BindingFlags.GetProperty, null, application, null, CultureInfo.InvariantCulture)!);
        var alerts = Run(() => (int)application.GetType().InvokeMember("DisplayAlerts", System.Reflection.BindingFlags.GetProperty, null, application, null, CultureInfo.InvariantCulture)!);
        var links = Run(() => (bool)options.GetType().InvokeMember("UpdateLinksAtOpen", System.Reflection.BindingFlags.GetProperty, null, options, null, CultureInfo.InvariantCulture)!);
        // A new GUID in the name keeps concurrent or leftover preflight files from sharing a path.
        var file = Path.Combine(Path.GetTempPath(), "WordTypist-compatibility-" + Guid.NewGuid().ToString("N") + ".xml");
        WordCompatibilityStyle? mapped = null;
        Exception? primary = null;
        try
        {
            // Only the budget is checked between segments; the value returned by Select is not
            // kept.
            foreach (var segment in draft.Segments)
            {
                Throw();
                RichInitialTypingFont.Select(segment.Content);
            }
            // The package is written as UTF-8 without a byte-order mark.
            File.WriteAllText(file, context.Package, new UTF8Encoding(false));
            Throw();
            // Each setting is changed only after its original value has been read, so the finally
            // block can always restore it.
            WordRichFormat.Mutate(Proceed, () => Run(() => application.GetType().InvokeMember("AutomationSecurity", System.Reflection.BindingFlags.SetProperty, null, application, [3], CultureInfo.InvariantCulture)), null);
            WordRichFormat.Mutate(Proceed, () => Run(() => application.GetType().InvokeMember("DisplayAlerts", System.Reflection.BindingFlags.SetProperty, null, application, [0], CultureInfo.InvariantCulture)), null);
            WordRichFormat.Mutate(Proceed, () => Run(() => options.GetType().InvokeMember("UpdateLinksAtOpen", System.Reflection.BindingFlags.SetProperty, null, options, [false], CultureInfo.InvariantCulture)), null);
            var documents = Run(() => application.GetType().InvokeMember("Documents", System.Reflection.BindingFlags.GetProperty, null, application, null, CultureInfo.InvariantCulture)!);
            // OwnedCompatibilityPreview receives the opener, the mapping step and a closer that
            // calls Close(0) on the opened document. The document is opened hidden, left out of
            // the recent-files list, and opened with repair enabled.
            OwnedCompatibilityPreview.Run(
                Throw,
                () => Run(() => (object)((dynamic)documents).Open(FileName: file, ConfirmConversions: false, ReadOnly: false,
                    AddToRecentFiles: false, PasswordDocument: string.Empty, PasswordTemplate: string.Empty, Revert: false,
                    WritePasswordDocument: string.Empty, WritePasswordTemplate: string.Empty, Format: 14L, Visible: false,
                    OpenAndRepair: true, DocumentDirection: 0, NoEncodingDialog: true)),
                owned => mapped = StrictlyPreview(owned, context, draft, nativeScope, firstRow, firstColumn, wholeExisting, targetNormalStyle, budget),
                owned => ((dynamic)owned).Close(0));
        }
        catch (Exception error)
        {
            // The failure is recorded so that a later restore error cannot replace it.
            primary = error;
            throw;
        }
        finally
        {
            // Restores the settings in reverse order and keeps only the first restore error, so
            // one failed restore does not skip the others.
            Exception? restoreError = null;
            void Restore(Action action) { try { action(); } catch (Exception e) { restoreError ??= e; } }
            Restore(() => options.GetType().InvokeMember("UpdateLinksAtOpen", System.Reflection.BindingFlags.SetProperty, null, options, [links], CultureInfo.InvariantCulture));
            Restore(() => application.GetType().InvokeMember("AutomationSecurity", System.Reflection.BindingFlags.SetProperty, null, application, [security], CultureInfo.InvariantCulture));
            Restore(() => application.GetType().InvokeMember("DisplayAlerts", System.Reflection.BindingFlags.SetProperty, null, application, [alerts], CultureInfo.InvariantCulture));
            // A failed delete is ignored so that it cannot hide the result or the main error.
            try { File.Delete(file); } catch (Exception) { }
            // A restore error is raised only when the main work succeeded; otherwise the original
            // exception continues unchanged.
            if (primary == null && restoreError != null) throw restoreError;
        }
        // Checks the budget one last time, so a preflight that finishes after expiry still fails
        // instead of returning a mapping.
        Throw();
        return mapped!;
    }

    /// <summary>
    /// Returns a localized failure whose text ends with a P-prefixed number; CallerLineNumber
    /// supplies that number unless the caller passes one.
    /// </summary>
    static InvalidOperationException Unknown([System.Runtime.CompilerServices.CallerLineNumber] int line = 0) => new(Loc.T("无法可靠预检目标的样式和字体环境，请在普通新文档中重试。") + $"（P{line}）");
    internal static void RequireNativeScope(System.Collections.Generic.IReadOnlyList<string> expected, System.Collections.Generic.IReadOnlyList<string> actual)
    {
        // The comparison is ordinal and depends on order, so the same names in a different order
        // or with a different count count as a mismatch.
        if (!expected.SequenceEqual(actual, StringComparer.Ordinal)) throw Unknown(81);
    }
}
