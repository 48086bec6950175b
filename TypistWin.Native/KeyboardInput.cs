/*
 * Sends the engine's keystrokes as SendInput events through a backend that can be swapped out.
 * KeyboardInput first asks the backend whether a physical modifier is down and, if so, returns a
 * pause reason without sending anything. Otherwise text goes out as timed Unicode down/up pairs,
 * and the other strokes go out as virtual-key presses that may be wrapped by a modifier.
 * SetTableContext sets a flag that each later Tab reads.
 */
using System.Runtime.InteropServices;
using TypistCore;

namespace TypistWin.Native;

/// <summary>
/// Minimal SendInput seam so that keyboard delivery can be substituted.
/// </summary>
internal interface IKeyboardInputBackend
{
    void Send(NativeMethods.INPUT input);

    void Hold(int milliseconds);

    /// <summary>
    /// By default no modifier is reported as held, so a backend that does not override this never
    /// pauses input.
    /// </summary>
    bool PhysicalModifierHeld() => false;
}

internal sealed class Win32KeyboardInputBackend : IKeyboardInputBackend
{
    public void Send(NativeMethods.INPUT input)
    {
        // Each call inserts exactly one event, so any return value other than 1 counts as failure
        // and raises an exception with the last Win32 error code.
        if (NativeMethods.SendInput(1u, [input], Marshal.SizeOf<NativeMethods.INPUT>()) != 1u)
        {
            var error = Marshal.GetLastWin32Error();
            throw new InvalidOperationException(Loc.F(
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
        // The 0x8000 bit of GetAsyncKeyState is set while the key is currently down.
        foreach (var vk in new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C })
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) return true;
        return false;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
}

/// <summary>
/// Sends the engine's keystrokes through SendInput: text as Unicode key events, one down/up per UTF-16
/// unit; Return, Shift+Return, Tab (Ctrl+Tab inside a Word table cell) and Backspace as virtual keys.
/// Sends nothing while the person holds a modifier key, which would combine with the injected keys.
/// </summary>
public sealed class KeyboardInput : IKeyStrokeSender, IRichContextKeySink
{
    private const int KeyHoldMilliseconds = 2;
    private readonly IKeyboardInputBackend _backend;
    /// <summary>
    /// The field is volatile so that each Send reads the latest value written by SetTableContext.
    /// </summary>
    private volatile bool _inTable;

    public KeyboardInput() : this(new Win32KeyboardInputBackend())
    {
    }

    internal KeyboardInput(IKeyboardInputBackend backend)
    {
        _backend = backend;
    }

    public void SetTableContext(bool inTable) => _inTable = inTable;

    public StopReason? Send(KeyStroke stroke)
    {
        // The check runs once per stroke before any event is sent, so a modifier pressed partway
        // through a long text stroke is not noticed until the next stroke.
        if (_backend.PhysicalModifierHeld())
            return new StopReason.UserActivity(Loc.T("检测到按住了 Shift/Ctrl/Alt/Win 键，已暂停输入"));

        switch (stroke.Kind)
        {
            case KeyStrokeKind.Text:
                // The loop walks UTF-16 code units, so a character outside the BMP becomes two
                // surrogate down/up pairs.
                foreach (var unit in stroke.Text)
                {
                    _backend.Send(Key(0, unit, NativeMethods.KEYEVENTF_UNICODE));
                    _backend.Hold(KeyHoldMilliseconds);
                    _backend.Send(Key(0, unit, NativeMethods.KEYEVENTF_UNICODE | NativeMethods.KEYEVENTF_KEYUP));
                }
                break;
            case KeyStrokeKind.Return:
                Press(NativeMethods.VK_RETURN, null);
                break;
            case KeyStrokeKind.ShiftReturn:
                Press(NativeMethods.VK_RETURN, NativeMethods.VK_SHIFT);
                break;
            case KeyStrokeKind.Tab:
                Press(NativeMethods.VK_TAB, _inTable ? NativeMethods.VK_CONTROL : null);
                break;
            case KeyStrokeKind.Backspace:
                Press(NativeMethods.VK_BACK, null);
                break;
        }
        // A null result means the stroke was sent.
        return null;
    }

    private void Press(ushort vk, ushort? modifier)
    {
        // The modifier goes down before the key and comes up after the key's release, so the
        // target sees the combination, for example Shift+Return.
        if (modifier is { } down) _backend.Send(Key(down, 0, 0));
        _backend.Send(Key(vk, 0, 0));
        _backend.Hold(KeyHoldMilliseconds);
        _backend.Send(Key(vk, 0, NativeMethods.KEYEVENTF_KEYUP));
        if (modifier is { } up) _backend.Send(Key(up, 0, NativeMethods.KEYEVENTF_KEYUP));
    }

    /// <summary>
    /// For Unicode events wVk is 0 and wScan carries the character; for virtual keys wScan stays 0.
    /// </summary>
    private static NativeMethods.INPUT Key(ushort vk, ushort scan, uint flags) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        U = new NativeMethods.InputUnion { ki = new NativeMethods.KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } },
    };
}
