/*
 * Throttles restarts with a sliding window. Each Next call first drops timestamps older than the
 * window. It then returns GiveUp if maxRestarts entries remain; otherwise it records the call and
 * returns the backoff entry indexed by how many restarts are still in the window. Reset empties
 * the window at once.
 */
namespace SyveZa.Core;

/// <summary>拉起失败后给出的下一步。</summary>
public abstract record RestartDecision
{
    /// <summary>
    /// The private constructor means only the nested After and GiveUp records can derive.
    /// </summary>
    private RestartDecision() { }

    /// <summary>等 <paramref name="Delay"/> 之后再试一次。</summary>
    public sealed record After(TimeSpan Delay) : RestartDecision;

    /// <summary>放弃，转后退模式。</summary>
    public sealed record GiveUp : RestartDecision;
}

/// <summary>
/// 链路宿主重拉的节流规则（06 §4.4）：持续崩溃不变成无限刷新。
/// </summary>
/// <remarks>
/// 每次拉起前调用 <see cref="Next"/>，它把这次登记进队列，并给出处理：
/// 在窗口内没拉满上限就等退避表上的下一格后再试；拉满就报出 <see cref="RestartDecision.GiveUp"/>，
/// 由上层转后退模式。给了 GiveUp 也不再登记，下一窗重置后可以重新试。
/// 时间一律传单调时钟的毫秒值，便于回放。
/// </remarks>
public sealed class HostRestartPolicy
{
    private readonly long windowMs;
    private readonly int maxRestarts;
    private readonly IReadOnlyList<TimeSpan> backoff;
    private readonly Queue<long> stamps = new();

    public HostRestartPolicy(TimeSpan window, int maxRestarts,
        IReadOnlyList<TimeSpan> backoff)
    {
        ArgumentNullException.ThrowIfNull(backoff);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxRestarts, 0);
        // Next indexes backoff[stamps.Count] only while the count is below maxRestarts, so the
        // table needs at least that many entries. Any extra entries are never read.
        if (backoff.Count < maxRestarts)
            throw new ArgumentException("退避表的项数少于最多重拉次数", nameof(backoff));

        windowMs = (long)window.TotalMilliseconds;
        this.maxRestarts = maxRestarts;
        this.backoff = backoff;
    }

    /// <summary>标准链路宿主策略：窗口内最多重拉 3 次。</summary>
    public static HostRestartPolicy Default => new(
        HostTimeouts.RestartWindow, HostTimeouts.MaxRestarts, HostTimeouts.RestartBackoff);

    /// <summary>
    /// 常驻服务进程（诊断 / 后台巡检）用的宽松策略（06 §4.4）。
    /// 与链路宿主共用节流规则，换用服务自己的窗口、次数（窗口内最多 6 次）与退避表。
    /// </summary>
    public static HostRestartPolicy ForService => new(
        HostTimeouts.ServiceRestartWindow, HostTimeouts.ServiceMaxRestarts,
        HostTimeouts.ServiceRestartBackoff);

    /// <summary>登记一次拉起（monotonicMs），给出处理。</summary>
    public RestartDecision Next(long nowMonotonicMs)
    {
        Prune(nowMonotonicMs);
        if (stamps.Count >= maxRestarts) return new RestartDecision.GiveUp();
        // With maxRestarts 3 and backoff [1s, 2s, 4s], calls at 0, 100 and 200 ms get 1s, 2s and
        // 4s. A fourth call inside the window gets GiveUp and is not queued.
        var delay = backoff[stamps.Count];
        stamps.Enqueue(nowMonotonicMs);
        return new RestartDecision.After(delay);
    }

    /// <summary>窗口在该时刻（monotonicMs）内的拉起次数（可观测性用）。</summary>
    public int CountInWindow(long nowMonotonicMs)
    {
        Prune(nowMonotonicMs);
        return stamps.Count;
    }

    public void Reset() => stamps.Clear();

    /// <summary>队列按时间升序，从最早的起弹掉过窗口的，遇到第一个仍在窗口内的就停。</summary>
    private void Prune(long now)
    {
        // Because of >=, a stamp exactly windowMs old counts as expired. Stopping at the first
        // fresh stamp assumes callers pass non-decreasing times.
        while (stamps.Count > 0 && now - stamps.Peek() >= windowMs)
            stamps.Dequeue();
    }
}
