namespace SyveZa.Core;

/// <summary>
/// Latest measured health for one configured node.
/// </summary>
/// <param name="LatMs"><c>-1</c> = unreachable (worst rank).</param>
/// <param name="LossPct"><c>-1</c> = unknown / insufficient sample.</param>
/// <param name="MeasuredAtUtc">Time of the measurement. Older measurements are penalized as stale when nodes are chosen.</param>
public sealed record NodeHealthRecord(int LatMs, int LossPct, DateTimeOffset MeasuredAtUtc, NodeHealthSource Source);

/// <summary>
/// Combines loss, load and latency into one 0-100 rank for a node.
/// </summary>
public static class NodeRank
{
    public const double LossWeight = 0.42;
    public const double LoadWeight = 0.38;
    public const double LatWeight = 0.20;

    /// <summary>
    /// Load assumed when a fresh hint reports the node busy but gives no load value.
    /// </summary>
    public const int BusyEquivLoad = 60;

    /// <summary>
    /// Node loss, load and latency weighted into 0-100 points, where higher is better.
    /// Only the known signals count, with their weights renormalized. If none is known, the result is null.
    /// </summary>
    public static int? Rank(int? lossPct, int? load, int? latMs)
    {
        var parts = new List<(double Weight, double Score)>(3);
        // 0% loss scores full and 8% or more scores zero, linearly between. Negative (unknown)
        // loss is left out.
        if (lossPct is { } l && l >= 0) parts.Add((LossWeight, Clamp01(1.0 - l / 8.0)));
        // Load up to 10 scores full and 100 scores zero.
        if (load is { } ld && ld >= 0) parts.Add((LoadWeight, Clamp01(1.0 - Math.Max(0, ld - 10) / 90.0)));
        // Latency up to 100 ms scores full and 350 ms or more scores zero.
        if (latMs is { } la && la >= 0) parts.Add((LatWeight, Clamp01(1.0 - Math.Max(0, la - 100) / 250.0)));
        if (parts.Count == 0) return null;
        // Dividing by the weights present renormalizes. Example: loss 0 and latency 225 ms only
        // give (0.42 * 1 + 0.20 * 0.5) / 0.62 = 0.839, so 84.
        var wsum = parts.Sum(p => p.Weight);
        var sum = parts.Sum(p => p.Weight * p.Score);
        return (int)Math.Round(sum / wsum * 100.0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Rank for one node from its measured health and its own hint. Load comes from the fresh hint,
    /// or <see cref="BusyEquivLoad"/> when the hint only reports busy. The result is null (unknown) when
    /// there is no health or the node is unreachable.
    /// </summary>
    public static int? RankFor(NodeHealthRecord? health, PlanServerHint? hint, DateTimeOffset now,
                               bool includeLoad = true)
    {
        // Unreachable nodes get no rank rather than a low one, so the chooser drops them from
        // scoring and uses them only as a last resort.
        if (health is null || health.LatMs < 0) return null;
        // includeLoad = false leaves the hint load out of the rank.
        int? load = null;
        if (includeLoad && hint is { } h && h.IsFresh(now))
        {
            // An explicit fresh load wins over the busy flag. A hint that is neither loaded nor
            // busy adds no load signal.
            load = h.LoadFresh(now) is { } ld ? ld : (h.IsBusy ? BusyEquivLoad : null);
        }
        return Rank(health.LossPct, load, health.LatMs);
    }

    private static double Clamp01(double v) => Math.Min(1.0, Math.Max(0.0, v));
}
