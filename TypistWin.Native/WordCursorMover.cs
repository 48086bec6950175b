namespace TypistWin.Native;
using TypistCore;

/// <summary>
/// Moves the Word insertion point by setting its selection range, mirroring
/// editor motion: one write, no document reflow, a rectangle the UIA rescue
/// then reads. Any COM failure surfaces as a ReadError.
/// </summary>
public sealed class WordCursorMover
{
    private readonly dynamic _word;
    public WordCursorMover(dynamic wordApp) => _word = wordApp;

    /// <summary>
    /// Places the caret as a zero-length selection at character offset
    /// <paramref name="position"/> (the range start, matching the buffer's
    /// position-is-the-next-character convention), returning the
    /// detector-reported position: its range-start window offset.
    /// <paramref name="shouldProceed"/> is consulted between COM calls so a
    /// superseded move stops touching Word without disturbing the user.
    /// </summary>
    public int MoveInsertionPoint(string documentName, int position,
        Func<bool>? shouldProceed = null,
        Action? beforeSelection = null)
    {
        try
        {
            Check();
            // This is checked before ActiveDocument so an empty Word reports NoDocument rather
            // than a COM failure.
            if ((int)_word.Documents.Count == 0) throw ReadError.NoDocument();
            Check();
            dynamic doc = _word.ActiveDocument;
            // Re-resolve at the moment of acting: the
            // document that went foreground, not a stale one.
            if ((string)doc.Name != documentName) return -1;
            Check();
            dynamic sel = _word.Selection;
            Check();
            if (beforeSelection != null)
            {
                beforeSelection.Invoke();
                Check();
                // The caller's final commit check runs in the callback (after
                // activation and any focus congestion), so the document is
                // named again here before a selection is written.
                if ((string)_word.ActiveDocument.Name != documentName) return -1;
                Check();
            }
            sel.SetRange(position, position);
            // Cancelling here still throws after the caret has moved, so a cancellation does not
            // mean nothing was written.
            Check();

            // Start is read back from Word rather than echoing position, so the caller gets the
            // offset Word actually took.
            return (int)sel.Start;
        }
        catch (ReadError)
        {
            throw;
        }
        catch (System.Runtime.InteropServices.COMException e)
        {
            throw ReadError.Failed(e.HResult, e.Message);
        }

        void Check()
        {
            // A false answer throws OperationCanceledException, which neither catch handles, so
            // cancellation reaches the caller as itself, not as a ReadError. A null callback never
            // cancels.
            if (shouldProceed?.Invoke() == false)
                throw new OperationCanceledException();
        }
    }
}
