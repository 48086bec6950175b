/*
 * Captures a snapshot of the Word destination's formatting environment before typing, and later
 * proves that it has not changed. PreflightCompatibility checks the window, the document identity
 * and the collapsed anchor. It records the body XML, the anchor paragraph's index and XML, and a
 * native scope, then runs the compatibility preflight. It captures both again, requires them to
 * match, and only then stores the table style, context and scope in shared fields.
 * ValidateCompatibilityStillCurrent reads those fields, so it must follow a successful preflight.
 */
using TypistCore;

namespace TypistWin.Native;

public sealed partial class WordRichTarget : IRichTypingTarget
{
    /// <summary>
    /// Throws if Word is not foreground (skipped in precheck-only mode), if the document's first
    /// window handle is not _hwnd, or if the bridge reports a different document id.
    /// </summary>
    private void CheckDocument(Action? check = null)
    {
        void Fail() => throw new InvalidOperationException(Loc.T("Word 不在前台或活动文档已改变，已停止。"));
        // A native precheck is not a destination declaration, so a temporary
        // inspection focus must never masquerade as "Word is foreground".
        if (!_precheckOnly && WordRichFormat.Read(check, () => WindowsInterop.GetForegroundWindow()) != _hwnd)
            Fail();
        object window = WordRichFormat.Read(check, () => (object)((dynamic)_doc).Windows[1])!;
        if (WordRichFormat.Read(check, () => (int)((dynamic)window).Hwnd) != _hwnd)
            Fail();
        if (_bridge.State(check).DocumentId != DocumentId)
            Fail();
    }

    private RichCompatibilityContext CaptureCompatibilityContext(Action? check) =>
        CaptureCompatibilityContext(check, out _);

    private RichCompatibilityContext CaptureCompatibilityContext(Action? check, out string originalFullXml)
    {
        CheckDocument(check);
        var state = _bridge.State(check);
        // The selection must still be collapsed at the confirmed anchor, in the main story, with
        // no tracked revisions or protection; any drift throws and asks for a new detection.
        if (state.SelectionStart != _anchor || state.SelectionEnd != _anchor || state.TrackRevisions || state.Protected || !state.InMainStory)
            throw new InvalidOperationException(Loc.T("插入位置在确认后发生了变化，请重新检测并确认。"));
        return CaptureCompatibilityContextAtOriginalAnchor(check, out originalFullXml);
    }

    private RichCompatibilityContext CaptureCompatibilityContextAtOriginalAnchor(Action? check, out string originalFullXml)
    {
        CheckDocument(check);
        // An existing target reads its own Range member; otherwise the whole document content is
        // used.
        object? range = _existing
            ? WordRichFormat.Read(check, () => Word.GetRequired<object>(_doc, "Range")!)
            : WordRichFormat.Read(check, () => (object)((dynamic)_doc).Content);
        string originalXml = WordRichFormat.Read(check,
            () => WordTableCompatibility.BodyXml(_doc, _existing, null, null))!;
        originalFullXml = originalXml;
        object? paragraphs = WordRichFormat.Read(check, () => Word.GetRequired<object>(range!, "Paragraphs")!);
        // Takes the first paragraph of the empty range at _anchor, whose start is then searched
        // for among the target's paragraphs.
        object? anchorParagraph = WordRichFormat.Read(check, () => Word.CallRequired<object>(Word.GetRequired<object>(Word.CallRequired<object>(_doc, "Range", _anchor, _anchor)!, "Paragraphs")!, "Item", WordRichFormat.IndexArgument(1)));
        int anchorStart = WordRichFormat.Read(check, () => Word.GetRequired<int>(Word.GetRequired<object>(anchorParagraph!, "Range"), "Start"));
        int total = WordRichFormat.Read(check, () => Word.GetRequired<int>(paragraphs!, "Count"));
        // Binary search by paragraph start, which assumes starts grow with index. With total 5 and
        // the anchor in paragraph 4: n=3 starts earlier so lo=4, then n=4 matches. No exact match
        // leaves the index at 0.
        int lo = 1, hi = total, paragraphIndex = 0;
        while (lo <= hi)
        {
            int n = lo + ((hi - lo) / 2);
            int start = WordRichFormat.Read(check, () => Word.GetRequired<int>(Word.GetRequired<object>(Word.CallRequired<object>(paragraphs!, "Item", WordRichFormat.IndexArgument(n))!, "Range"), "Start"));
            if (start == anchorStart)
            {
                paragraphIndex = n;
                break;
            }
            if (start < anchorStart)
                lo = n + 1;
            else
                hi = n - 1;
        }
        if (paragraphIndex == 0)
            throw new InvalidOperationException(Loc.T("无法可靠预检目标的样式和字体环境，请在普通新文档中重试。") + "（T125）");
        // Runs the abort check between the Word reads, so a cancellation surfaces before and after
        // the context is built.
        check!();
        var context = RichCompatibilityContext.CreateWithBodyStructure(
            originalXml, WordRichFormat.Read(check, () => (string)(_existing ? ((dynamic)anchorParagraph!).Range.Tables[1].Range : ((dynamic)anchorParagraph!).Range).WordOpenXML)!, _existing, paragraphIndex, total);
        check!();
        return context;
    }

    public void PreflightCompatibility(Func<bool>? shouldProceed)
    {
        // Every Word read in this preflight uses this 30-second budget's check, which also
        // consults shouldProceed.
        var budget = new ReadOperationBudget(TimeSpan.FromSeconds(30), shouldProceed);
        var ownedPreview = WordOwnedPreviewSelection.Capture(
            new PreviewSelectionSite(this, budget.Check), budget.Check, (object)_doc,
            _hwnd.ToInt64(), DocumentId, _anchor);
        RichCompatibilityContext context = CaptureCompatibilityContext(budget.Check, out string originalFullXml);
        IReadOnlyList<string> originalScope = WordRichCompatibilityPreflight.CaptureNativeScope(
            (object)_doc, context, _draft, _firstRow, _firstColumn, budget.Check);
        object? targetNormalStyle = null;
        if (!_existing && _draft.TableCount > 0)
        {
            targetNormalStyle = WordRichFormat.Read(budget.Check,
                () => (object)((dynamic)_doc).Styles[-106]);
        }
        // The original proof is taken before the preview runs; AfterSuccessfulPreview is called
        // only after Run returns.
        ownedPreview.CaptureOriginalProof(context, originalScope, originalFullXml);
        WordCompatibilityStyle normalStyle = WordRichCompatibilityPreflight.Run(_word, context,
            _draft, _firstRow, _firstColumn,
            _wholeExisting, targetNormalStyle, shouldProceed,
            originalScope);
        ownedPreview.AfterSuccessfulPreview();
        // After the preview, the document must again match the context and native scope captured
        // beforehand.
        context.RequireEquivalent(CaptureCompatibilityContext(budget.Check));
        budget.Check();
        WordRichCompatibilityPreflight.RequireNativeScope(
            originalScope,
            WordRichCompatibilityPreflight.CaptureNativeScope((object)_doc, context, _draft,
                _firstRow, _firstColumn, budget.Check));
        budget.Check();
        // The fields are written only after every check passes, so a failed preflight leaves their
        // earlier values.
        _normalTableStyle = normalStyle;
        _compatibilityContext = context;
        _compatibilityNativeScope = originalScope;
    }

    public void ValidateCompatibilityStillCurrent(Func<bool>? shouldProceed)
    {
        // Uses a shorter 20-second budget; both stored fields must be set, or it throws before
        // reading Word.
        var budget = new ReadOperationBudget(TimeSpan.FromSeconds(20), shouldProceed);
        (_compatibilityContext ?? throw new InvalidOperationException(Loc.T("目标格式尚未完成预检，请重新开始。")))
            .RequireEquivalent(CaptureCompatibilityContext(budget.Check));
        budget.Check();
        WordRichCompatibilityPreflight.RequireNativeScope(
            _compatibilityNativeScope ?? throw new InvalidOperationException(Loc.T("目标格式尚未完成预检，请重新开始。")),
            WordRichCompatibilityPreflight.CaptureNativeScope((object)_doc, _compatibilityContext,
                _draft, _firstRow, _firstColumn, budget.Check));
        budget.Check();
    }
}
