/*
 * Holds the readings taken across one failed attempt to prepare or verify a Word paragraph
 * snapshot: the stage and attempt, elapsed time, the two sets of bounds and fault counts, the text
 * and caret flags, and any fresh bounds found. The record can be flattened into a single key=value
 * log string.
 */
using System.Globalization;

namespace TypistCore;

/// <summary>
/// Immutable descriptor for one Word paragraph-snapshot prepare/verify
/// failure mode.
/// </summary>
public sealed record ParagraphSnapshotFailureDiagnostic(
    int Stage,
    int Attempt,
    long ElapsedMilliseconds,
    int Presence,
    int BeforeStart,
    int BeforeEnd,
    int FirstStart,
    int FirstEnd,
    int FirstFaults,
    int AfterStart,
    int AfterEnd,
    int SecondStart,
    int SecondEnd,
    int SecondFaults,
    bool IncludesText,
    bool TextGetterFailed,
    bool Stable,
    bool ForwardPositionOnly,
    bool FinalCaretInside,
    bool FreshBoundsPresent,
    int FreshStart,
    int FreshEnd,
    bool FreshBoundsAccepted)
{
    /// <summary>
    /// Constant key name paired with this diagnostic; the record itself never reads it.
    /// </summary>
    public const string DataKey = "WordTypist.ParagraphSnapshotFailure";

    /// <summary>Stage of a failure to find the paragraph again from its anchor (read only on resume).</summary>
    public const int RelocationAnchorUnavailable = 4;

    /// <summary>
    /// Gives semicolon-separated pairs in fixed field order with no trailing separator, booleans as
    /// 1 or 0, and numbers formatted with the invariant culture so minus signs do not vary by
    /// locale; Stage=2, Attempt=1, Stable=true yields "stage=2;attempt=1;...;stable=1;...".
    /// </summary>
    public string ToInvariantString() =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"stage={Stage};attempt={Attempt};elapsedMs={ElapsedMilliseconds};" +
            $"presence={Presence};beforeStart={BeforeStart};beforeEnd={BeforeEnd};" +
            $"firstStart={FirstStart};firstEnd={FirstEnd};firstFaults={FirstFaults};" +
            $"afterStart={AfterStart};afterEnd={AfterEnd};secondStart={SecondStart};" +
            $"secondEnd={SecondEnd};secondFaults={SecondFaults};" +
            $"includesText={(IncludesText ? 1 : 0)};" +
            $"textGetterFailed={(TextGetterFailed ? 1 : 0)};" +
            $"stable={(Stable ? 1 : 0)};forward={(ForwardPositionOnly ? 1 : 0)};" +
            $"inside={(FinalCaretInside ? 1 : 0)};" +
            $"freshPresent={(FreshBoundsPresent ? 1 : 0)};" +
            $"freshStart={FreshStart};freshEnd={FreshEnd};" +
            $"freshAccepted={(FreshBoundsAccepted ? 1 : 0)}");
}
