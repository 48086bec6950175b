/*
 * Pure checks that decide whether a delayed import may restore the original selection, and whether
 * a measured selection looks like a reset to the start.
 */
namespace TypistWin.Native;

/// <summary>Pure selection-ownership predicate for delayed source import operations.</summary>
internal static class ImportSelectionOwnership
{
    internal static bool MayRestore(
        bool currentRequest,
        bool monitorHealthy,
        bool realActivity,
        bool foregroundUnchanged,
        bool ownedDocumentActive,
        bool originalSelectionUnchanged)
        => currentRequest && monitorHealthy && !realActivity
           && foregroundUnchanged && ownedDocumentActive
           && originalSelectionUnchanged;

    /// <summary>
    /// Example: an original start of 7 with a measured 0..0 gives true. An original start of 0
    /// makes any 0..0 false.
    /// </summary>
    internal static bool IsMeasuredReset(int originalStart, int start, int end)
        => originalStart > 0 && start == 0 && end == 0;
}
