/*
 * Keeps a bounded, thread-safe window of the latest text lines, each prefixed with a UTC timestamp
 * from the injected IClock. Add stamps the line outside the lock and trims the queue to capacity
 * inside it, and Snapshot copies the queue under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyveZa.Core;

/// <summary>有界近期行快照（SSOT 冻结规格 §5.9）：
/// 供诊断报告"近期时线"节使用；只保留最近 capacity 条，绝不常驻每条接口/路由记录（铁律 11）。
/// 时间戳 UTC（路径/日志契约 §3.4）：给人读，不用于比较。</summary>
public sealed class RecentLines
{
    private readonly int capacity;
    private readonly IClock clock;
    private readonly object gate = new();
    private readonly Queue<string> lines = new();

    public RecentLines(int capacity, IClock clock)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentNullException.ThrowIfNull(clock);
        this.capacity = capacity;
        this.clock = clock;
    }

    /// <summary>空行不入队/不占额度：调用方无需自行判空。</summary>
    public void Add(string line)
    {
        if (string.IsNullOrEmpty(line)) return;
        // Stamping happens before the lock is taken, so under concurrent Add calls the queue order
        // can differ slightly from timestamp order.
        var stamped = clock.UtcNow.UtcDateTime.ToString(
                          "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                      + " " + line;
        lock (gate)
        {
            lines.Enqueue(stamped);
            while (lines.Count > capacity) lines.Dequeue();
        }
    }

    /// <summary>按入队顺序的有界快照。</summary>
    public IReadOnlyList<string> Snapshot()
    {
        lock (gate) return lines.ToArray();
    }
}
