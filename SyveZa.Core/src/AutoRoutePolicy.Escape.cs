namespace SyveZa.Core;

public static partial class AutoRoutePolicy
{
    /// <summary>
    /// The allowed rails in preference order (<see cref="AllRails"/>). Fresh evidence that HY2 is
    /// blocked moves HY2 to the end, so it is tried only after every other allowed rail.
    /// </summary>
    private static IEnumerable<Rail> RailOrder(Hy2State hy2, IReadOnlyList<Rail> autoRails)
    {
        ArgumentNullException.ThrowIfNull(autoRails);
        // The order comes from AllRails, not from autoRails, and each rail appears once however
        // often autoRails lists it.
        var allowed = AllRails.Where(autoRails.Contains).ToArray();
        return hy2 == Hy2State.Blocked
            ? allowed.Where(r => r != Rail.Hy2).Concat(allowed.Where(r => r == Rail.Hy2))
            : allowed;
    }

    /// <summary>
    /// The server to escape to after <paramref name="failed"/> did not handshake, or null to stay.
    /// The escape always changes rail: away from HY2 to the next allowed rail, and back onto HY2
    /// only when <paramref name="escapeBack"/> is set. The failed server's own region is searched
    /// first; other regions only under <paramref name="autoRecoverRules"/>.
    /// </summary>
    public static PlanServer? EscapeTarget(PlanServer failed, IReadOnlyList<PlanServer> selectable,
        IReadOnlyDictionary<string, NodeHealthRecord> health, IReadOnlyList<Rail> autoRails, DateTimeOffset now,
        bool skipFreshAccessStale, bool escapeBack, Random? random, bool autoRecoverRules)
    {
        ArgumentNullException.ThrowIfNull(failed);
        ArgumentNullException.ThrowIfNull(selectable);
        ArgumentNullException.ThrowIfNull(health);
        ArgumentNullException.ThrowIfNull(autoRails);
        var failedRail = RailOf(failed);
        // A failed HY2 handshake is itself the local evidence that HY2 is blocked.
        var hy2 = failedRail == Rail.Hy2 ? Hy2State.Blocked : Hy2State.Unknown;
        // Measured-unreachable servers are never an escape. A server with no health record is
        // kept; a stale record is dropped only when skipFreshAccessStale asks for it.
        var pool = selectable.Where(s =>
                !string.Equals(s.Name, failed.Name, StringComparison.Ordinal)
                && RailOf(s) != failedRail
                && (escapeBack || RailOf(s) != Rail.Hy2)
                && !(health.TryGetValue(s.Name, out var h)
                     && (h.LatMs < 0
                         || (skipFreshAccessStale && (now - h.MeasuredAtUtc).TotalSeconds > ChooseBestPolicy.StaleAfterSeconds))))
            .ToList();
        var regional = pool.Where(s => string.Equals(s.BaseName, failed.BaseName, StringComparison.Ordinal)).ToList();
        var scopes = autoRecoverRules ? new[] { regional, pool } : new[] { regional };
        // Without a random source the pick is deterministic (spread off).
        ulong? seed = random is null ? null : unchecked((ulong)random.NextInt64());
        foreach (var scope in scopes)
        {
            foreach (var rail in RailOrder(hy2, autoRails))
            {
                var onRail = scope.Where(s => RailOf(s) == rail).ToList();
                if (onRail.Count == 0) continue;
                var (best, _) = ChooseBestPolicy.ChooseBestTraced(onRail, health, rail == Rail.Hy2, now, spreadSeed: seed);
                if (best is not null) return best;
            }
        }
        return null;
    }
}
