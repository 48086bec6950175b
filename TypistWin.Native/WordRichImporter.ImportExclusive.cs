/*
 * Imports Word clipboard content (RTF or HTML) as a rich draft by writing it to a temp file and
 * opening that file invisibly in the user's running Word instance, then reading it back. Word's
 * macro security, link-update and alert settings and the user's active selection are recorded
 * first, and the settings are put back afterwards. The opened copy's WordOpenXML body is walked
 * block by block, and a cursor keeps each XML paragraph or table matched to its live COM object
 * for formatting reads. A finally block closes the copy, restores the settings, reselects the
 * user's range only if the ownership checks still pass, and deletes the temp file.
 */
using System.Xml.Linq;
using TypistCore;
using File = System.IO.File;
using Path = System.IO.Path;

namespace TypistWin.Native;

public static partial class WordRichImporter
{
    private static RichDocumentDraft ImportExclusive(
        dynamic application,
        string? rtf,
        string? html,
        Func<bool>? mayProceed = null,
        string declaredSnapshotPlainText = "")
    {
        dynamic? imported = null;
        object? originalDocument = null;
        dynamic? originalSelection = null;
        dynamic? originalWindow = null;
        // The monitor is disposed by the outermost finally, so it is released even when an early
        // read throws.
        UserActivityMonitor? ownershipActivity = new();
        try
        {
            // Word is the one application that can overwrite the caller's selection. Arm its own
            // activity monitor before every COM mutation, including attribute capture, so no
            // successful read can hide stale user friction.
            try { ownershipActivity.Start(); } catch (Exception) { }
            // Baseline for HasRealActivitySince, taken after the monitor starts so activity from
            // that point on counts.
            var ownershipBaseline = UserActivityMonitor.Now;
            // Compared with the foreground window at restore time; if focus has moved, the
            // selection is left alone.
            var originalForeground = NativeMethods.GetForegroundWindow();
            int originalStart = 0, originalEnd = 0;
            var sourceBudget = new ReadOperationBudget(TimeSpan.FromSeconds(30), mayProceed);
            // A new GUID per call keeps concurrent imports from sharing a file; the extension
            // follows which payload is present, with RTF taking precedence.
            var file = Path.Combine(Path.GetTempPath(), "WordTypist-import-" + Guid.NewGuid().ToString("N") +
                                    (rtf != null ? ".rtf" : ".html"));
            // These reads happen before the inner try, so if one fails nothing has been changed or
            // written yet and there is nothing to restore or delete.
            dynamic originalOptions = Safely(() => (object)application.Options);
            var security = Safely(() => (int)application.AutomationSecurity);
            var links = Safely(() => (bool)originalOptions.UpdateLinksAtOpen);
            var alerts = Safely(() => (int)application.DisplayAlerts);
            var completed = false;
            Exception? restoreError = null;
            try
            {
                ThrowIfStopped();
                var documents = Safely(() => application.Documents);
                // Preserve Word's user-visible insertion point without cloning Selection: clones
                // and foreign controls COM-alias a live Selection.
                if (Safely(() => (int)documents.Count) > 0)
                {
                    originalDocument = Safely(() => (object)application.ActiveDocument);
                    originalWindow = Safely(() => application.ActiveWindow);
                    dynamic selection = Safely(() => (object)application.Selection);
                    dynamic selectionRange = Safely(() => (object)selection.Range);
                    originalSelection = Safely(() => (object)selectionRange.Duplicate);
                    originalStart = Safely(() => (int)originalSelection.Start);
                    originalEnd = Safely(() => (int)originalSelection.End);
                }
                if (rtf != null)
                {
                    // Each char is written as one byte, so the RTF string must hold only values
                    // 0–255; for example 'é' (0xE9) becomes byte 0xE9, while any char above 0xFF
                    // would be lost and is rejected instead.
                    if (rtf.Any(static ch => ch > byte.MaxValue))
                        throw new FormatException(Loc.T("剪贴板 RTF 编码无法无损读取，请重新从 Word 复制。"));
                    File.WriteAllBytes(file, rtf.Select(static ch => (byte)ch).ToArray());
                }
                else
                {
                    // Any text before the first '<' is dropped, so Word receives markup only.
                    var start = html!.IndexOf('<');
                    if (start < 0) throw new FormatException(Loc.T("剪贴板 HTML 不完整。"));
                    // UTF8Encoding(true) writes a byte-order mark, which lets Word detect the
                    // encoding of the HTML file.
                    File.WriteAllText(file, html[start..], new System.Text.UTF8Encoding(true));
                }
                ThrowIfStopped();
                application.AutomationSecurity = 3; // disable all macros/add-ins
                ThrowIfStopped();
                // Each setting change is preceded by a stop check, so a cancelled import stops
                // before making any further change.
                originalOptions.UpdateLinksAtOpen = false;
                ThrowIfStopped();
                application.DisplayAlerts = 0;
                ThrowIfStopped();
                // Read-only, hidden, Revert and no recent-files entry let Word open the temp copy
                // without showing it or adding it to the user's recent list.
                WordRichFormat.ReadOwned(ThrowIfStopped, () =>
                {
                    imported = documents.Open(FileName: file, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false,
                        Visible: false, Revert: true);
                    return imported;
                }, TakeOwnership);
                // Open can yield nothing; without a document there is no body to read.
                var source = imported ?? throw new InvalidOperationException(Loc.T("Word 未提供可读取的正文结构。"));
                // Any non-empty collection of these object kinds rejects the whole import rather
                // than producing a partial copy.
                if (HasAny(() => source.InlineShapes) || HasAny(() => source.Shapes) ||
                    HasAny(() => source.OMaths) || HasAny(() => source.Fields) ||
                    HasAny(() => source.Comments) || HasAny(() => source.Revisions) ||
                    HasAny(() => source.Footnotes) || HasAny(() => source.Endnotes) ||
                    HasAny(() => source.ContentControls))
                    throw new FormatException(Loc.T("暂不支持图片、公式、域、批注、修订、脚注或内容控件。请移除后重新复制。"));
                var content = Safely(() => source.Content);
                var text = Safely(() => (string)content.WordOpenXML);
                // Kept as a mutable list because table cells with texture shading add warnings
                // below.
                List<string> warnings = RichPresentationPreflight.AssessForImport(text).ToList();
                var body = WordRichFormat.Body(text);
                WordRichFormat.ValidateSourceComplexity(body, ThrowIfStopped);
                // SingleOrDefault gives null when the package has no styles element and throws if
                // it has more than one.
                var routing = new RichFontRouting(
                    XDocument.Parse(text).Descendants(W + "styles").SingleOrDefault());
                // The result is queried with each XML paragraph, and its membership is passed to
                // ReadParagraph.
                var copiedMarks = RichTerminalSourceProof.CopiedMarks(body, declaredSnapshotPlainText);
                var blocks = new List<RichBlock>();
                // cursor is a character position in the opened copy; each block read moves it to
                // that block's end so the next XML block maps to the next native range.
                int tableIndex = 0, cursor = 0;
                foreach (var sourceBlock in WordXmlBody.Blocks(body))
                {
                    ThrowIfStopped();
                    if (sourceBlock.Name == W + "sectPr") continue;
                    if (sourceBlock.Name == W + "p")
                    {
                        // A collapsed range at cursor lies inside the next paragraph, so
                        // Paragraphs.Item(1) is the native paragraph matching this XML element.
                        var range = Safely(() => source.Range(cursor, cursor));
                        var paragraphs = Safely(() => range.Paragraphs);
                        var p = Safely(() => paragraphs.Item(1));
                        blocks.Add(new RichParagraphBlock(ReadParagraph((object)source, (object)p, sourceBlock, routing, ThrowIfStopped,
                            copiedMarks.Contains(sourceBlock))));
                        var pRange = Safely(() => p.Range);
                        cursor = Safely(() => (int)pRange.End);
                    }
                    else if (sourceBlock.Name == W + "tbl")
                    {
                        var tables = Safely(() => source.Tables);
                        // Tables are counted in XML order and looked up 1-based, so the third
                        // w:tbl reads Tables.Item(3).
                        int index = ++tableIndex;
                        var nativeTable = Safely(() => tables.Item(index));
                        var nativeRows = Safely(() => nativeTable.Rows);
                        var columns = Safely(() => nativeTable.Columns);
                        var tableRange = Safely(() => nativeTable.Range);
                        var cells = Safely(() => nativeTable.Range.Cells);
                        int rowCount = Safely(() => (int)nativeTable.Rows.Count);
                        int columnCount = Safely(() => (int)nativeTable.Columns.Count);
                        // A 3×4 table must report 12 cells at nesting level 1; a merge or split
                        // changes the count, a nested table changes the level, and either is
                        // rejected.
                        if (!Safely(() => (bool)nativeTable.Uniform) ||
                            Safely(() => (int)cells.NestingLevel) != 1 ||
                            Safely(() => (int)cells.Count) != rowCount * columnCount)
                            throw new FormatException(Loc.T("暂不支持合并、拆分或嵌套表格。"));
                        var tableRows = new List<IReadOnlyList<RichCell>>();
                        // XML rows and cells are indexed with the native 1-based row and column
                        // minus one, which relies on the uniform-grid check above.
                        var nativeRowsInOrder = sourceBlock.Elements(W + "tr").ToArray();
                        for (int row = 1; row <= rowCount; row++)
                        {
                            ThrowIfStopped();
                            var cellsInRow = new List<RichCell>();
                            var sourceRow = nativeRowsInOrder[row - 1].Elements(W + "tc").ToArray();
                            for (int column = 1; column <= columnCount; column++)
                            {
                                var cell = Safely(() => nativeTable.Cell(row, column));
                                var cellRange = Safely(() => cell.Range);
                                var cellParagraphs = Safely(() => cellRange.Paragraphs);
                                var nativeBorders = Safely(() => cell.Borders);
                                var shading = Safely(() => cell.Shading);
                                var paragraphs = new List<RichParagraph>();
                                // Cell paragraphs are matched positionally: the n-th w:p of the
                                // XML cell reads native paragraph n.
                                int paragraphNumber = 1;
                                foreach (var sourceParagraph in sourceRow[column - 1].Elements(W + "p"))
                                {
                                    int paragraphIndex = paragraphNumber++;
                                    var p = Safely(() => cellParagraphs.Item(paragraphIndex));
                                    paragraphs.Add(ReadParagraph((object)source, (object)p, sourceParagraph, routing,
                                        ThrowIfStopped, copiedMarks.Contains(sourceParagraph)));
                                }
                                const int wdBorderTop = -1, wdBorderLeft = -2, wdBorderBottom = -3, wdBorderRight = -4;
                                var borders = new List<RichBorder>();
                                foreach (int side in new[] { wdBorderTop, wdBorderLeft, wdBorderBottom, wdBorderRight })
                                {
                                    var border = Safely(() => nativeBorders.Item(side));
                                    // Width and color are read only when a line exists; a border
                                    // whose style is None stores zeros.
                                    int style = Safely(() => (int)border.LineStyle);
                                    borders.Add(new RichBorder(style,
                                        style == RichBorderStyle.None ? 0 : Safely(() => (int)border.LineWidth),
                                        style == RichBorderStyle.None ? 0 : Safely(() => unchecked((int)border.Color))));
                                }
                                // One warning is added for each cell that has a texture.
                                if (Safely(() => (int)shading.Texture) != 0)
                                    warnings.Add(Loc.T("表格纹理填充不会复制；将保留可读取的纯色底纹。"));
                                cellsInRow.Add(new RichCell(paragraphs,
                                    Safely(() => (double)cell.Width),
                                    Safely(() => unchecked((int)shading.BackgroundPatternColor)),
                                    Safely(() => (int)cell.VerticalAlignment), borders));
                            }
                            tableRows.Add(cellsInRow);
                        }
                        blocks.Add(new RichTableBlock(tableRows, Safely(() => (int)nativeRows.Alignment),
                            Safely(() => (double)nativeRows.LeftIndent),
                            Safely(() => (double)nativeTable.TopPadding),
                            Safely(() => (double)nativeTable.BottomPadding),
                            Safely(() => (double)nativeTable.LeftPadding),
                            Safely(() => (double)nativeTable.RightPadding)));
                        // Moving the cursor past the whole table keeps the next paragraph lookup
                        // from landing inside a cell.
                        cursor = Safely(() => (int)tableRange.End);
                    }
                    else throw new FormatException(Loc.T("正文包含暂不支持的结构，请先转换为普通段落和矩形表格。"));
                }
                var draft = new RichDocumentDraft(blocks, warnings);
                // Set just before returning, so the finally can tell success from failure when
                // deciding whether to throw restoreError.
                completed = true;
                return draft;
            }
            finally
            {
                // Ownership is measured before the copy is closed, so the snapshot reflects the
                // state before Close can shift Word's focus.
                bool restoreOwned = SelectionStillOwned();
                try
                {
                    // Close(0) discards changes to the read-only copy; the nested finally still
                    // restores settings if Close throws.
                    if (imported != null) imported.Close(0);
                }
                finally
                {
                    // Each setting is restored separately, so one failure does not skip the
                    // others; only the first error is kept.
                    RestoreApplicationOwnedState(() => application.AutomationSecurity = security);
                    RestoreApplicationOwnedState(() => originalOptions.UpdateLinksAtOpen = links);
                    RestoreApplicationOwnedState(() => application.DisplayAlerts = alerts);
                    try
                    {
                        // The activity, foreground and active-document checks are repeated here
                        // because time has passed since SelectionStillOwned ran.
                        bool sameDocument = originalDocument != null && originalWindow != null &&
                            ownershipActivity.IsHealthy && !ownershipActivity.HasRealActivitySince(ownershipBaseline) &&
                            NativeMethods.GetForegroundWindow() == originalForeground &&
                            (object)application.ActiveDocument == originalDocument;
                        // -1 marks the positions as unread when the document is no longer the
                        // same.
                        int currentStart = sameDocument ? (int)originalWindow.Selection.Range.Start : -1;
                        int currentEnd = sameDocument ? (int)originalWindow.Selection.Range.End : -1;
                        bool selectionReset = sameDocument && ImportSelectionOwnership.IsMeasuredReset(
                            originalStart, currentStart, currentEnd);
                        // Reselection needs either a measured reset, or the earlier ownership
                        // snapshot plus a fresh mayProceed and an unchanged range, and in both
                        // cases no user activity and an unchanged foreground window.
                        if (sameDocument &&
                            (selectionReset ||
                             restoreOwned && (mayProceed?.Invoke() ?? true) &&
                             currentStart == originalStart && currentEnd == originalEnd) &&
                            (selectionReset || (mayProceed?.Invoke() ?? true)) &&
                            ownershipActivity.IsHealthy && !ownershipActivity.HasRealActivitySince(ownershipBaseline) &&
                            NativeMethods.GetForegroundWindow() == originalForeground)
                            originalSelection?.Select();
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The temp file is removed last, after Word has closed it, and a failed
                        // delete is ignored.
                        try { File.Delete(file); } catch { }
                    }
                }
                // On success a restore failure replaces the result; after a failure the original
                // exception propagates instead.
                if (completed && restoreError != null) throw restoreError;
            }

            // Every COM read and loop step passes through this check, which consults the 30-second
            // budget built with mayProceed.
            void ThrowIfStopped() => sourceBudget.Observe();

            // All live Word reads go through WordRichFormat.Read together with the stop check.
            T Safely<T>(Func<T> read) => WordRichFormat.Read(ThrowIfStopped, read);

            // Reads a COM collection and tests its Count; both reads go through Safely.
            bool HasAny(Func<object> collection)
            {
                dynamic items = Safely(collection);
                return Safely(() => (int)items.Count) > 0;
            }

            // Ownership of the opened copy, published the moment Word hands it over, so the
            // finally below closes it whatever happens next.
            void TakeOwnership(object document) => imported = document;

            // Any COM failure while checking counts as not owned, so a broken connection never
            // leads to reselection.
            bool SelectionStillOwned()
            {
                try
                {
                    return originalDocument != null && originalWindow != null && ImportSelectionOwnership.MayRestore(
                        mayProceed?.Invoke() ?? true,
                        ownershipActivity.IsHealthy,
                        ownershipActivity.HasRealActivitySince(ownershipBaseline),
                        NativeMethods.GetForegroundWindow() == originalForeground,
                        (object)application.ActiveDocument == originalDocument,
                        (int)originalWindow.Selection.Range.Start == originalStart
                        && (int)originalWindow.Selection.Range.End == originalEnd);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // Keeps the first failure for the finally's rethrow instead of stopping the remaining
            // restores.
            void RestoreApplicationOwnedState(Action restore)
            {
                try { restore(); }
                catch (Exception error) { restoreError ??= error; }
            }
        }
        finally { ownershipActivity?.Dispose(); }
    }
}
