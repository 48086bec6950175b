using System.Diagnostics;
using System.Runtime.InteropServices;
using TypistCore;
using TypistWin.Native;

namespace TypistWin.Tests;

/// <summary>
/// Tests that use the Win32 stand-in's windows, foreground window or simulated input share its one
/// process-wide state, so they run in this collection, alone.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class Win32StandInCollection
{
    public const string Name = "Win32 stand-in";
}

/// <summary>The Win32 stand-in's own calls (stubs/Win32, loaded as user32.dll): its windows, and real (not
/// injected) input, as a person at the keyboard and mouse.</summary>
internal static class Win32StandIn
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void InputSink(ushort vk, ushort scan, uint flags);

    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint StandInRegisterWindow(uint processId, InputSink sink);

    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void StandInUnregisterWindow(nint hwnd);

    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int StandInBringToFront(nint hwnd);

    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint StandInOtherWindow();

    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void StandInSimulateKeyboard(ushort vk, ushort scan, uint flags);

    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void StandInSimulateMouse(uint message);

    public static void TypeReally(string text)
    {
        foreach (var c in text)
        {
            // Each UTF-16 code unit goes as vk 0 with the character in scan, down then up, the
            // same shape the keyboard sender uses but arriving as real input.
            StandInSimulateKeyboard(0, c, NativeMethods.KEYEVENTF_UNICODE);
            StandInSimulateKeyboard(0, c, NativeMethods.KEYEVENTF_UNICODE | NativeMethods.KEYEVENTF_KEYUP);
        }
    }

    public static void Press(ushort vk)
    {
        StandInSimulateKeyboard(vk, 0, 0);
        StandInSimulateKeyboard(vk, 0, NativeMethods.KEYEVENTF_KEYUP);
    }
}

[Collection(Win32StandInCollection.Name)]
public sealed class WindowsLayerTests
{
    /// <summary>
    /// Ranges wide enough that document length and cursor never stop typing, leaving only the
    /// window and activity checks.
    /// </summary>
    private static readonly TargetExpectation Anywhere = new() { DocumentLength = (0, int.MaxValue), Cursor = (0, int.MaxValue) };

    [Fact]
    public void TypesIntoTheFrontWordWindowAndStopsOnRealInput()
    {
        using var word = new StandInWindow((uint)Environment.ProcessId);
        using var monitor = new UserActivityMonitor();
        monitor.Start();
        var guard = new WordTargetGuard(word.Hwnd, Process.GetCurrentProcess(), monitor);
        var keyboard = new KeyboardInput();
        guard.BeginSending();

        Assert.Null(keyboard.Send(KeyStroke.OfText("é")));
        Assert.Null(keyboard.Send(KeyStroke.Return));
        // vk:scan:flags in hex. 4 is KEYEVENTF_UNICODE and 6 adds KEYUP; Return is VK 0x0D, down
        // then up.
        Assert.Equal(["0:E9:4", "0:E9:6", "D:0:0", "D:0:2"], word.Received);
        Assert.Null(guard.QuickCheck(Anywhere));

        // Real input holds Shift down, so any text sent now would come out changed.
        Win32StandIn.StandInSimulateKeyboard(NativeMethods.VK_SHIFT, 0, 0);
        try
        {
            var held = keyboard.Send(KeyStroke.OfText("x"));
            Assert.IsType<StopReason.UserActivity>(held);
            Assert.Contains("Shift", held.Message);
            // The last thing the window got is the real Shift press: nothing of "x" went out.
            Assert.Equal("10:0:0", word.Received[^1]);
            Assert.IsType<StopReason.UserActivity>(guard.QuickCheck(Anywhere));
        }
        finally
        {
            // Released in finally so a failing assertion does not leave Shift held for later
            // tests.
            Win32StandIn.StandInSimulateKeyboard(NativeMethods.VK_SHIFT, 0, NativeMethods.KEYEVENTF_KEYUP);
        }
    }

    [Theory]
    [InlineData(KeyStrokeKind.Text, "😀", false, "0:D83D:4 0:D83D:6 0:DE00:4 0:DE00:6")]
    [InlineData(KeyStrokeKind.Return, "\r", true, "D:0:0 D:0:2")]
    [InlineData(KeyStrokeKind.ShiftReturn, "\v", false, "10:0:0 D:0:0 D:0:2 10:0:2")]
    [InlineData(KeyStrokeKind.Tab, "\t", false, "9:0:0 9:0:2")]
    [InlineData(KeyStrokeKind.Tab, "\t", true, "11:0:0 9:0:0 9:0:2 11:0:2")]
    [InlineData(KeyStrokeKind.Backspace, "", false, "8:0:0 8:0:2")]
    public void TurnsEachStrokeIntoKeyboardInput(KeyStrokeKind kind, string text, bool inTable, string expected)
    {
        var backend = new RecordingKeyboard();
        var keyboard = new KeyboardInput(backend);
        keyboard.SetTableContext(inTable);

        Assert.Null(keyboard.Send(new KeyStroke(kind, text)));
        Assert.Equal(expected.Split(' '), backend.Sent);
        Assert.All(backend.Types, type => Assert.Equal(NativeMethods.INPUT_KEYBOARD, type));
    }

    [Fact]
    public void MonitorSeesRealInputIgnoresInjectedAndEndsItsThreadOnDispose()
    {
        var backend = new RecordingHooks();
        var monitor = new UserActivityMonitor(backend, TimeSpan.FromSeconds(2));
        monitor.Start();
        var baseline = UserActivityMonitor.Now;

        // Injected input must never count as user activity.
        new KeyboardInput().Send(KeyStroke.TabStroke);
        Assert.False(monitor.HasRealActivitySince(baseline));

        Win32StandIn.StandInSimulateMouse((uint)NativeMethods.WM_RBUTTONDOWN);
        Assert.True(monitor.HasRealActivitySince(baseline));
        var afterClick = UserActivityMonitor.Now;
        Win32StandIn.StandInSimulateKeyboard(0x41, 0, 0);
        Win32StandIn.StandInSimulateKeyboard(0x41, 0, NativeMethods.KEYEVENTF_KEYUP);
        Assert.True(monitor.HasRealActivitySince(afterClick));

        monitor.Dispose();
        // 0 is GetMessage's result for WM_QUIT, so the loop ended on the quit message, and both
        // hooks were removed.
        Assert.Equal(0, backend.LastResult);
        Assert.Equal(2, backend.Unhooked);
        Assert.False(monitor.IsHealthy);

        using var failing = new UserActivityMonitor(new RecordingHooks { FailInstall = true }, TimeSpan.FromSeconds(2));
        var error = Assert.Throws<InvalidOperationException>(failing.Start);
        Assert.Contains("键盘接管监测安装失败", error.Message);
    }

    [Fact]
    public void GuardNamesWhyTypingMustStop()
    {
        using var word = new StandInWindow((uint)Environment.ProcessId);
        using var monitor = new UserActivityMonitor();
        monitor.Start();
        var guard = new WordTargetGuard(word.Hwnd, Process.GetCurrentProcess(), monitor);
        guard.BeginSending();

        Win32StandIn.StandInBringToFront(Win32StandIn.StandInOtherWindow());
        Assert.IsType<StopReason.TargetNotFrontmost>(guard.QuickCheck(Anywhere));
        Assert.True(WindowsInterop.SetForegroundWindow(word.Hwnd));
        Assert.Equal((uint)Environment.ProcessId, WindowsInterop.GetWindowProcessId(word.Hwnd));
        Assert.Null(guard.QuickCheck(Anywhere));

        // A proceed check that answers false is reported as the user cancelling.
        Assert.IsType<StopReason.UserCancel>(new WordTargetGuard(word.Hwnd, Process.GetCurrentProcess(), monitor, () => false).QuickCheck(Anywhere));
        using var ended = Process.Start("true")!;
        ended.WaitForExit();
        Assert.IsType<StopReason.WordTerminated>(new WordTargetGuard(word.Hwnd, ended, monitor).QuickCheck(Anywhere));

        word.Dispose();
        Assert.False(WindowsInterop.IsWindow(word.Hwnd));
        Assert.IsType<StopReason.WordTerminated>(guard.QuickCheck(Anywhere));

        monitor.Dispose();
        // With the monitor gone, activity can no longer be watched, which the guard reports as a
        // readback failure.
        Assert.IsType<StopReason.ReadbackFailed>(guard.QuickCheck(Anywhere));
    }

    /// <summary>A window registered with the stand-in, recording what reaches it as "vk:scan:flags" (hex).</summary>
    private sealed class StandInWindow : IDisposable
    {
        private readonly Win32StandIn.InputSink _sink;

        public StandInWindow(uint processId)
        {
            _sink = (vk, scan, flags) => Received.Add($"{vk:X}:{scan:X}:{flags:X}");
            Hwnd = Win32StandIn.StandInRegisterWindow(processId, _sink);
        }

        public nint Hwnd { get; }
        public List<string> Received { get; } = [];
        public void Dispose() => Win32StandIn.StandInUnregisterWindow(Hwnd);
    }

    private sealed class RecordingKeyboard : IKeyboardInputBackend
    {
        public List<string> Sent { get; } = [];
        public List<uint> Types { get; } = [];

        public void Send(NativeMethods.INPUT input)
        {
            Types.Add(input.type);
            Sent.Add($"{input.U.ki.wVk:X}:{input.U.ki.wScan:X}:{input.U.ki.dwFlags:X}");
        }

        public void Hold(int milliseconds) { }
    }

    /// <summary>The real hook calls, recording how the message loop ended and what was unhooked.</summary>
    private sealed class RecordingHooks : IUserActivityHookBackend
    {
        private readonly Win32UserActivityHookBackend _real = new();
        public bool FailInstall { get; init; }
        /// <summary>
        /// -2 is neither GetMessage's error (-1) nor its quit result (0), so it shows the loop
        /// never returned.
        /// </summary>
        public int LastResult { get; private set; } = -2;
        public int Unhooked { get; private set; }

        public uint ThreadId => _real.ThreadId;
        public int LastError => _real.LastError;
        public nint Install(int hook, NativeMethods.HookProc callback) => FailInstall ? 0 : _real.Install(hook, callback);
        public int GetMessage(out NativeMethods.MSG msg) => LastResult = _real.GetMessage(out msg);
        public void Dispatch(ref NativeMethods.MSG msg) => _real.Dispatch(ref msg);
        public void Unhook(nint hook) { _real.Unhook(hook); Unhooked++; }
        public void Quit(uint thread) => _real.Quit(thread);
        public nint Next(nint hook, int code, nint wParam, nint lParam) => _real.Next(hook, code, wParam, lParam);
    }
}
