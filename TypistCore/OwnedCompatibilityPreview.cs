namespace TypistCore;

// Focused facade around Word's native compatibility-mode preview. Callers
// supply the exact COM verbs; the phase ordering is owned and unit-testable.
public static class OwnedCompatibilityPreview
{
    /// <summary>
    /// Close runs only if open returned a document, and a close failure is swallowed only while an
    /// earlier exception propagates, so that exception surfaces instead.
    /// </summary>
    public static void Run<T>(Action check, Func<T> open, Action<T> preview, Action<T> close) where T : class
    {
        T? document = null;
        Exception? guarded = null;
        try
        {
            check();
            document = open();
            check();
            preview(document);
            check();
        }
        catch (Exception exception)
        {
            guarded = exception;
            throw;
        }
        finally
        {
            if (document is not null)
            {
                try { close(document); }
                catch when (guarded is not null) { }
            }
        }
    }
}
