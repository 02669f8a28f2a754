namespace SyveZa.Core;

/// <summary>
/// The subscription's §8.2 display fields for one node: health, asof as Unix
/// time in seconds, and load in the 0..100 range with its own 30min freshness.
/// </summary>
public sealed record PlanServerHint(string Health, long? Asof, int? Load)
{
    /// <summary>Strictly inside 2h (§8.4).</summary>
    public const double MaxAgeSeconds = 7200;

    /// <summary>load's own grace window (§8.4) — 30min, a fixed spec bound, not a setting.</summary>
    public const double LoadTtlSeconds = 1800;

    /// <summary>The 2h bar (§8.4): whether <paramref name="now"/> still trusts this hint. A hint without asof counts as fresh.</summary>
    public bool IsFresh(DateTimeOffset now)
        => Asof is { } a ? AgeSeconds(now, a) < MaxAgeSeconds : true;

    /// <summary>
    /// load's own 30min freshness (§8.4): the value, clamped to 0..100, or null
    /// when the load or asof is missing or the load is stale.
    /// </summary>
    public int? LoadFresh(DateTimeOffset now)
        => Load is { } v && Asof is { } a && AgeSeconds(now, a) < LoadTtlSeconds
            ? Math.Clamp(v, 0, 100)
            : null;

    /// <summary>
    /// Health tokens match ordinally and exactly, so "Degraded" or " busy" matches none of these.
    /// </summary>
    public bool IsDegraded => string.Equals(Health, "degraded", StringComparison.Ordinal);

    public bool IsDrain => string.Equals(Health, "drain", StringComparison.Ordinal);

    public bool IsBusy => string.Equals(Health, "busy", StringComparison.Ordinal);

    /// <summary>
    /// Milliseconds divided by 1000d keep the sub-second part. With asof 1000 and now 8199.5 s, the
    /// age is 7199.5, which is still fresh. An asof in the future gives a negative age, so it
    /// counts as fresh for both bars.
    /// </summary>
    internal static double AgeSeconds(DateTimeOffset now, long asof)
        => now.ToUnixTimeMilliseconds() / 1000d - asof;
}
