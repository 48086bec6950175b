namespace TypistCore;

/// <summary>
/// 判断 Word 是否可用：相关的 COM 错误码（HRESULT）与给用户的提示文字。
/// </summary>
public static class WordAvailability
{
    public const int CoEClassString = -2147221005; // 0x800401F3
    public const int RegDbEClassNotReg = -2147221164; // 0x80040154
    /// <summary>
    /// IndicatesNotInstalled does not count this code; only the two class-registration codes above
    /// mean Word is not installed.
    /// </summary>
    public const int MkEUnavailable = -2147221021; // 0x800401E3

    /// <summary>这个 COM 错误是否表示「根本没装 Word」（不是没在运行）。</summary>
    public static bool IndicatesNotInstalled(int hresult)
        => hresult == RegDbEClassNotReg || hresult == CoEClassString;

    public static string NotInstalledMessage => Loc.T("这台电脑上没有找到 Microsoft Word（本软件需要它，暂不支持 WPS）");

    public static string NotRunningMessage => Loc.T("Word 没有运行。请打开 Word 和目标文档，把光标放在要插入的位置，再点「检测光标位置」。");
}
