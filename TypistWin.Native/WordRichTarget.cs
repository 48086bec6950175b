/*
 * Drives a Word document as a rich typing target for a draft. Precheck reports why a draft cannot
 * be applied: it returns null when Word's active window or document no longer matches, and
 * otherwise builds a precheck-only instance and returns the message of any validation failure.
 */
using TypistCore;
namespace TypistWin.Native;
public sealed partial class WordRichTarget:IRichTypingTarget {
 readonly dynamic _word,_doc;readonly IntPtr _hwnd;readonly RichDocumentDraft _draft;readonly WordDocumentBridge _bridge;readonly int _anchor;int _expectedParagraphCount;bool _prepared;int _nextBlock;
 readonly bool _existing,_wholeExisting,_precheckOnly;readonly int _existingRows,_existingColumns,_existingStart;readonly WordTableTarget _existingValidator;ITargetGuard _readGuard;RichCompatibilityContext _compatibilityContext;IReadOnlyList<string> _compatibilityNativeScope;WordCompatibilityStyle _normalTableStyle;bool _compatibilityPreparationBegun;
 public void UseReadGuard(ITargetGuard guard){_readGuard=guard;}
 public Action BeforeMutation{get;set;} public Action BeforeSelection{get;set;}
 public RichDocumentDraft Draft=>_draft;public string DocumentId{get;}
 /// <summary>
 /// Returns null on success, on a window or document mismatch, and on any other exception; the
 /// localized foreground-lost message is treated as null rather than as a draft problem.
 /// </summary>
 public static string Precheck(dynamic word,IntPtr hwnd,string documentId,RichDocumentDraft draft,int anchor){try{if((int)word.ActiveWindow.Hwnd!=hwnd||new WordDocumentBridge(word,hwnd,documentId).State().DocumentId!=documentId)return null;}catch{return null;}try{new WordRichTarget(word,hwnd,documentId,draft,anchor,true);return null;}catch(InvalidOperationException ex)when(ex.Message!=Loc.T("Word 不在前台或活动文档已改变，已停止。"))
 {return ex.Message;}catch(FormatException ex){return ex.Message;}catch{return null;}}
 /// <summary>
 /// Passes false where Precheck passes true, so this instance is a full target rather than a
 /// precheck.
 /// </summary>
 public WordRichTarget(dynamic word,IntPtr hwnd,string documentId,RichDocumentDraft draft,int anchor):this((object)word,hwnd,documentId,draft,anchor,false){}
}
