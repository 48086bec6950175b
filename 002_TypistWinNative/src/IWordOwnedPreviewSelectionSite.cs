namespace TypistWin.Native;

using TypistCore;

interface IWordOwnedPreviewSelectionSite
{
    WordPreviewSelectionState ReadState();
    object DuplicateSelection(object originalWindow);
    WordPreviewRetainedRange ReadRetainedRange(object range);
    string ReadOriginalMainStoryText();
    WordPreviewOriginalContent ReadOriginalContent();
    RichCompatibilityContext ReadContextAtOriginalAnchor();
    IReadOnlyList<string> ReadNativeScope(RichCompatibilityContext context);
    void SetSelectionRange(object originalWindow, int start, int end);
}
