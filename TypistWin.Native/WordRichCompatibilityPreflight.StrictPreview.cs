/*
 * Runs a budgeted strict preview of a rich-text draft against a scratch Word document. A paragraph
 * probe reads the anchor paragraph's XML, and the compatibility context rebuilt from the scratch
 * content must be equivalent to the one supplied. When a native scope is given, body structure and
 * the scope captured at the first row and column must match as well. Only then does Preview run,
 * with callbacks that check the budget.
 */
using System;
using System.Collections.Generic;
using TypistCore;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    /// <summary>
    /// Each padding reader casts a late-bound table property to double.
    /// </summary>
    private static double Top(dynamic table) => (double)table.TopPadding;
    private static double Bottom(dynamic table) => (double)table.BottomPadding;
    private static double Left(dynamic table) => (double)table.LeftPadding;
    private static double Right(dynamic table) => (double)table.RightPadding;
    private static dynamic Cell(dynamic table, int row, int column) => table.Cell(row, column);

    internal static WordCompatibilityStyle StrictlyPreview(
        object owned,
        RichCompatibilityContext context,
        RichDocumentDraft draft,
        IReadOnlyList<string>? nativeScope,
        int firstRow,
        int firstColumn,
        bool wholeExisting,
        object? targetNormalStyle,
        ReadOperationBudget budget)
    {
        void Check() => budget.Check();
        // Returns true after a budget check, so the check can sit inside boolean conditions.
        bool CheckedTrue()
        {
            Check();
            return true;
        }
        // Passes every guarded read the budget check, through WordRichFormat.Read.
        T Read<T>(Func<T> read) => WordRichFormat.Read(Check, read);
        Check();
        object scratch = owned!;
        var ordinal = context.AnchorParagraphOrdinal;
        var probe = new ParagraphProbe { scratch = scratch, ordinal = ordinal, scope = new ReadScope { check = Check, context = context } };
        var target = Read(() => probe.ParagraphXml());
        // With no native scope, only the content, the target paragraph and the existing-table flag
        // are compared.
        if (nativeScope is null) context.RequireEquivalent(
            RichCompatibilityContext.Create(probe.ReadContentXml(), target, context.InExistingTable));
        else
        {
            var bodyStructure = Read(() => probe.ParagraphCount());
            context.RequireEquivalent(RichCompatibilityContext.CreateWithBodyStructure(
                probe.ReadContentXml(), target, context.InExistingTable, ordinal, bodyStructure));
            // The scope is captured afresh from the scratch document.
            RequireNativeScope(nativeScope, CaptureNativeScope(scratch, context, draft, firstRow, firstColumn, Check));
        }
        Check();
        return Preview(scratch, context, draft, firstRow, firstColumn, wholeExisting, targetNormalStyle, Check, CheckedTrue);
    }
}
