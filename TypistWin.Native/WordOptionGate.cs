/*
 * Keeps Word option writes in this process one at a time, through a shared monitor that waits up
 * to 30 seconds, and limits a Word formatting read to a wall-clock budget. Long reads call Check
 * or Observe repeatedly to stop on caller cancellation or on timeout.
 */
using System.Runtime.CompilerServices;
using TypistCore;

namespace TypistWin.Native;

/// <summary>
/// 写 Word 选项之前的**进程内**串行化。
/// </summary>
internal static class WordOptionGate
{
    internal static readonly object Lock = new();

    /// <summary>在 <see cref="Lock"/> 里跑 <paramref name="work"/>；别处有人卡着时最多等 30 秒。</summary>
    internal static T Run<T>(Func<T> work)
    {
        // If the lock is still held after 30 seconds, work never runs and the caller gets a
        // TimeoutException.
        if (!Monitor.TryEnter(Lock, TimeSpan.FromSeconds(30)))
        {
            throw new TimeoutException(Loc.T("Word 正忙（上一次格式识别还没结束），请稍后再试。"));
        }
        try
        {
            return work.Invoke();
        }
        finally
        {
            // The lock is released here even when work throws.
            Monitor.Exit(Lock);
        }
    }
}

/// <summary>
/// Word 格式读取的**总挂钟**封顶：超出预算即超时，调用方要求停止时即取消。
/// </summary>
internal sealed class ReadOperationBudget
{
    private readonly TimeSpan _budget;
    private readonly Func<bool>? _shouldProceed;
    private readonly Func<TimeSpan> _elapsed;

    internal ReadOperationBudget(TimeSpan budget, Func<bool>? shouldProceed = null,
        Func<TimeSpan>? elapsed = null)
    {
        _budget = budget;
        _shouldProceed = shouldProceed;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // A supplied elapsed function replaces the stopwatch, which starts timing at construction.
        _elapsed = elapsed ?? (() => clock.Elapsed);
    }

    /// <summary>每段 0.3 秒，至少 20 秒。</summary>
    internal static TimeSpan ForParagraphs(int paragraphs) =>
        TimeSpan.FromSeconds(Math.Max(20, paragraphs * 0.3));

    internal void Check()
    {
        // A null callback never cancels; only an explicit false does.
        if (_shouldProceed?.Invoke() == false)
        {
            throw new OperationCanceledException();
        }
        ThrowIfExpired();
    }

    internal void Observe() => Check();

    /// <summary>只在时间用完时停下（用户取消不算）。</summary>
    internal void ThrowIfExpired()
    {
        // Because the comparison is >=, a zero budget expires on the first check.
        if (_elapsed() >= _budget)
        {
            throw new TimeoutException(Loc.T("本次格式读取超时，暂未取得完整核对结果，可稍后重试。"));
        }
    }
}
