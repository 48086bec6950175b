/*
 * Counts background actions admitted through Run and exposes a task that completes whenever that
 * count drops back to zero. Shutdown first closes admission and cancels the given sessions. It
 * then waits in the background for admitted work and those sessions to settle before running
 * cleanup once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TypistCore;

/// <summary>
/// 退出 quiescence 门。关闭后的 Run 静默跳过；WhenIdle 跟踪真正已接受的工作。
/// </summary>
public sealed class InFlightWork
{
    private readonly object _lock = new();
    private int _count;
    private bool _closed;
    /// <summary>
    /// A fresh source is created each time the count rises from zero, and the completed one stays
    /// in place between bursts.
    /// </summary>
    private TaskCompletionSource? _idle;
    public Task WhenIdle
    {
        get
        {
            lock (_lock) return _idle?.Task ?? Task.CompletedTask;
        }
    }

    public void StopAccepting()
    {
        lock (_lock) _closed = true;
    }

    public Task FinishShutdownAsync(ITypingSession? session, Action cleanup)
        => FinishShutdownSessionsAsync(session is null ? [] : [session], cleanup);

    // 先封住工作入口，再取消当时已准入的会话；只在这个准入快照的工作和会话都静止后才执行一次清理。
    public Task FinishShutdownSessionsAsync(IEnumerable<ITypingSession> sessions, Action cleanup)
    {
        StopAccepting();
        // Distinct ensures that a session passed twice is cancelled and awaited only once.
        var admitted = sessions.Distinct().ToArray();
        foreach (var session in admitted) session.RequestCancel(emergency: true);

        // 在后台等待 WhenIdle 与各会话静止，调用线程不被阻塞。
        return Task.Run(async () =>
        {
            await WhenIdle.ConfigureAwait(false);
            await Task.WhenAll(admitted.Select(session => session.WaitForQuiescenceAsync()))
                      .ConfigureAwait(false);
            cleanup();
        });
    }

    public Task Run(Action action)
    {
        lock (_lock)
        {
            if (_closed) return Task.CompletedTask;
            if (_count++ == 0)
                _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        return Task.Run(() =>
        {
            try { action(); }
            finally
            {
                // This runs even if the action throws, so WhenIdle still completes, and the
                // exception surfaces on the returned task.
                lock (_lock) if (--_count == 0) _idle!.TrySetResult();
            }
        });
    }
}
