/*
 * Provides resume reads for one Word paragraph. Each resume method first clears the owner's cached
 * block starts and tries the normal snapshot path. It falls back to reading the paragraph straight
 * from Word only when that path fails because no relocation anchor is available. In the fallback,
 * positions are taken relative to the paragraph body, and the range's last character, the
 * paragraph mark, is left out. The private helpers wrap the same document check, guard check, span
 * and text steps as separate calls.
 */
using System;
using TypistCore;

namespace TypistWin.Native
{
    public sealed partial class WordRichTarget : IRichTypingTarget
    {
        private sealed partial class ParagraphReader : IDocumentReader
        {
            /// <summary>
            /// Any other exception escapes unchanged, as does an anchor failure whose live
            /// selection cannot be bound to the paragraph body.
            /// </summary>
            public DocState StateForResume()
            {
                // Cleared before State() runs, so block starts cached by an earlier read are not
                // reused.
                owner.InvalidateBlockStarts();
                try { return State(); }
                catch (InvalidOperationException ex) when (
                    ex.Data[ParagraphSnapshotFailureDiagnostic.DataKey] is ParagraphSnapshotFailureDiagnostic diagnostic &&
                    diagnostic.Stage == ParagraphSnapshotFailureDiagnostic.RelocationAnchorUnavailable)
                {
                    owner.CheckDocument();
                    // Both the length and cursor bounds span 0 to int.MaxValue, so neither limits
                    // the check. A non-null conflict is rethrown as an InvalidOperationException
                    // with its message.
                    var conflict = owner._readGuard?.QuickCheck(new TargetExpectation { DocumentLength = (0, int.MaxValue), Cursor = (0, int.MaxValue) });
                    if (conflict is not null) throw new InvalidOperationException(conflict.Message);
                    dynamic paragraph = owner.Paragraph(index);
                    int start = (int)paragraph.Range.Start;
                    // Subtracting one drops the paragraph mark: a range of 100 to 121 gives a body
                    // of 100 to 120.
                    int end = (int)paragraph.Range.End - 1;

                    // The paragraph mark is virtual and therefore outside the
                    // snapshot.  Guard and synchronize the exact canonical
                    // body, then bind Word's original selection coordinates
                    // relative to that body.  A collapsed virtual-mark cursor
                    // maps to the body end.  A genuine selection containing
                    // that mark is stale and must never be reported as a
                    // collapsed cursor.
                    var live = owner._bridge.State();
                    // If any check fails, the bare throw rethrows the original anchor exception
                    // with its stack intact.
                    if (live.DocumentId != owner.DocumentId || !live.InMainStory ||
                        live.Protected || live.TrackRevisions ||
                        live.SelectionStart < start || live.SelectionEnd > end)
                        throw;
                    // Offsets are shifted to be body-relative: with start 100, a selection of 105
                    // to 110 becomes 5 to 10, and 120 becomes 20, the body end.
                    return live with
                    {
                        SelectionStart = live.SelectionStart - start,
                        SelectionEnd = live.SelectionEnd - start,
                    };
                }
            }

            public string ReadAllForResume()
            {
                owner.InvalidateBlockStarts();
                try { return ReadAll(); }
                catch (InvalidOperationException ex) when (
                    ex.Data[ParagraphSnapshotFailureDiagnostic.DataKey] is ParagraphSnapshotFailureDiagnostic diagnostic &&
                    diagnostic.Stage == ParagraphSnapshotFailureDiagnostic.RelocationAnchorUnavailable)
                {
                    owner.CheckDocument();
                    object range = ((dynamic)owner.Paragraph(index)).Range;
                    // A carriage return is appended after the body text, the same ending
                    // ParagraphText() below produces.
                    return WordRichFormat.ParagraphText(range) + "\r";
                }
            }
            /// <summary>
            /// The end is exclusive. Substring throws ArgumentOutOfRangeException when the span
            /// falls outside the text, for example start 3 with end 2.
            /// </summary>
            public string Read(int start, int end) => ReadAll().Substring(start, end - start);

            /// <summary>
            /// The expected document id is passed through as given and is not compared with the
            /// owner's id here.
            /// </summary>
            public DocumentReadSnapshot ReadVerificationSnapshot(string expectedDocumentId) =>
                new(expectedDocumentId, ReadAll(), true);

            /// <summary>
            /// Runs the same document and read-guard checks as the start of the StateForResume
            /// fallback, as one call.
            /// </summary>
            private void Guard()
            {
                owner.CheckDocument();
                var conflict = owner._readGuard?.QuickCheck(new TargetExpectation { DocumentLength = (0, int.MaxValue), Cursor = (0, int.MaxValue) });
                if (conflict is not null) throw new InvalidOperationException(conflict.Message);
            }

            /// <summary>
            /// Returns the body bounds, with the end at the paragraph mark's position so the mark
            /// itself is excluded.
            /// </summary>
            private (int Start, int End) Span()
            {
                dynamic paragraph = owner.Paragraph(index);
                int start = (int)paragraph.Range.Start;
                int end = (int)paragraph.Range.End - 1;
                return (start, end);
            }

            private string ParagraphText()
            {
                object range = ((dynamic)owner.Paragraph(index)).Range;
                return WordRichFormat.ParagraphText(range) + "\r";
            }
        }
    }
}
