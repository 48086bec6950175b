namespace TypistWin.Native;

/// <summary>Reads the selection start and end twice and returns them once both reads agree.</summary>
public static class SelectionSnapshotReader
{
    public static (int Start, int End) Read(
        Func<int> readStart,
        Func<int> readEnd,
        int maxAttempts = 12)
    {
        // The order start, end, start, end means a change to either value between reads shows as a
        // mismatch. If maxAttempts is 0 or less, this throws at once.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var start1 = readStart();
            var end1 = readEnd();
            var start2 = readStart();
            var end2 = readEnd();
            // Start and end are read twice; the pair is returned only when both reads agree.
            if (start1 == start2 && end1 == end2)
                return (start1, end1);
        }

        throw TypistCore.ReadError.Failed(-1, TypistCore.Loc.T("Word 光标仍在更新，请稍后继续。"));
    }
}
