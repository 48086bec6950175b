using System;
using System.Collections.Generic;
using TypistCore;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    private const int MsoAutomationSecurityForceDisable = 3;
    private const int WdAlertsNone = 0;

    private static double Top(dynamic table) => (double)table.TopPadding;
    private static double Bottom(dynamic table) => (double)table.BottomPadding;
    private static double Left(dynamic table) => (double)table.LeftPadding;
    private static double Right(dynamic table) => (double)table.RightPadding;
    private static dynamic Cell(dynamic table, int row, int column) => table.Cell(row, column);

    internal static WordCompatibilityStyle StrictlyPreview(
        dynamic word,
        string file,
        RichCompatibilityContext context,
        RichDocumentDraft draft,
        IReadOnlyList<string>? nativeScope,
        int firstRow,
        int firstColumn,
        bool wholeExisting,
        object? targetNormalStyle,
        ReadOperationBudget budget)
    {
        void Check() => budget.Observe();
        bool CheckedTrue()
        {
            Check();
            return true;
        }
        T Read<T>(Func<T> read) => WordRichFormat.Read(Check, read);
        dynamic? options = BlockingInterop.Get(() => word.Options);
        int security = BlockingInterop.Get(() => (int)word.AutomationSecurity);
        int alerts = BlockingInterop.Get(() => (int)word.DisplayAlerts);
        bool links = BlockingInterop.Get(() => (bool)options!.UpdateLinksAtOpen);
        dynamic? documents = null;
        dynamic? owned = null;
        WordCompatibilityStyle mapped;
        try
        {
            BlockingInterop.Call(() => { word.AutomationSecurity = MsoAutomationSecurityForceDisable; });
            BlockingInterop.Call(() => { options!.UpdateLinksAtOpen = false; });
            BlockingInterop.Call(() => { word.DisplayAlerts = WdAlertsNone; });
            documents = BlockingInterop.Get(() => word.Documents);
            owned = BlockingInterop.Call(() => documents!.Open(
                FileName: file,
                ConfirmConversions: false,
                ReadOnly: false,
                AddToRecentFiles: false,
                Visible: false,
                NoEncodingDialog: true));
            Check();
            object scratch = owned!;
            var ordinal = context.AnchorParagraphOrdinal;
            var target = Read(() => InspectTarget(scratch, ordinal));
            if (nativeScope is null) context.RequireEquivalent(
                RichCompatibilityContext.Create(ReadBody(scratch), target, context.InExistingTable));
            else
            {
                var bodyStructure = Read(() => ReadBodyStructure(scratch).Hash);
                context.RequireEquivalent(RichCompatibilityContext.CreateWithBodyStructure(
                    ReadBody(scratch), target, context.InExistingTable, ordinal, bodyStructure));
                RequireNativeScope(nativeScope, CaptureNativeScope(scratch, context, draft, firstRow, firstColumn, Check));
            }
            Check();
            mapped = Preview(scratch, context, draft, firstRow, firstColumn, wholeExisting, targetNormalStyle, Check, CheckedTrue);
        }
        finally
        {
            BlockingInterop.TryFinalRelease(() => word.AutomationSecurity = security);
            BlockingInterop.TryFinalRelease(() => options!.UpdateLinksAtOpen = links);
            BlockingInterop.TryFinalRelease(() => word.DisplayAlerts = alerts);
            BlockingInterop.Close(ref owned);
            BlockingInterop.Release(ref documents);
            BlockingInterop.Close(ref options);
        }
        return mapped;
    }
}
