using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyveZa.Core;

/// <summary>
/// Picks the server to connect to. It applies the rail order, the health score and the switch
/// hysteresis. It also spreads picks among near-tied nodes and shifts load to a reality sibling.
/// Lower scores are better.
/// </summary>
public static class ChooseBestPolicy
{
    /// <summary>Points a same-tier candidate must win by before the current node is left.</summary>
    public const int SwitchMargin = 12;
    /// <summary>Added to the score when the health measurement is older than <see cref="StaleAfterSeconds"/>.</summary>
    public const int RankStalePenalty = 30;
    /// <summary>
    /// Added to the score when the node's fresh hint reports it degraded.
    /// </summary>
    public const int RankDegradedPenalty = 100;
    /// <summary>
    /// Age after which a health measurement counts as stale.
    /// </summary>
    public const double StaleAfterSeconds = 600;

    // ---- Spread ----
    /// <summary>
    /// Nodes scoring within this many points of the best are treated as tied and spread over.
    /// </summary>
    public const int SpreadTolerance = 8;

    /// <summary>
    /// Hint load at or above which the chosen hy2 node may be shifted to its reality sibling.
    /// </summary>
    public const int ShiftLoadThreshold = 60;

    /// <summary>
    /// The sibling's hint load must be at least this many points below the chosen node's.
    /// </summary>
    public const int ShiftLoadGap = 20;

    /// <summary>
    /// Highest measured loss of the sibling that still allows the shift.
    /// </summary>
    public const int ShiftMaxLossPct = 2;

    public const string PickTop = "top";
    public const string PickSpread = "spread";
    public const string PickShift = "shift";

    private sealed class Ctx
    {
        private readonly IReadOnlyDictionary<string, NodeHealthRecord> _health;
        private readonly DateTimeOffset _now;
        private readonly string? _currentId;
        private readonly bool _loadEnabled;
        private readonly ulong? _spreadSeed;
        private readonly bool _spreadOn;

        public string? SpreadPickId { get; private set; }

        public Ctx(IReadOnlyDictionary<string, NodeHealthRecord> health, DateTimeOffset now,
                   string? currentId, bool loadEnabled, ulong? spreadSeed, bool anyLoad)
        {
            _health = health;
            _now = now;
            _currentId = currentId;
            _loadEnabled = loadEnabled;
            _spreadSeed = spreadSeed;
            // Spread is on only when a seed is given and at least one server is on the hy2 rail;
            // the caller passes that check as anyLoad.
            _spreadOn = spreadSeed.HasValue && anyLoad;
        }

        // ---- Scoring ----
        public int? Score(PlanServer s)
        {
            if (HintDrain(s)) return null;
            _health.TryGetValue(s.Name, out var h);
            // The current node is ranked without hint load, so its own load never counts against
            // it when the switch margin is checked.
            var includeLoad = _loadEnabled && !string.Equals(s.Name, _currentId, StringComparison.Ordinal);
            var rank = NodeRank.RankFor(h, s.Hint, _now, includeLoad);
            // No usable measurement: the node is not scored and callers fall back to FirstUsable.
            if (rank is not { } rv) return null;
            // Rank is 0-100 with higher better, so this turns it into lower-is-better. Example:
            // rank 85 gives 15, and a stale measurement makes it 45.
            var score = 100 - rv;
            if (h is not null && (_now - h.MeasuredAtUtc).TotalSeconds > StaleAfterSeconds) score += RankStalePenalty;
            if (s.Hint is { } hint && hint.IsFresh(_now) && hint.IsDegraded) score += RankDegradedPenalty;
            return score;
        }

        /// <summary>
        /// Unreachable means drained by a fresh hint or measured with LatMs below zero. Nodes with
        /// no measurement still count as usable.
        /// </summary>
        public bool KnownUnreachable(PlanServer s) =>
            HintDrain(s) || (_health.TryGetValue(s.Name, out var h) && h.LatMs < 0);

        // ---- Best scored member of a list, with optional spread ----
        public PlanServer? BestScored(IReadOnlyList<PlanServer> list)
        {
            PlanServer? best = null;
            var topScore = int.MaxValue;
            var scored = new List<(PlanServer s, int score)>();
            foreach (var s in list)
            {
                if (Score(s) is not { } sc) continue;
                scored.Add((s, sc));
                // Strict less-than keeps the earliest of equal scores, so list order breaks exact
                // ties.
                if (best is null || sc < topScore) { best = s; topScore = sc; }
            }
            if (best is null || !_spreadOn || _spreadSeed is not { } seed) return best;

            // The best node is always among the tied. Example: top score 10 admits every node
            // scoring up to 18.
            var tied = scored.Where(x => x.score <= topScore + SpreadTolerance).Select(x => x.s).ToList();
            if (tied.Count >= 2 && SpreadPick(tied, seed, _now) is { } sp)
            {
                // Set only when spread moved away from the top scorer, so the trace says "spread"
                // only for a real change.
                if (!string.Equals(sp.Name, best.Name, StringComparison.Ordinal)) SpreadPickId = sp.Name;
                return sp;
            }
            return best;
        }

        public PlanServer? FirstUsable(IReadOnlyList<PlanServer> list)
        {
            PlanServer? usable = null; var topScore = int.MaxValue;
            foreach (var s in list)
            {
                if (KnownUnreachable(s)) continue;
                // Unscored nodes are ordered by fresh load alone, with unknown load taken as 50.
                var sc = s.Hint?.LoadFresh(_now) ?? 50;
                if (usable is null || sc < topScore) { usable = s; topScore = sc; }
            }
            return usable;
        }

        private bool HintDrain(PlanServer s) => s.Hint is { } h && h.IsFresh(_now) && h.IsDrain;
    }

    public static PlanServer? ChooseBest(IReadOnlyList<PlanServer> servers, IReadOnlyDictionary<string, NodeHealthRecord> health, bool hy2Primary, DateTimeOffset now, string? currentId = null, bool hy2First = false, bool coreRailsOnly = false)
        => ChooseBestTraced(servers, health, hy2Primary, now, currentId, null, true, hy2First, coreRailsOnly).Item1;

    /// <summary>Traced 'ChooseBest'; <paramref name="spreadSeed"/> null = spread off.</summary>
    public static (PlanServer? Item1, PickTrace Item2) ChooseBestTraced(IReadOnlyList<PlanServer> servers, IReadOnlyDictionary<string, NodeHealthRecord> health, bool hy2Primary, DateTimeOffset now, string? currentId = null, ulong? spreadSeed = null, bool loadEnabled = true, bool hy2First = false, bool coreRailsOnly = false)
    {
        ArgumentNullException.ThrowIfNull(servers);
        ArgumentNullException.ThrowIfNull(health);
        var ctx = new Ctx(health, now, currentId, loadEnabled, spreadSeed, servers.Any(s => s.Rail == "hy2"));

        var naive = servers.Where(s => Is(s, "naive")).ToList();
        var hy2 = servers.Where(s => Is(s, "hy2")).ToList();
        // With core rails only and hy2 primary, naive is dropped as a fallback, but reality is
        // still tried.
        var coreOnly = coreRailsOnly && hy2Primary;
        var firstRail = hy2Primary ? hy2 : naive;
        var secondRail = hy2Primary ? naive : hy2;
        var fallback = coreOnly ? new List<PlanServer>() : secondRail;
        var reality = servers.Where(s => Is(s, "reality")).ToList();

        // Each rail is tried scored first, then merely usable. After that comes any usable server,
        // then the first server even if known unreachable. The result is null only for an empty
        // list.
        var result = ctx.BestScored(firstRail)
            ?? ctx.FirstUsable(firstRail)
            ?? ctx.BestScored(fallback)
            ?? ctx.FirstUsable(fallback)
            ?? ctx.BestScored(reality)
            ?? ctx.FirstUsable(reality)
            ?? ctx.FirstUsable(servers)
            ?? (servers.Count > 0 ? servers[0] : null);

        // Stay on the current node unless the winner is in the same tier and beats it by SwitchMargin.
        if (currentId is not null && result is not null && !string.Equals(result.Name, currentId, StringComparison.Ordinal))
        {
            var current = servers.FirstOrDefault(s => string.Equals(s.Name, currentId, StringComparison.Ordinal));
            // Keep the current node unless the winner scores at least SwitchMargin lower in the
            // same tier. Example: current 30 is left for 18 but kept against 19. An unscored
            // current node, or a naive or cdn current node under core-rails-only, is never kept.
            if (current is not null
                && (!coreOnly || (!Is(current, "naive") && !Is(current, "cdn")))
                && ctx.Score(current) is { } currentScore
                && ctx.Score(result) is { } resultScore
                && TierOf(current, hy2Primary) == TierOf(result, hy2Primary)
                && resultScore + SwitchMargin > currentScore)
            {
                result = current;
            }
        }

        // ---- Load shift: a loaded hy2 pick moves to its less loaded reality sibling ----
        if (loadEnabled && hy2Primary && !hy2First && result is not null && Is(result, "hy2")
            && !string.Equals(result!.Name, currentId, StringComparison.Ordinal)
            && result.Hint?.LoadFresh(now) is { } rl && rl >= ShiftLoadThreshold)
        {
            // The sibling is the first reality server with the same BaseName. The shift never
            // applies to the current node or when hy2First is set.
            var sibling = servers.FirstOrDefault(s => string.Equals(s.BaseName, result!.BaseName, StringComparison.Ordinal) && Is(s, "reality"));
            // A sibling with no health record counts as 0% loss, and so does unknown loss (-1).
            // Example: pick load 70 needs sibling load 50 or less.
            if (sibling is not null
                && ctx.Score(sibling) is not null
                && (health.TryGetValue(sibling.Name, out var siblingHealth) ? siblingHealth.LossPct : 0) <= ShiftMaxLossPct
                && sibling.Hint?.LoadFresh(now) is { } sl && sl <= rl - ShiftLoadGap)
            {
                return (sibling, new PickTrace(PickShift, sl, HintAge(sibling.Hint, now), sibling.Name));
            }
        }

        if (result is null) return (null, new PickTrace(PickTop, null, null, null));
        // The spread label holds only if hysteresis did not swap the spread pick back out.
        string? pickReason = ctx.SpreadPickId is { } sp && string.Equals(sp, result.Name, StringComparison.Ordinal) ? PickSpread : PickTop;
        return (result, new PickTrace(pickReason, result.Hint?.LoadFresh(now), HintAge(result.Hint, now), result.Name));
    }

    // ---- Spread pick ----
    public static ulong Fnv1a64(ulong seed, string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // FNV-1a 64-bit offset basis and prime. The seed's 8 bytes go in low byte first, then the
        // UTF-8 name, so the same seed and name always hash alike.
        ulong h = 0xCBF29CE484222325;
        for (var i = 0; i < 8; i++)
        {
            h ^= (seed >> (8 * i)) & 0xff;
            h *= 0x100000001B3;
        }
        foreach (var b in Encoding.UTF8.GetBytes(id))
        {
            h ^= b;
            h *= 0x100000001B3;
        }
        return h;
    }

    /// <summary>Weighted pick among tied nodes: key = -ln(U) / w, w = 100 - load (unknown load counts as 50).</summary>
    public static PlanServer? SpreadPick(IReadOnlyList<PlanServer> tied, ulong seed, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(tied);
        PlanServer? best = null; var bestKey = double.MaxValue;
        foreach (var s in tied)
        {
            // Weight is 100 minus load, at least 1, so a node at load 100 or more keeps a small
            // chance.
            var w = Math.Max(1, 100 - (s.Hint?.LoadFresh(now) ?? 50));
            // The top 53 bits are scaled by 2^53, and the +0.5 keeps u strictly inside (0,1), so
            // the log is finite and never zero.
            var u = ((Fnv1a64(seed, s.Name) >> 11) + 0.5) / 9007199254740992.0; // (0,1)
            // The smallest -ln(U)/w wins with probability proportional to w. Example: loads 20 and
            // 60 give weights 80 and 40, so picks split 2:1.
            var key = -Math.Log(u) / w;
            if (best is null || key < bestKey) { best = s; bestKey = key; }
        }
        return best;
    }

    private static bool Is(PlanServer s, string rail) => string.Equals(s.Rail, rail, StringComparison.Ordinal);

    private static int TierOf(PlanServer s, bool hy2Primary)
    {
        // cdn is always tier 3, the primary rail 0, the other of hy2/naive 1, and any other rail
        // such as reality 2.
        if (Is(s, "cdn")) return 3;
        if (hy2Primary ? Is(s, "hy2") : Is(s, "naive")) return 0;
        return (hy2Primary ? Is(s, "naive") : Is(s, "hy2")) ? 1 : 2;
    }

    private static int? HintAge(PlanServerHint? hint, DateTimeOffset now) =>
        hint?.Asof is { } ts ? (int)(now.ToUnixTimeSeconds() - ts) : null;
}
