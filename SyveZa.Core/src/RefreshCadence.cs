namespace SyveZa.Core;

using SyveZa.Models;

/// <summary>
/// When the account panel should ask the network for the current subscription.
/// </summary>
public static class RefreshCadence
{
    /// <summary>Overview tick, in seconds.</summary>
    public const int TickSecs = 30;
    /// <summary>A gap between ticks longer than this means the app was suspended.</summary>
    public const int WakeGapSecs = 90;
    /// <summary>Poll interval while connected on the free tier.</summary>
    public const int FreeConnectedSecs = 180;
    /// <summary>Poll interval while connected on the free tier and throttled.</summary>
    public const int FreeThrottledSecs = 900;
    /// <summary>Margin after the grace period ends before asking.</summary>
    public const int AfterGraceSecs = 90;
    /// <summary>
    /// Offsets from expiry. An expiry at T gives polls due at T+90, T+300 and T+660.
    /// </summary>
    public static readonly IReadOnlyList<int> AfterExpirySecs = [AfterGraceSecs, 300, 660];
    public const int BusyDeferSecs = 300;
    public const int UpgradeDeferSecs = 3600;

    /// <summary>
    /// An ExpiresAt of zero or less, or a GraceUntil that is null or not positive, adds no due
    /// point.
    /// </summary>
    public readonly record struct PollFacts(
        string State, bool IsFree, bool IsThrottled, bool Connected,
        long ExpiresAt, long? GraceUntil);

    /// <summary>
    /// Null means no poll is scheduled. Only free-tier accounts that are "active" and connected,
    /// and other accounts that are "active" or "grace", can get a time.
    /// </summary>
    public static long? NextPollAt(PollFacts f, long lastPollAt, long connectedSince)
    {
        // Ordinal comparison, so state names must match case exactly.
        var active = string.Equals(f.State, "active", StringComparison.Ordinal);
        if (f.IsFree)
        {
            if (!active || !f.Connected) return null;
            // Counts from the later of the last poll and the connect. For example, a last poll at
            // 900, a connect at 1000 and no throttling give a due time of 1180.
            long anchor = Math.Max(lastPollAt, connectedSince);
            return anchor + (f.IsThrottled ? FreeThrottledSecs : FreeConnectedSecs);
        }

        if (!active && !string.Equals(f.State, "grace", StringComparison.Ordinal))
            return null;
        long? next = null;
        foreach (var due in DuePoints(f))
        {
            // Points at or before the last poll have already been served. Once all of them have
            // passed, the result is null.
            if (due <= lastPollAt) continue;
            if (next is null || due < next) next = due;
        }
        return next;
    }

    private static IEnumerable<long> DuePoints(PollFacts f)
    {
        if (f.ExpiresAt > 0)
            foreach (var s in AfterExpirySecs) yield return f.ExpiresAt + s;
        if (f.GraceUntil is { } grace and > 0) yield return grace + AfterGraceSecs;
    }

    /// <summary>
    /// A change in what the subscription means (a different state, plan, expiry, or throttling).
    /// An identical repeat returns false.
    /// </summary>
    public static bool ChangedMaterially(SubscriptionInfo? before, SubscriptionInfo? after)
    {
        // Both null is no change. Exactly one null is a change.
        if (before is null || after is null) return (before is null) != (after is null);
        // A missing FreeTier and one whose Throttled is false compare unequal, so that difference
        // counts as a change.
        return !string.Equals(before.State, after.State, StringComparison.Ordinal)
            || !string.Equals(before.PlanType, after.PlanType, StringComparison.Ordinal)
            || before.ExpiresAt != after.ExpiresAt
            || before.FreeTier?.Throttled != after.FreeTier?.Throttled;
    }

    /// <summary>
    /// True when the time since the last tick shows the app was suspended.
    /// </summary>
    public static bool WokeFromSleep(long nowUnix, long lastTickUnix) =>
        nowUnix - lastTickUnix > WakeGapSecs;

    /// <summary>
    /// True when a connection attempt has landed and the last user disconnect was more than six seconds ago,
    /// so the landing was not caused by the user's own tap.
    /// </summary>
    public static bool ShouldRefreshOnLanding(bool wasConnecting, bool nowLanded, long msSinceUserDisconnect) =>
        wasConnecting && nowLanded && msSinceUserDisconnect > 6_000;
}
