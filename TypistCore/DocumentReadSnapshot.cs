namespace TypistCore;

/// <summary>
/// 文档读取快照：文档标识、内容，以及读取是否忠实。
/// </summary>
public sealed record DocumentReadSnapshot(
    string DocumentId,
    string Content,
    bool IsFaithful);
