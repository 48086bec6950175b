/*
 * Reads document state and text from a Word application object through late-bound COM calls and
 * exposes them as an IDocumentReader. Each text or state read first goes through
 * ActiveDocumentOrThrow. COMExceptions are rewrapped as ReadError.Failed carrying the HResult, and
 * ReadErrors are rethrown unchanged. ReadVerificationSnapshot places a full-text read between two
 * State calls and two foreground checks, tied to the window and document id fixed at construction.
 * AutocorrectSettings probes each option on its own, so one failing property does not stop the
 * rest.
 */
using System;
using TypistCore;

namespace TypistWin.Native;

public sealed class WordDocumentBridge : IDocumentReader
{
    /// <summary>
    /// Members of _word are bound at run time, so a binder failure is not a COMException and passes
    /// the rewrap handlers unchanged.
    /// </summary>
    private readonly dynamic _word;
    private readonly IntPtr _verificationWindow;
    private readonly string? _verificationDocumentId;

    /// <summary>
    /// With IntPtr.Zero as the window, ReadVerificationSnapshot always fails at its first
    /// foreground check.
    /// </summary>
    public WordDocumentBridge(object wordApp)
        : this(wordApp, IntPtr.Zero, null) { }

    public WordDocumentBridge(dynamic wordApp, IntPtr verificationWindow, string? verificationDocumentId)
    {
        _word = wordApp;
        _verificationWindow = verificationWindow;
        _verificationDocumentId = verificationDocumentId;
    }

    /// <summary>
    /// This value is copied into every verification snapshot.
    /// </summary>
    public bool ReadsAreFaithful => false;

    public DocState State() => State(null);

    public DocState State(Action? check)
    {
        try
        {
            dynamic doc = ActiveDocumentOrThrow(check);
            dynamic? selection = WordRichFormat.Read(check, () => _word.Selection);
            var name = WordRichFormat.Read(check, () => (string)doc.Name);
            var filePath = WordRichFormat.Read(check, () => (string)doc.Path);
            // An unsaved document has an empty Path, so FullName is skipped and DocumentId falls
            // back to Name; a saved one is identified by its full path instead.
            var fullName = string.IsNullOrEmpty(filePath)
                ? ""
                : WordRichFormat.Read(check, () => (string)doc.FullName);
            var storyType = WordRichFormat.Read(check, () => (int)selection.StoryType);
            var protectionType = WordRichFormat.Read(check, () => (int)doc.ProtectionType);
            // Start and End are separate COM reads, so they are handed to SelectionSnapshotReader
            // as callbacks rather than read once here.
            var (selectionStart, selectionEnd) = SelectionSnapshotReader.Read(
                () => WordRichFormat.Read(check, () => (int)selection.Start),
                () => WordRichFormat.Read(check, () => (int)selection.End),
                12);
            return new DocState
            {
                DocumentId = string.IsNullOrEmpty(fullName) ? name : fullName,
                DocumentName = name,
                SelectionStart = selectionStart,
                SelectionEnd = selectionEnd,
                // 1 = wdMainTextStory
                InMainStory = storyType == 1,
                TrackRevisions = WordRichFormat.Read(check, () => (bool)doc.TrackRevisions),
                // -1 = wdNoProtection
                Protected = protectionType != -1
            };
        }
        catch (ReadError)
        {
            // Listed before the COMException handler so that ReadErrors keep their original kind
            // and message.
            throw;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            throw ReadError.Failed(ex.HResult, ex.Message);
        }
    }

    public string Read(int start, int end)
    {
        try
        {
            dynamic doc = ActiveDocumentOrThrow();
            dynamic range = doc.Range(start, end);
            return (string)range.Text;
        }
        catch (ReadError)
        {
            throw;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            throw ReadError.Failed(ex.HResult, ex.Message);
        }
    }

    public int TextOffsetOf(int cp)
    {
        try
        {
            // A non-positive position returns 0 without touching Word, even when no document is
            // open.
            if (cp <= 0) return 0;
            dynamic doc = ActiveDocumentOrThrow();
            // The offset is the length of the text Word returns for Range(0, cp), not cp itself; a
            // null Text counts as 0.
            string body = doc.Range(0, cp).Text;
            return body?.Length ?? 0;
        }
        catch (ReadError)
        {
            throw;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            throw ReadError.Failed(ex.HResult, ex.Message);
        }
    }

    public string ReadAll()
    {
        try
        {
            dynamic doc = ActiveDocumentOrThrow();
            return doc.Content.Text;
        }
        catch (ReadError)
        {
            throw;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            throw ReadError.Failed(ex.HResult, ex.Message);
        }
    }

    public DocumentReadSnapshot ReadVerificationSnapshot(string expectedDocumentId)
    {
        void CheckForeground()
        {
            // Fails if no window was given, the handle no longer names a window, or another window
            // has focus; after that, Word's own active window must be that same handle.
            if (_verificationWindow == IntPtr.Zero ||
                !NativeMethods.IsWindow(_verificationWindow) ||
                NativeMethods.GetForegroundWindow() != _verificationWindow)
            {
                throw ReadError.Failed(-1, Loc.T("Word 不在前台，本次核对暂未完成。"));
            }
            if ((int)_word.ActiveWindow.Hwnd != _verificationWindow)
            {
                throw ReadError.Failed(-1, Loc.T("活动文档不是目标文档"));
            }
        }

        try
        {
            CheckForeground();
            var before = State();
            // Both the caller's id and the id fixed at construction must equal the live document's
            // id.
            if (before.DocumentId != expectedDocumentId ||
                expectedDocumentId != _verificationDocumentId)
            {
                throw ReadError.Failed(-1, Loc.T("活动文档不是目标文档"));
            }
            var doc = ActiveDocumentOrThrow();
            string body = doc.Content.Text;
            // The second State call lets a document switch during the body read be detected by
            // comparing ids.
            var after = State();
            // Rechecked after reading, so losing focus mid-read fails the snapshot.
            CheckForeground();
            if (after.DocumentId != before.DocumentId)
                throw ReadError.Failed(-1, Loc.T("读回时目标文档发生变化"));
            return new DocumentReadSnapshot(expectedDocumentId, body, ReadsAreFaithful);
        }
        catch (ReadError)
        {
            throw;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            throw ReadError.Failed(ex.HResult, ex.Message);
        }
    }

    /// <summary>读取可探测的自动更正选项，失败静默忽略。</summary>
    public System.Collections.Generic.Dictionary<string, bool> AutocorrectSettings()
    {
        var map = new System.Collections.Generic.Dictionary<string, bool>();
        void Probe(string label, Func<bool> read)
        {
            // An exception from one probe is swallowed, leaving that label absent from the map.
            try { map[label] = read(); } catch { }
        }

        try
        {
            dynamic opt = _word.Options;
            dynamic ac = _word.AutoCorrect;
            Probe("直引号替换为弯引号", () => (bool)opt.AutoFormatAsYouTypeReplaceQuotes);
            Probe("符号替换（如 -- → —）", () => (bool)opt.AutoFormatAsYouTypeReplaceSymbols);
            Probe("分数替换为分数字符", () => (bool)opt.AutoFormatAsYouTypeReplaceFractions);
            Probe("网址替换为超链接", () => (bool)opt.AutoFormatAsYouTypeReplaceHyperlinks);
            // True if either list option is on; a true numbered-list flag short-circuits the
            // bulleted read.
            Probe("自动编号列表", () =>
                (bool)opt.AutoFormatAsYouTypeApplyNumberedLists ||
                (bool)opt.AutoFormatAsYouTypeApplyBulletedLists);
            Probe("键入时自动替换（自动更正词条）", () => (bool)ac.ReplaceText);
            Probe("句首字母大写", () => (bool)ac.CorrectSentenceCaps);
        }
        catch { }
        return map;
    }

    private dynamic ActiveDocumentOrThrow(Action? check = null)
    {
        var documents = WordRichFormat.Read(check, () => _word.Documents);
        // Count is checked before ActiveDocument so an empty Documents collection becomes
        // NoDocument rather than a COM failure.
        if (WordRichFormat.Read(check, () => (int)documents.Count) == 0) throw ReadError.NoDocument();
        return WordRichFormat.Read(check, () => _word.ActiveDocument);
    }
}
