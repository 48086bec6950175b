/*
 * Immutable records describing Google Docs typing state and events, serializable with
 * System.Text.Json; the update record derives its user-facing text from its kind and completion
 * flags.
 */
using System.Text.Json.Serialization;

namespace TypistCore.GoogleDocs;

public sealed record GoogleDocsVerificationState(
    int Protocol,
    string Command,
    string? SessionId)
{
    /// <summary>
    /// Left out of the serialized JSON while null, so the field appears only once it is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DiagnosticsEnabled { get; init; }
}

public sealed record GoogleDocsEvent(
    int Protocol,
    string Kind,
    string? SessionId = null,
    GoogleDocsDocument? Document = null,
    int? SentCharacters = null,
    string? Detail = null,
    bool? Verified = null);

public sealed record GoogleDocsUpdate(
    string Kind,
    GoogleDocsJob? Job,
    int SentCharacters,
    string? Detail,
    bool Verified = false)
{
    public bool InputComplete { get; init; }
    public bool WriterReleased { get; init; }
    public bool BackgroundVerification { get; init; }
    public int TotalCharacters { get; init; }
    public long Generation { get; init; }

    /// <summary>
    /// Arms are tried from top to bottom, so each guarded case must stay above its unguarded form;
    /// any kind other than these two falls back to Detail.
    /// </summary>
    public string? DisplayDetail => Kind switch
    {
        "verifying" when BackgroundVerification => Loc.T("输入完成，后台核对中。你可以编辑稿件或开始下一任务。"),
        "unverified" when !InputComplete => Loc.T("已停止 Google Docs 输入；尚未发送全部正文，本次正文未核对。"),
        "unverified" => Loc.T("输入完成；本次暂未完成正文核对，请在 Google Docs 检查正文和保存状态。"),
        "verifying" => Loc.T("输入完成，正在停止输入通道…"),
        _ => Detail
    };
}
