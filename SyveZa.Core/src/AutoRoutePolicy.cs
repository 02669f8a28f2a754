namespace SyveZa.Core;

/// <summary>
/// Suite-global automatic-route policy shared by native clients.
/// </summary>
public static partial class AutoRoutePolicy
{
    /// <summary>Maximum number of candidates in one candidate list.</summary>
    public const int MaxCandidates = 4;

    /// <summary>Reserved budget for hosts with a TCP candidate.</summary>
    public const int HostBudgetShortMs = 11_000;

    /// <summary>Reserved budget for hosts without a TCP candidate.</summary>
    public const int HostBudgetDefaultMs = 15_000;

    public const string RegionHeldUnknownRace = "unknown_race";

    /// <summary>Transport rails tried in preference order.</summary>
    public enum Rail
    {
        /// <summary>QUIC transport.</summary>
        Hy2,

        /// <summary>VLESS + Reality over TCP.</summary>
        Reality,

        /// <summary>Naive proxy.</summary>
        Naive,

        /// <summary>Transport over WebSocket.</summary>
        Cdn,
    }

    /// <summary>Authoritative local HY2 UDP probe result in this client process.</summary>
    public enum Hy2State
    {
        /// <summary>A QUIC/HY2 handshake was recently confirmed.</summary>
        Ok,

        /// <summary>There is no fresh local UDP evidence.</summary>
        Unknown,

        /// <summary>Fresh local UDP evidence says HY2 is blocked.</summary>
        Blocked,
    }

    /// <summary>Wire value carried inside suite bridge requests.</summary>
    public static string WireName(Rail rail)
    {
        // An undefined enum value throws rather than producing a wire name.
        return rail switch
        {
            Rail.Hy2 => "hy2", Rail.Cdn => "cdn", Rail.Reality => "reality", Rail.Naive => "naive",
            _ => throw new ArgumentOutOfRangeException(nameof(rail)),
        };
    }

    /// <summary>Rail named by a server's rail field.</summary>
    public static Rail RailOf(PlanServer s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Any unrecognised rail string, including null, is treated as Reality.
        return s.Rail switch
        {
            "hy2" => Rail.Hy2, "cdn" => Rail.Cdn, "naive" => Rail.Naive,
            _ => Rail.Reality,
        };
    }

    /// <summary>
    /// Rail from stored protocol, transport, and Naive fields.
    /// </summary>
    public static string RailFromWire(string protocol, string network, string naiveHost)
    {
        // A null protocol counts as vless and a null network as tcp, so nulls fall through.
        // Hysteria2 wins over ws, and both win over a Naive host.
        if (string.Equals(protocol ?? "vless", "hysteria2", StringComparison.Ordinal)) return WireName(Rail.Hy2);
        if (string.Equals(network ?? "tcp", "ws", StringComparison.Ordinal)) return WireName(Rail.Cdn);
        if (!string.IsNullOrEmpty(naiveHost)) return WireName(Rail.Naive);
        return WireName(Rail.Reality);
    }

    /// <summary>Port used by the UDP probe.</summary>
    public static int ProbePort(Rail rail, int port)
    {
        // The HY2 probe always targets 443, whatever the server's port.
        return rail == Rail.Hy2 ? 443 : port;
    }

    /// <summary>Connect+dial deadline reserved by a native host.</summary>
    public static int HostBudgetMs(bool hasTcpCandidate) =>
        hasTcpCandidate ? HostBudgetShortMs : HostBudgetDefaultMs;

    /// <summary>
    /// Best server per rail.
    /// </summary>
    public static IReadOnlyDictionary<Rail, IReadOnlyList<PlanServer>> BestPerRail(IReadOnlyList<PlanServer> servers,
        IReadOnlyDictionary<string, NodeHealthRecord>? health, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(servers);
        var result = new Dictionary<Rail, IReadOnlyList<PlanServer>>();
        foreach (var r in AllRails)
        {
            var pool = servers.Where(s => RailOf(s) == r).ToList();
            var ranked = new List<PlanServer>();
            // The loop stops after one pick, so each rail maps to a list of at most one server. A
            // null from ChooseBest leaves the rail out of the dictionary entirely.
            while (ranked.Count < 1 && pool.Count > 0)
            {
                var best = ChooseBestPolicy.ChooseBest(pool, health, r == Rail.Hy2, now);
                if (best is null) break;
                ranked.Add(best);
                pool.Remove(best);
            }
            if (ranked.Count > 0) result[r] = ranked;
        }
        return result;
    }

    /// <summary>
    /// Auto-mode candidate set (at most <see cref="MaxCandidates"/>): the target first,
    /// then the best pick of each other allowed rail, in rail order.
    /// </summary>
    public static IReadOnlyList<PlanServer> Candidates(PlanServer target, IReadOnlyList<PlanServer> servers,
        IReadOnlyDictionary<string, NodeHealthRecord>? health, Hy2State hy2,
        IReadOnlyList<Rail> autoRails, DateTimeOffset now, string? regionLock = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(servers);
        ArgumentNullException.ThrowIfNull(autoRails);
        var result = new List<PlanServer> { target };
        var targetRail = RailOf(target);
        // Held mode: servers of the locked region on other allowed rails compete
        // as the other rails' picks.
        var pool = servers;
        if (!string.IsNullOrEmpty(regionLock))
        {
            var alt = servers.Where(s =>
                    string.Equals(s.BaseName, regionLock, StringComparison.Ordinal)
                    && !string.Equals(s.Name, target.Name, StringComparison.Ordinal)
                    && RailOf(s) != targetRail && autoRails.Contains(RailOf(s)))
                .ToList();
            // The region filter keeps only other-rail servers, so the other rails' picks come only
            // from the locked region. If none qualify, the full server list stays the pool.
            if (alt.Count > 0) { alt.Add(target); pool = alt; }
        }
        var bestPerRail = BestPerRail(pool, health, now);
        foreach (var rail in RailOrder(hy2, autoRails))
        {
            // The target already stands for its own rail at the head of the list.
            if (rail == targetRail) continue;
            if (!bestPerRail.TryGetValue(rail, out var railCandidates)) continue;
            foreach (var cand in railCandidates)
            {
                if (result.Count >= MaxCandidates) break;
                // Candidates are matched by name, so the target or an earlier pick is never added
                // twice.
                if (!result.Any(o => string.Equals(o.Name, cand.Name, StringComparison.Ordinal))) result.Add(cand);
            }
            if (result.Count >= MaxCandidates) break;
        }
        return result;
    }

    /// <summary>
    /// Unless raced, the dialed name leads so every other candidate is its retry.
    /// </summary>
    public static IReadOnlyList<PlanServer> DialedFirst(IReadOnlyList<PlanServer> candidates,
        string dialedName, bool raced)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // These cases return the caller's list instance unchanged, without copying or trimming.
        if (raced || candidates.Count < 2 || string.Equals(candidates[0].Name, dialedName, StringComparison.Ordinal)) return candidates;
        var index = -1;
        for (var i = 0; i < candidates.Count; i++)
            if (string.Equals(candidates[i].Name, dialedName, StringComparison.Ordinal)) { index = i; break; }
        // An unknown dialed name also leaves the list as given.
        if (index < 0) return candidates;
        var reordered = candidates.ToList();
        var dialed = reordered[index];
        reordered.RemoveAt(index);
        reordered.Insert(0, dialed);
        // Trimming keeps the list within MaxCandidates. With five candidates and the dialed one
        // last, the result is the dialed one plus the first three others, and the fourth is
        // dropped.
        return reordered.Take(MaxCandidates).ToArray();
    }

    /// <summary>
    /// Candidates form a genuine race (an HY2 and a non-HY2 candidate mix) and the
    /// HY2 state is not <see cref="Hy2State.Ok"/>.
    /// </summary>
    public static bool ShouldRace(IReadOnlyList<PlanServer> candidates, Hy2State hy2)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // For example, an Hy2 and a Reality candidate race under Unknown or Blocked, but not under
        // Ok. Two Reality candidates never race.
        return hy2 != Hy2State.Ok && candidates.Count >= 2
            && candidates.Any(c => RailOf(c) == Rail.Hy2) && candidates.Any(c => RailOf(c) != Rail.Hy2);
    }

    /// <summary>
    /// The sticky lock survives only while the target belongs to its region; a switch to
    /// another region clears it.
    /// </summary>
    public static string? EffectiveRegionLock(string? regionLock, PlanServer target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // An empty lock is treated as no lock and yields null.
        return (!string.IsNullOrEmpty(regionLock)
            && string.Equals(target.BaseName, regionLock, StringComparison.Ordinal)) ? regionLock : null;
    }

    /// <summary>
    /// Race list restricted to a region.
    /// null region = hand candidates over unchanged; empty result = the region's
    /// candidates cover fewer than two rails.
    /// </summary>
    public static IReadOnlyList<PlanServer> RaceList(IReadOnlyList<PlanServer> candidates, string? region)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        if (region is null) return candidates;
        var regional = candidates.Where(s => string.Equals(s.BaseName, region, StringComparison.Ordinal)).ToArray();
        // For example, regional candidates on Reality and Reality cover one rail and yield an
        // empty list. Hy2 and Reality cover two and are returned.
        return regional.Select(RailOf).Distinct().Count() < 2 ? Array.Empty<PlanServer>() : regional;
    }

    /// <summary>
    /// The full list would race, but the region-restricted list would not.
    /// </summary>
    public static bool RaceHeld(IReadOnlyList<PlanServer> candidates, string? region)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Unknown is passed so the caller's HY2 state cannot mask the comparison. An empty
        // RaceList has fewer than two entries, so it never races.
        return region is not null && ShouldRace(candidates, Hy2State.Unknown)
            && !ShouldRace(RaceList(candidates, region), Hy2State.Unknown);
    }

    /// <summary>Every rail, in preference order.</summary>
    public static IReadOnlyList<Rail> AllRails { get; } = Array.AsReadOnly([Rail.Hy2, Rail.Reality, Rail.Naive, Rail.Cdn]);

    /// <summary>
    /// Windows automatic default: HY2 + Reality only.
    /// </summary>
    public static IReadOnlyList<Rail> WindowsAutoRails { get; } = Array.AsReadOnly([Rail.Hy2, Rail.Reality]);
}
