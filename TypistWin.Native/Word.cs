using System.Globalization;
using System.Reflection;
using TypistCore;

namespace TypistWin.Native;

/// <summary>
/// Late-bound Word calls by member name, as Visual Basic makes them (property or method alike,
/// optional parameters left out);
/// a call that answers nothing, or something of another type, fails.
/// </summary>
internal static class Word
{
    private const BindingFlags ByName =
        BindingFlags.GetProperty | BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding;

    internal static T GetRequired<T>(object target, string member) => CallRequired<T>(target, member);

    internal static T CallRequired<T>(object target, string member, params object[] args) =>
        target.GetType().InvokeMember(member, ByName, null, target, args, CultureInfo.InvariantCulture) is T value
            ? value
            : throw new InvalidOperationException(Loc.T("无法可靠预检目标的样式和字体环境，请在普通新文档中重试。"));
}
