using System;
using TypistCore;

namespace TypistWin.Native
{
    public sealed partial class WordRichTarget : IRichTypingTarget
    {
        private sealed partial class ParagraphReader : IDocumentReader
        {
            public DocState StateForResume()
            {
                bqy.InvalidateBlockStarts();
                try { return State(); }
                catch (InvalidOperationException ex) when (
                    ex.Data["WordTypist.ParagraphSnapshotFailure"] is ParagraphSnapshotFailureDiagnostic diagnostic &&
                    diagnostic.Stage == ParagraphSnapshotFailureDiagnostic.RelocationAnchorUnavailable)
                {
                    bqy.CheckDocument();
                    var conflict = bqy._readGuard?.QuickCheck(new TargetExpectation { DocumentLength = (0, int.MaxValue), Cursor = (0, int.MaxValue) });
                    if (conflict is not null) throw new InvalidOperationException(conflict.Message);
                    dynamic paragraph = bqy.Paragraph(bqz);
                    int start = (int)paragraph.Range.Start;
                    int end = (int)paragraph.Range.End - 1;

                    // The paragraph mark is virtual and therefore outside the
                    // snapshot.  Guard and synchronize the exact canonical
                    // body, then bind Word's original selection coordinates
                    // relative to that body.  A collapsed virtual-mark cursor
                    // maps to the body end.  A genuine selection containing
                    // that mark is stale and must never be reported as a
                    // collapsed cursor.
                    var live = bqy._bridge.State();
                    if (live.DocumentId != bqy.DocumentId || !live.InMainStory ||
                        live.Protected || live.TrackRevisions ||
                        live.SelectionStart < start || live.SelectionEnd > end)
                        throw;
                    return live with
                    {
                        SelectionStart = live.SelectionStart - start,
                        SelectionEnd = live.SelectionEnd - start,
                    };
                }
            }

            public string ReadAllForResume()
            {
                bqy.InvalidateBlockStarts();
                try { return ReadAll(); }
                catch (InvalidOperationException ex) when (
                    ex.Data["WordTypist.ParagraphSnapshotFailure"] is ParagraphSnapshotFailureDiagnostic diagnostic &&
                    diagnostic.Stage == ParagraphSnapshotFailureDiagnostic.RelocationAnchorUnavailable)
                {
                    bqy.CheckDocument();
                    object range = ((dynamic)bqy.Paragraph(bqz)).Range;
                    return WordRichFormat.ParagraphText(range) + "\r";
                }
            }
            public string Read(int start, int end) => ReadAll().Substring(start, end - start);

            public DocumentReadSnapshot ReadVerificationSnapshot(string expectedDocumentId) =>
                new(expectedDocumentId, ReadAll(), true);

            private void Guard()
            {
                bqy.CheckDocument();
                var conflict = bqy._readGuard?.QuickCheck(new TargetExpectation { DocumentLength = (0, int.MaxValue), Cursor = (0, int.MaxValue) });
                if (conflict is not null) throw new InvalidOperationException(conflict.Message);
            }

            private (int Start, int End) Span()
            {
                dynamic paragraph = bqy.Paragraph(bqz);
                int start = (int)paragraph.Range.Start;
                int end = (int)paragraph.Range.End - 1;
                return (start, end);
            }

            private string ParagraphText()
            {
                object range = ((dynamic)bqy.Paragraph(bqz)).Range;
                return WordRichFormat.ParagraphText(range) + "\r";
            }
        }
    }
}
