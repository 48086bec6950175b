namespace TypistCore;

/// <summary>
/// 读取目标文档（整篇、某段字符位置或核对快照）的只读接口。
/// </summary>
public interface IDocumentReader
{
    /// <summary>读到的文字与文档中的文字逐字一致（没有被替换的对象或域）。</summary>
    bool ReadsAreFaithful { get; }

    DocState State();

    string Read(int start, int end);

    string ReadAll();

    DocumentReadSnapshot ReadVerificationSnapshot(string expectedDocumentId);

    /// <summary>续打前读取状态；默认与 State 相同。</summary>
    DocState StateForResume() => State();

    /// <summary>续打前读取全文；默认与 ReadAll 相同。</summary>
    string ReadAllForResume() => ReadAll();
}
