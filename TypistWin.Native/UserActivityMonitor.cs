/*
 * Detects genuine keyboard and mouse presses by installing low-level hooks on a dedicated
 * background thread that pumps a message loop, and records when the last such press happened on a
 * shared monotonic clock. A caller calls Start, checks IsHealthy or EnsureHealthy, and passes a
 * baseline taken from Now to HasRealActivitySince. One lock guards all state that the hook thread
 * and callers share. Any failure on the hook thread marks the monitor unhealthy and keeps only the
 * first reason. WindowsInterop separately wraps timer-resolution, foreground-window and clipboard
 * calls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TypistWin.Native;

public sealed class UserActivityMonitor : IDisposable
{
    /// <summary>
    /// Static and started at type load, so values from Now and times recorded by RecordActivity use
    /// the same clock and can be compared directly.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public UserActivityMonitor() : this(new Win32UserActivityHookBackend(), TimeSpan.FromSeconds(2))
    {
    }

    private readonly object _lock = new();
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly IUserActivityHookBackend _backend;
    private readonly TimeSpan _startupTimeout;
    private Thread? _thread;
    private uint _threadId;
    private IntPtr _keyboardHook;
    private IntPtr _mouseHook;
    /// <summary>
    /// The delegates are held in fields so the garbage collector keeps them alive while native
    /// hooks still point at them.
    /// </summary>
    private NativeMethods.HookProc? _keyboardProc;
    private NativeMethods.HookProc? _mouseProc;
    /// <summary>
    /// Negative infinity means nothing has been recorded yet, so HasRealActivitySince(0) returns
    /// false until the first real press.
    /// </summary>
    private double _lastRealActivity = double.NegativeInfinity;
    private bool _healthy;
    private bool _disposed;
    /// <summary>
    /// Set only through Fail, whose ??= keeps the first reason and ignores later ones.
    /// </summary>
    private string? _failure;

    internal UserActivityMonitor(IUserActivityHookBackend backend, TimeSpan startupTimeout)
    {
        _backend = backend;
        _startupTimeout = startupTimeout;
    }

    public static double Now => Clock.Elapsed.TotalSeconds;
    public bool IsHealthy { get { lock (_lock) return _healthy && !_disposed; } }
    /// <summary>
    /// Falls back to the generic stopped message when no reason was recorded, for example after a
    /// plain Dispose.
    /// </summary>
    public string FailureReason { get { lock (_lock) return _failure ?? TypistCore.Loc.T("键盘和鼠标接管监测已停止，无法安全输入。"); } }
    public void EnsureHealthy()
    {
        if (!IsHealthy)
        {
            throw new InvalidOperationException(FailureReason);
        }
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(UserActivityMonitor));
            }
            if (_thread is not null)
            {
                throw new InvalidOperationException("Activity monitoring was already started.");
            }

            _thread = new Thread(Run) { IsBackground = true, Name = "TypistWin.UserActivityMonitor" };
            if (OperatingSystem.IsWindows())
            {
                _thread.SetApartmentState(ApartmentState.STA);
            }
            _thread.Start();
        }

        // Run also sets _ready in its finally block, so a successful wait can still mean startup
        // failed; EnsureHealthy tells the two cases apart. On timeout, Dispose posts a quit
        // message so the late thread exits its loop.
        if (!_ready.Wait(_startupTimeout))
        {
            Fail(TypistCore.Loc.T("键盘和鼠标接管监测启动超时，已取消输入。"));
            Dispose();
        }
        EnsureHealthy();
    }

    private void Fail(string reason)
    {
        lock (_lock)
        {
            _healthy = false;
            _failure ??= reason;
        }
    }

    private bool Stopping { get { lock (_lock) return _disposed || _failure is not null; } }

    private void Run()
    {
        try
        {
            // Read on the hook thread itself, because the Win32 backend returns the calling
            // thread's id; Dispose later posts its quit message to this thread.
            _threadId = _backend.ThreadId;
            _keyboardProc = KeyboardHookCallback;
            _mouseProc = MouseHookCallback;
            // Dispose or a timeout may already have happened, so the thread stops before each hook
            // is installed.
            if (Stopping)
            {
                return;
            }
            _keyboardHook = _backend.Install(NativeMethods.WH_KEYBOARD_LL, _keyboardProc);
            if (_keyboardHook == IntPtr.Zero)
            {
                throw new InvalidOperationException(TypistCore.Loc.F("键盘接管监测安装失败（GetLastError={0}），已取消输入。", _backend.LastError));
            }
            if (Stopping)
            {
                return;
            }
            _mouseHook = _backend.Install(NativeMethods.WH_MOUSE_LL, _mouseProc);
            if (_mouseHook == IntPtr.Zero)
            {
                throw new InvalidOperationException(TypistCore.Loc.F("鼠标接管监测安装失败（GetLastError={0}），已取消输入。", _backend.LastError));
            }

            // Checked again under the lock, so a Dispose that races with installation cannot leave
            // the monitor marked healthy.
            lock (_lock)
            {
                if (_disposed || _failure is not null)
                {
                    return;
                }
                _healthy = true;
            }
            _ready.Set();

            // Low-level hooks are only called while the installing thread pumps messages, so this
            // loop must keep running for events to arrive.
            while (!Stopping)
            {
                var result = _backend.GetMessage(out NativeMethods.MSG message);
                if (result < 0)
                {
                    throw new InvalidOperationException(TypistCore.Loc.F("接管监测消息循环失败（GetLastError={0}），已停止输入。", _backend.LastError));
                }
                // GetMessage returns zero when it receives the quit message that Dispose posts,
                // and a negative value on error.
                if (result == 0)
                {
                    break;
                }
                _backend.Dispatch(ref message);
            }
        }
        catch (Exception error)
        {
            Fail(error.Message);
        }
        finally
        {
            // Always runs, so every exit leaves the monitor unhealthy; an earlier, more specific
            // reason is kept.
            Fail(TypistCore.Loc.T("键盘和鼠标接管监测已停止，无法安全输入。"));
            if (_keyboardHook != IntPtr.Zero)
            {
                try { _backend.Unhook(_keyboardHook); } catch (Exception) { }
            }
            if (_mouseHook != IntPtr.Zero)
            {
                try { _backend.Unhook(_mouseHook); } catch (Exception) { }
            }
            // Wakes a waiting Start at once on an early failure instead of leaving it blocked
            // until the timeout.
            _ready.Set();
        }
    }

    private IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            // Only key-down and system-key-down events without the injected flag count, so key
            // releases and synthetic input such as SendInput do not count as user activity.
            if (nCode >= 0 &&
                ((wParam == NativeMethods.WM_KEYDOWN || wParam == NativeMethods.WM_SYSKEYDOWN) &&
                 ((Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam).flags & NativeMethods.LLKHF_INJECTED) == 0)))
            {
                RecordActivity();
            }

            // The event is always passed on to the next hook, whether or not it was recorded.
            return _backend.Next(_keyboardHook, nCode, wParam, lParam);
        }
        catch (Exception error)
        {
            Fail(error.Message);
            return IntPtr.Zero;
        }
    }

    private IntPtr MouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            // Only left, right and middle button-downs without the injected flag count; moves,
            // wheel events and button releases are ignored.
            if (nCode >= 0 &&
                ((wParam == NativeMethods.WM_LBUTTONDOWN || wParam == NativeMethods.WM_RBUTTONDOWN || wParam == NativeMethods.WM_MBUTTONDOWN) &&
                 ((Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam).flags & NativeMethods.LLMHF_INJECTED) == 0)))
            {
                RecordActivity();
            }

            return _backend.Next(_mouseHook, nCode, wParam, lParam);
        }
        catch (Exception error)
        {
            Fail(error.Message);
            return IntPtr.Zero;
        }
    }

    private void RecordActivity()
    {
        lock (_lock)
        {
            _lastRealActivity = Clock.Elapsed.TotalSeconds;
        }
    }

    /// <summary>
    /// Inclusive comparison: a press recorded at exactly the baseline counts. Take the baseline
    /// from Now before the work that must not be interrupted.
    /// </summary>
    public bool HasRealActivitySince(double baselineSeconds)
    {
        lock (_lock)
        {
            return _lastRealActivity >= baselineSeconds;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _healthy = false;
        }
        // _threadId stays zero if the hook thread never started, and then there is no loop to
        // stop.
        if (_threadId != 0)
        {
            try { _backend.Quit(_threadId); } catch (Exception) { }
        }
        // Joining from the hook thread would wait on itself, so the join is skipped there;
        // anywhere else it waits at most one second.
        if (!ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _thread?.Join(TimeSpan.FromSeconds(1));
        }
    }
}

internal sealed class Win32UserActivityHookBackend : IUserActivityHookBackend
{
    public uint ThreadId => NativeMethods.GetCurrentThreadId();
    public int LastError => Marshal.GetLastWin32Error();
    /// <summary>
    /// A null module and thread id zero install a desktop-wide low-level hook on the calling
    /// thread.
    /// </summary>
    public IntPtr Install(int hook, NativeMethods.HookProc callback) => NativeMethods.SetWindowsHookExW(hook, callback, IntPtr.Zero, 0);
    public int GetMessage(out NativeMethods.MSG msg) => NativeMethods.GetMessageW(out msg, IntPtr.Zero, 0, 0);
    public void Dispatch(ref NativeMethods.MSG msg)
    {
        NativeMethods.TranslateMessage(ref msg);
        NativeMethods.DispatchMessageW(ref msg);
    }
    public void Unhook(IntPtr hook) => NativeMethods.UnhookWindowsHookEx(hook);
    public void Quit(uint thread) => NativeMethods.PostThreadMessageW(thread, NativeMethods.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
    public IntPtr Next(IntPtr hook, int code, IntPtr wParam, IntPtr lParam) => NativeMethods.CallNextHookEx(hook, code, wParam, lParam);
}

public static class WindowsInterop
{
    /// <summary>
    /// Requests a one-millisecond system timer resolution; each call should be matched by
    /// ReleaseHighTimerResolution with the same period.
    /// </summary>
    public static void RequestHighTimerResolution()
    {
        NativeMethods.timeBeginPeriod(1);
    }

    public static void ReleaseHighTimerResolution()
    {
        NativeMethods.timeEndPeriod(1);
    }

    /// <summary>
    /// Restores a minimized window first, then tries a direct activation and confirms it by reading
    /// the foreground window back. If that fails, it briefly joins this thread's input to the
    /// foreground window's thread and retries.
    /// </summary>
    public static bool SetForegroundWindow(IntPtr hwnd)
    {
        if (NativeMethods.IsIconic(hwnd))
        {
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
        }

        if (NativeMethods.SetForegroundWindow(hwnd) && NativeMethods.GetForegroundWindow() == hwnd)
        {
            return true;
        }

        var foreground = NativeMethods.GetForegroundWindow();
        uint currentThread = NativeMethods.GetCurrentThreadId();
        uint foregroundThread = foreground == IntPtr.Zero
            ? 0
            : NativeMethods.GetWindowThreadProcessId(foreground, out _);
        // Skipped when there is no foreground window or it belongs to this thread; the finally
        // block detaches only what was attached.
        bool attached = foregroundThread != 0 && foregroundThread != currentThread &&
                        NativeMethods.AttachThreadInput(currentThread, foregroundThread, true);
        try
        {
            NativeMethods.BringWindowToTop(hwnd);
            return NativeMethods.SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attached)
            {
                NativeMethods.AttachThreadInput(currentThread, foregroundThread, false);
            }
        }
    }

    public static bool IsWindow(IntPtr hwnd) => NativeMethods.IsWindow(hwnd);

    public static IntPtr GetForegroundWindow() => NativeMethods.GetForegroundWindow();

    public static uint GetClipboardSequenceNumber() => NativeMethods.GetClipboardSequenceNumber();

    public static uint GetWindowProcessId(IntPtr hwnd)
    {
        // The thread id that the call returns is discarded; only the process id is returned.
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint processId);
        return processId;
    }
}
