using System.Runtime.InteropServices;

namespace TypistWin.Native;

/// <summary>
/// Minimal SendInput seam so that keyboard delivery can be substituted.
/// </summary>
internal interface IKeyboardInputBackend
{
    void Send(NativeMethods.INPUT input);

    void Hold(int milliseconds);

    bool PhysicalModifierHeld() => false;
}

internal sealed class Win32KeyboardInputBackend : IKeyboardInputBackend
{
    public void Send(NativeMethods.INPUT input)
    {
        if (NativeMethods.SendInput(1u, [input], Marshal.SizeOf<NativeMethods.INPUT>()) != 1u)
        {
            var error = Marshal.GetLastWin32Error();
            throw new InvalidOperationException(TypistCore.Loc.F(
                "SendInput 失败（GetLastError={0}）",
                error));
        }
    }

    public void Hold(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }

    public bool PhysicalModifierHeld()
    {
        foreach (var vk in new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C })
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) return true;
        return false;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
}
