/*
 * Defines the shared types of a typing engine: enums for modes, units, activities, differences and
 * autocorrect risks, and interfaces for sessions, clocks, observers, license checks and table
 * targets. Two generic helpers let a buffer value's storage be read as a span of its elements or
 * indexed by reference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

#nullable enable

/// <summary>
/// Declared outside any namespace, so it sits in the global namespace and any code in the assembly
/// can reach it by its bare name.
/// </summary>
internal static class Interop
{
    /// <summary>
    /// Treats the memory of buffer as consecutive TElement values from its start; length is not
    /// checked against the buffer's size, so callers must keep it within the elements the buffer
    /// actually holds.
    /// </summary>
    internal static System.ReadOnlySpan<TElement> InlineArrayAsReadOnlySpan<TBuffer, TElement>(in TBuffer buffer, int length)
        => MemoryMarshal.CreateReadOnlySpan(in Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)), length);

    /// <summary>
    /// Offsets index elements from the buffer's start and returns a writable reference; index is
    /// unchecked, so it must lie in range, and writes through the result change the caller's
    /// buffer.
    /// </summary>
    internal static ref TElement InlineArrayElementRef<TBuffer, TElement>(ref TBuffer buffer, int index)
        => ref Unsafe.Add(ref Unsafe.As<TBuffer, TElement>(ref buffer), index);

}

namespace TypistCore
{
    public enum AutocorrectRisk
    {
        StraightQuotes,
        DoubleHyphen,
        SymbolSequence,
        Fraction,
        ListMarker,
        LowercaseSentenceStart,
        Ellipsis,
        UrlLike,
    }

    public enum ContentVerificationPolicy
    {
        Checkpoints,
        AfterTyping,
        TableCellDeferred,
    }

    public enum DifferenceKind
    {
        SmartQuotes,
        Dash,
        Ellipsis,
        Symbol,
        Fraction,
        Capitalization,
        ListAutoFormat,
        Missing,
        Extra,
        Replaced,
    }

    public enum EngineActivity
    {
        Idle,
        Typing,
        TypoTyped,
        TypoFixing,
        Checking,
    }

    public interface IEngineClock
    {
        double Now();
    }

    public interface IEngineObserver
    {
        void EngineDidUpdate(EngineSnapshot snapshot);
    }

    public interface ILicenseGate
    {
        bool AllowsTyping(DateTimeOffset now);
    }

    public interface IRichContextKeySink
    {
        void SetTableContext(bool inTable);
    }

    public interface ITableTypingTarget
    {
        string DocumentId { get; }

        IDocumentReader EnterCell(int index, Func<bool>? shouldProceed = null);

        IReadOnlyList<string> ReadCells();

        bool ReadsAreFaithful { get; }

        int AbsoluteCursor(int index, int offset);
    }

    public interface ITypingSession
    {
        EngineSnapshot Snapshot { get; }

        Task WaitForQuiescenceAsync();

        void Start();

        void RequestPause(StopReason? reason = null);

        void RequestCancel(bool emergency = false);

        void Resume();

        void Reverify();

        void ContinueFromCursor(int? fromUnit);

        void AcceptDifferencesAndContinue();
    }

    public enum PlainTableKind
    {
        None,
        Tab,
        Markdown,
    }

    public enum PreparationErrorKind
    {
        ControlCharacter,
    }

    public enum StepActionKind
    {
        Unit,
        TypoInsert,
        TypoDelete,
    }

    public enum TypingMode
    {
        Stable,
        Fast,
        Natural,
    }

    /// <summary>
    /// Text has the value 0, so default(UnitKind) and any zero-initialised field of this type read
    /// as Text.
    /// </summary>
    public enum UnitKind
    {
        Text,
        ParagraphBreak,
        LineBreak,
        Tab,
    }
}
