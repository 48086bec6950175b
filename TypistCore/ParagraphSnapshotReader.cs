/*
 * Reads one paragraph snapshot by probing the paragraph bounds and the document state twice, with
 * an optional text read between the two probes, and retries for up to maxAttempts tries within
 * roughly 250 ms. A snapshot is returned only when both probes agree, or when the caret has only
 * moved forward while no text was read, and the caret lies inside the paragraph. Its selection is
 * rebased to the paragraph start. When the state probe fails or the retries run out, it throws an
 * InvalidOperationException with a ParagraphSnapshotFailureDiagnostic in its Data.
 */
using System.Diagnostics;

namespace TypistCore;

/// <summary>Takes one current paragraph observation without sleeping after the final probe.</summary>
public static class ParagraphSnapshotReader
{
    public static ParagraphSnapshot Read(
        Func<(int Start, int End)> bounds,
        Func<DocState> state,
        string documentId,
        Func<string>? text = null,
        Action? guard = null,
        int maxAttempts = 6)
    {
        var timer = Stopwatch.StartNew();
        // Presence is a bit mask of the probes that finished in the current attempt: 1 is the
        // first bounds, 2 the first state, 4 the second bounds and 8 the second state.
        int attempts = 0, presence = 0;
        (int Start, int End) before = default, after = default, fresh = default;
        DocState? first = null, second = null;
        bool textFailed = false, stable = false, forwardPositionOnly = false, inside = false, freshPresent = false, freshAccepted = false;
        // The first attempt always runs; later attempts run only while less than 250 ms have
        // passed.
        for (int attempt = 0; attempt < maxAttempts && (attempt == 0 || timer.ElapsedMilliseconds < 250); attempt++)
        {
            attempts = attempt + 1;
            presence = 0;
            // Every field is reset here, so a failure diagnostic describes only the last attempt.
            fresh = after = before = default;
            first = second = null;
            textFailed = stable = forwardPositionOnly = inside = freshPresent = freshAccepted = false;
            guard?.Invoke();
            before = bounds();
            presence |= 1;
            first = state();
            presence |= 2;
            if (first.DocumentId != documentId || !first.InMainStory || first.Protected || first.TrackRevisions) throw Unavailable(stage: 1, attempts, timer, presence, before, first, after, second, text, textFailed, stable, forwardPositionOnly, inside, freshPresent, fresh, freshAccepted, documentId);
            string? value = null;
            Exception? textException = null;
            // A failed text read is held back, so the attempt can still retry; it is rethrown only
            // if the snapshot would otherwise succeed.
            try { value = text?.Invoke(); }
            catch (Exception exception) { textException = exception; textFailed = true; }
            // With no text delegate, state is read before the second bounds; with one, bounds come
            // first.
            if (text is null)
            {
                second = state();
                presence |= 8;
                if (second.DocumentId != documentId || !second.InMainStory || second.Protected || second.TrackRevisions) throw Unavailable(stage: 2, attempts, timer, presence, before, first, after, second, text, textFailed, stable, forwardPositionOnly, inside, freshPresent, fresh, freshAccepted, documentId);
                after = bounds();
                presence |= 4;
                guard?.Invoke();
            }
            else
            {
                after = bounds();
                presence |= 4;
                second = state();
                presence |= 8;
                guard?.Invoke();
            }
            if (second.DocumentId != documentId || !second.InMainStory || second.Protected || second.TrackRevisions) throw Unavailable(stage: 2, attempts, timer, presence, before, first, after, second, text, textFailed, stable, forwardPositionOnly, inside, freshPresent, fresh, freshAccepted, documentId);
            stable = before == after && first.SelectionStart == second.SelectionStart && first.SelectionEnd == second.SelectionEnd;
            // A caret that stays collapsed, keeps the same paragraph start and only moves forward
            // while the end does not shrink is accepted even though the bounds changed, as happens
            // while typing; this applies only when no text was read.
            forwardPositionOnly = text is null && before.Start >= 0 && before.Start == after.Start && before.End >= before.Start && after.End >= before.End &&
                first.SelectionStart == first.SelectionEnd && second.SelectionStart == second.SelectionEnd && first.SelectionStart >= before.Start && first.SelectionStart <= second.SelectionStart;
            inside = second.SelectionStart >= after.Start && second.SelectionEnd <= after.End;
            var present = after;
            // If the caret has run past the second bounds, the bounds are read once more. For
            // example, bounds (10,20), a first caret at 20 and a second caret at 21 are accepted
            // when the fresh bounds are (10,25).
            if (forwardPositionOnly && !inside && first.SelectionStart <= after.End && second.SelectionStart > first.SelectionStart && second.SelectionStart > after.End && timer.ElapsedMilliseconds < 250)
            {
                guard?.Invoke();
                if (timer.ElapsedMilliseconds < 250)
                {
                    fresh = bounds();
                    freshPresent = true;
                    guard?.Invoke();
                    freshAccepted = fresh.Start == after.Start && fresh.End >= after.End && second.SelectionStart >= fresh.Start && second.SelectionEnd <= fresh.End;
                    if (freshAccepted) { present = fresh; inside = true; }
                }
            }
            if ((stable || forwardPositionOnly) && inside)
            {
                if (textException is not null) throw textException;
                // The selection is made relative to the paragraph: with a paragraph start of 10
                // and a caret at 21, the caret becomes 11.
                return new ParagraphSnapshot(present.Start, present.End, second with { SelectionStart = second.SelectionStart - present.Start, SelectionEnd = second.SelectionEnd - present.Start }, value);
            }
            // The 15 ms sleep is skipped after the last attempt and once 230 ms have passed.
            if (attempt + 1 < maxAttempts && timer.ElapsedMilliseconds < 230) Thread.Sleep(15);
        }
        throw Unavailable(stage: 3, attempts, timer, presence, before, first, after, second, text, textFailed, stable, forwardPositionOnly, inside, freshPresent, fresh, freshAccepted, documentId);
    }

    /// <summary>
    /// Bit 1 marks a different document, 2 a position outside the main story, 4 protection and 8
    /// tracked revisions; a null state gives 0.
    /// </summary>
    private static int DocumentFlags(DocState? value, string documentId)
        => value is null ? 0 : (value.DocumentId != documentId ? 1 : 0) | (!value.InMainStory ? 2 : 0) | (value.Protected ? 4 : 0) | (value.TrackRevisions ? 8 : 0);

    /// <summary>
    /// Stage 1 is a rejected first state, stage 2 a rejected second state and stage 3 running out
    /// of attempts.
    /// </summary>
    private static InvalidOperationException Unavailable(
        int stage, int attempts, Stopwatch timer, int presence,
        (int Start, int End) before, DocState? first, (int Start, int End) after, DocState? second,
        Func<string>? text, bool textFailed, bool stable, bool forwardPositionOnly, bool inside,
        bool freshPresent, (int Start, int End) fresh, bool freshAccepted, string documentId)
    {
        var exception = new InvalidOperationException(Loc.T("光标离开当前段落或文档不可编辑，已停止。"));
        exception.Data[ParagraphSnapshotFailureDiagnostic.DataKey] = new ParagraphSnapshotFailureDiagnostic(
            stage, attempts, timer.ElapsedMilliseconds, presence,
            before.Start, before.End, first?.SelectionStart ?? 0, first?.SelectionEnd ?? 0, DocumentFlags(first, documentId),
            after.Start, after.End, second?.SelectionStart ?? 0, second?.SelectionEnd ?? 0, DocumentFlags(second, documentId),
            text is not null, textFailed, stable, forwardPositionOnly, inside,
            freshPresent, fresh.Start, fresh.End, freshAccepted);
        return exception;
    }
}
