/*
 * Guards a preview insertion in a Word document so it goes ahead only while the document, window,
 * process and cursor still match what was seen when the insertion point was confirmed. Capture
 * checks the live state against the expected document, window, id and collapsed anchor, then
 * duplicates the selection as a retained range. CaptureOriginalProof must then run once, storing
 * the original XML, main story text, context and native scope. AfterSuccessfulPreview may then run
 * once; if the cursor fell to position 0, it rechecks all stored proof and moves the selection
 * back. Any mismatch throws the same InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TypistCore;

namespace TypistWin.Native;

/// <summary>
/// Snapshot read from the site, where Start and End are the selection bounds; Saved must keep its
/// original value for the checks to pass.
/// </summary>
internal sealed record WordPreviewSelectionState(
    object Document,
    object Window,
    object WindowDocument,
    long WindowHandle,
    int ProcessId,
    long ProcessLaunchTicks,
    string DocumentId,
    int Start,
    int End,
    bool Saved,
    bool TrackRevisions,
    bool Protected,
    bool InMainStory);

/// <summary>
/// Bounds and story type of the duplicated selection, used to confirm that the original range still
/// exists unchanged.
/// </summary>
internal sealed record WordPreviewRetainedRange(
    object Document, int Start, int End, int StoryType);

internal sealed record WordPreviewOriginalContent(
    string FullXml, string MainStoryText);

/// <summary>
/// Most calls here are wrapped in WordRichFormat.Read with the check action, while
/// SetSelectionRange is called directly between two checks.
/// </summary>
internal interface IWordOwnedPreviewSelectionSite
{
    WordPreviewSelectionState ReadState();
    WordPreviewRetainedRange ReadRetainedRange(object retainedRange);
    WordPreviewOriginalContent ReadOriginalContent();
    string ReadOriginalMainStoryText();
    RichCompatibilityContext ReadContextAtOriginalAnchor();
    IReadOnlyList<string> ReadNativeScope(RichCompatibilityContext context);
    object DuplicateSelection(object window);
    void SetSelectionRange(object window, int start, int end);
}

internal sealed class WordOwnedPreviewSelection
{
    private readonly IWordOwnedPreviewSelectionSite _site;
    private readonly Action _check;
    /// <summary>
    /// State seen at Capture; later states are compared with it by reference for the object members
    /// and by value for the rest.
    /// </summary>
    private readonly WordPreviewSelectionState _original;
    /// <summary>
    /// Duplicate of the original selection; RequireRetainedRange insists it still spans the
    /// original Start and End in story type 1.
    /// </summary>
    private readonly object _retainedRange;
    private RichOriginalContentSnapshot? _content;
    private string? _originalXml;
    private string? _originalText;
    private RichCompatibilityContext? _context;
    private string[]? _nativeScope;
    /// <summary>
    /// Both flags are set before any check runs, so a failed CaptureOriginalProof or
    /// AfterSuccessfulPreview cannot be retried on the same instance.
    /// </summary>
    private bool _proofCaptured;
    private bool _used;

    private WordOwnedPreviewSelection(
        IWordOwnedPreviewSelectionSite site,
        Action check,
        WordPreviewSelectionState original,
        object retainedRange)
    {
        _site = site;
        _check = check;
        _original = original;
        _retainedRange = retainedRange;
    }

    private static InvalidOperationException Changed()
        => new(Loc.T("插入位置在确认后发生了变化，请重新检测并确认。"));

    private T Read<T>(Func<T> read) => WordRichFormat.Read(_check, read);

    /// <summary>
    /// Document and window must be the same instances, and process id, launch ticks, document id
    /// and the saved flag must be unchanged; tracked revisions, protection or leaving the main
    /// story also fail.
    /// </summary>
    private void RequireState(WordPreviewSelectionState state)
    {
        if (state.Document != _original.Document
            || state.Window != _original.Window
            || state.WindowDocument != _original.Document
            || state.WindowHandle != _original.WindowHandle
            || state.ProcessId != _original.ProcessId
            || state.ProcessLaunchTicks != _original.ProcessLaunchTicks
            || state.DocumentId != _original.DocumentId
            || state.Saved != _original.Saved
            || state.TrackRevisions
            || state.Protected
            || !state.InMainStory)
        {
            throw Changed();
        }
    }

    private void RequireRetainedRange()
    {
        var range = Read(() => _site.ReadRetainedRange(_retainedRange));
        if (range.Document != _original.Document
            || range.Start != _original.Start
            || range.End != _original.End
            || range.StoryType != 1)
        {
            throw Changed();
        }
    }

    /// <summary>
    /// Two cursors are accepted: the original range, or one collapsed to 0 when the original
    /// started past 0. With original 42..42, a state of 0..0 passes while 41..41 throws; with
    /// original 0..0, only 0..0 passes.
    /// </summary>
    private void RequireKnownCursor(WordPreviewSelectionState state)
    {
        if (state.Start == _original.Start && state.End == _original.End) return;
        if (_original.Start > 0 && state.Start == 0 && state.End == 0) return;
        throw Changed();
    }

    /// <summary>
    /// Rechecks everything captured, calling the check action between stages, then reruns the
    /// retained-range and state checks after the scope read so that a change during those reads is
    /// caught; returns that last state.
    /// </summary>
    private WordPreviewSelectionState RequireProof()
    {
        // _content is set only in AfterSuccessfulPreview, so this path needs that method to have
        // run first.
        if (_content == null || _context == null || _nativeScope == null) throw Changed();

        var state = Read(_site.ReadState);
        RequireState(state);
        RequireKnownCursor(state);
        RequireRetainedRange();

        var original = Read(_site.ReadOriginalContent);
        _content.RequireUnchanged(original.FullXml, original.MainStoryText);
        _check();

        _context.RequireEquivalent(Read(_site.ReadContextAtOriginalAnchor));
        _check();

        WordRichCompatibilityPreflight.RequireNativeScope(
            _nativeScope,
            Read(() => _site.ReadNativeScope(_context)));
        _check();

        RequireRetainedRange();
        var afterScope = Read(_site.ReadState);
        RequireState(afterScope);
        RequireKnownCursor(afterScope);
        _check();

        return afterScope;
    }

    internal static WordOwnedPreviewSelection Capture(
        IWordOwnedPreviewSelectionSite site,
        Action check,
        object document,
        long windowHandle,
        string documentId,
        int anchor)
    {
        // The selection must be collapsed at a non-negative anchor, and the process id and launch
        // ticks must be positive.
        var original = WordRichFormat.Read(check, site.ReadState);
        if (original.Document != document
            || original.WindowDocument != document
            || original.WindowHandle != windowHandle
            || original.ProcessId <= 0
            || original.ProcessLaunchTicks <= 0
            || original.DocumentId != documentId
            || original.Start != anchor
            || original.End != anchor
            || anchor < 0
            || original.TrackRevisions
            || original.Protected
            || !original.InMainStory)
        {
            throw Changed();
        }

        // The duplicate becomes the retained range that later checks compare against the original
        // bounds.
        var retained = WordRichFormat.Read(check, () => site.DuplicateSelection(original.Window));
        var selection = new WordOwnedPreviewSelection(site, check, original, retained);
        selection.RequireRetainedRange();

        // State is read again after duplicating, because RequireState does not compare the cursor
        // position.
        var current = WordRichFormat.Read(check, site.ReadState);
        selection.RequireState(current);
        if (current.Start != anchor || current.End != anchor) throw Changed();
        return selection;
    }

    internal void CaptureOriginalProof(
        RichCompatibilityContext context,
        IReadOnlyList<string> nativeScope,
        string originalFullXml)
    {
        if (_proofCaptured || _used) throw Changed();
        _proofCaptured = true;
        var before = Read(_site.ReadState);
        RequireState(before);
        RequireKnownCursor(before);
        RequireRetainedRange();
        _originalXml = originalFullXml;
        _originalText = Read(_site.ReadOriginalMainStoryText);
        _context = context;
        // Copied to an array, so later changes to the caller's list do not alter the stored scope.
        _nativeScope = nativeScope.ToArray();
        // Checked again after the main story text read, before the closing state check.
        RequireRetainedRange();

        var after = Read(_site.ReadState);
        RequireState(after);
        RequireKnownCursor(after);
    }

    internal void AfterSuccessfulPreview()
    {
        if (_used) throw Changed();
        _used = true;
        if (!_proofCaptured || _originalXml == null || _originalText == null) throw Changed();

        var state = Read(_site.ReadState);
        RequireState(state);
        RequireRetainedRange();
        RequireKnownCursor(state);
        // If the cursor is unchanged, there is nothing to restore and no content snapshot is
        // taken.
        if (state.Start == _original.Start && state.End == _original.End) return;
        // Otherwise the cursor must sit at 0..0 and the original start must be above 0.
        if (_original.Start <= 0 || state.Start != 0 || state.End != 0) throw Changed();

        // Built from the XML and text stored by CaptureOriginalProof; RequireProof compares it
        // with the live content.
        _content = RichOriginalContentSnapshot.Capture(_originalXml, _originalText);
        _check();
        state = RequireProof();
        // The cursor may be back at the original range by the end of the proof reads.
        if (state.Start == _original.Start && state.End == _original.End) return;

        _check();
        // Restores the original range; the result is read back and must match exactly.
        _site.SetSelectionRange(_original.Window, _original.Start, _original.End);
        _check();
        var restored = Read(_site.ReadState);
        RequireState(restored);
        RequireRetainedRange();
        if (restored.Start != _original.Start || restored.End != _original.End) throw Changed();
    }
}
