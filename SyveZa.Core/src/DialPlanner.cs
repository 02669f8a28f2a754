/*
 * Turns a dial request into a plan or an abort code, using only the injected flags, stored health
 * and clock. Only "hy2" and "reality" servers are considered. After that filter, a pinned target
 * wins first. Next, the region of a manual selection is used when it still holds servers, and
 * otherwise the globally best server is used. Each path ends in Single or Raced, which fill in the
 * remaining plan fields. FallbackToSingle later turns a raced plan into a single dial of the same
 * target.
 */
namespace SyveZa.Core;

/// <summary>
/// Platform-neutral connect decision: takes observable inputs (node slate, selection intent,
/// health, flags, clock) and returns a rail/endpoint plus the race slate.
/// No sockets: this only chooses the race slate and the manual-selection branches.
/// </summary>
public sealed class DialPlanner : IDialPlanner
{
    /// <summary>
    /// Returned when no server is on an auto rail, including when the request's list is empty.
    /// </summary>
    public const string AbortNoServers = "no_servers";
    /// <summary>
    /// Returned when the pinned name matches no auto-rail server, even if a server on another rail
    /// has that name.
    /// </summary>
    public const string AbortPinnedTargetMissing = "pinned_target_missing";
    /// <summary>
    /// Copied unchanged into every plan, raced or single.
    /// </summary>
    public const int TeardownCapMs = 5000;
    private readonly IFlagSource flags;
    private readonly ISelectionStore store;
    private readonly IClock clock;
    /// <summary>
    /// Passed only to the global pick and only while the "spread" flag is not off; the region pick
    /// always uses a null seed.
    /// </summary>
    private readonly ulong? deviceSpreadSeed;
    /// <summary>
    /// Invoked on every pick; a null delegate gives a null current id.
    /// </summary>
    private readonly Func<string?>? connectedServerId;

    public DialPlanner(IFlagSource flags, ISelectionStore store, IClock clock,
        ulong? deviceSpreadSeed = null, Func<string?>? connectedServerId = null)
    {
        this.flags = flags ?? throw new ArgumentNullException(nameof(flags));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.deviceSpreadSeed = deviceSpreadSeed;
        this.connectedServerId = connectedServerId;
    }

    /// <summary>
    /// Written only by the global path, so pinned and region plans leave the previous trace in
    /// place.
    /// </summary>
    public PickTrace? LastPickTrace { get; private set; }

    /// <summary>The servers that may be dialed automatically: those on the "hy2" or "reality" rail.</summary>
    public static IReadOnlyList<PlanServer> AutoRailServers(IReadOnlyList<PlanServer> servers)
    {
        // The comparison is ordinal, so "HY2" is excluded; the result is a new array in input
        // order.
        ArgumentNullException.ThrowIfNull(servers);
        return servers.Where(s => string.Equals(s.Rail, "hy2", StringComparison.Ordinal) ||
                                  string.Equals(s.Rail, "reality", StringComparison.Ordinal)).ToArray();
    }

    /// <summary>Plans the request; a token already cancelled yields a cancelled task.</summary>
    public Task<DialPlanOutcome> PlanAsync(DialRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked only here; planning itself runs synchronously and never observes
        // the token.
        if (ct.IsCancellationRequested) return Task.FromCanceled<DialPlanOutcome>(ct);
        return Task.FromResult(Plan(request));
    }

    /// <summary>The single post-race fallback: if this plan raced, dial its target alone with the
    /// single-dial budget. A plan that did not race is returned unchanged.</summary>
    public DialPlan FallbackToSingle(DialPlan raced)
    {
        ArgumentNullException.ThrowIfNull(raced);
        // Whether the plan raced is read back from its DecidedBy tag. Target and Rail are kept, so
        // the fallback dials the first race candidate. For example, "race+region" becomes
        // "manual+region" and "race" becomes "manual".
        if (!new DecidedBy(raced.DecidedBy).Raced) return raced;
        return raced with
        {
            Candidates = Array.Empty<DialCandidate>(),
            Race = false,
            HandshakeBudgetMs = AutoRoutePolicy.HostBudgetDefaultMs,
            DecidedBy = raced.DecidedBy.EndsWith("+region", StringComparison.Ordinal) ? "manual+region" : "manual",
        };
    }

    private DialPlanOutcome Plan(DialRequest request)
    {
        // The time and health are read once, so every pick and candidate list in this call sees
        // the same snapshot.
        var now = clock.UtcNow;
        var health = store.Health;
        var autoServers = AutoRailServers(request.Servers);
        // Later branches index and pick from this list, so an empty list must abort here.
        if (autoServers.Count == 0) return new DialPlanOutcome.Aborted(AbortNoServers);

        // "hy2_first" applies only when the flag is on, whereas "race", "load" and "spread" apply
        // unless their flag reads off.
        bool hy2First = flags.IsOn("hy2_first");
        // The manual choice is reduced to a region. Its server is not dialed directly; the best
        // server among that region's BaseName peers is dialed.
        var regionManual = request.Selection is ServerSelection.Manual m ? RegionOf(m.ServerId, autoServers) : null;
        var pref = string.IsNullOrEmpty(regionManual)
            ? Array.Empty<PlanServer>()
            : autoServers.Where(s => string.Equals(s.BaseName, regionManual, StringComparison.Ordinal)).ToArray();
        // The suffix only reaches the pinned branch, marking that a manual region was also
        // present.
        string heldSuffix = pref.Length > 0 ? "+region" : string.Empty;
        string? pin = request.PinnedTargetId;

        if (pin is not null)
        {
            // The first server on an auto rail whose Name equals the pin exactly is used.
            var find = autoServers.FirstOrDefault(s => string.Equals(s.Name, pin, StringComparison.Ordinal));
            if (find == null) return new DialPlanOutcome.Aborted(AbortPinnedTargetMissing);
            return Single(find, DecidedBy.Pinned(true, false, heldSuffix), hy2First);
        }
        // Reached only when no pin was given and the manual region still has servers. An unknown
        // or empty region falls through to the global pick.
        if (pref.Length > 0)
            return PlanInRegion(pref, autoServers, regionManual!, health, now, hy2First);

        // Global best; the spread seed is dropped when the "spread" flag is off.
        ulong? seed = flags.IsOff("spread") ? null : deviceSpreadSeed;
        // The pick runs over every auto-rail server, and its trace is kept for LastPickTrace.
        var (best, trace) = ChooseBestPolicy.ChooseBestTraced(
            autoServers,
            health,
            hy2Primary: true,
            now: now,
            currentId: connectedServerId?.Invoke(),
            spreadSeed: seed,
            loadEnabled: !flags.IsOff("load"),
            hy2First: hy2First,
            coreRailsOnly: false);
        LastPickTrace = trace;
        var raceCands = AutoRoutePolicy.RaceList(
            AutoRoutePolicy.Candidates(best, autoServers, health, AutoRoutePolicy.Hy2State.Unknown,
                AutoRoutePolicy.WindowsAutoRails, now),
            AutoRoutePolicy.EffectiveRegionLock(null, best));
        // The plan races only when the flag allows it and ShouldRace accepts the slate; otherwise
        // it is a single dial of the global best.
        if (!flags.IsOff("race") && AutoRoutePolicy.ShouldRace(raceCands, AutoRoutePolicy.Hy2State.Unknown))
            return Raced(raceCands, "race", hy2First);
        return Single(best, "manual", hy2First);
    }

    /// <summary>
    /// A server name found in the list gives its BaseName. Otherwise the region is derived from the
    /// id string itself, so an id no longer in the list can still pick a region.
    /// </summary>
    private static string? RegionOf(string? id, IReadOnlyList<PlanServer> servers) =>
        servers.FirstOrDefault(s => string.Equals(s.Name, id, StringComparison.Ordinal))?.BaseName
            ?? ServerSelectionRules.RegionOfId(id);

    /// <summary>
    /// The best server is chosen from the region's servers only. The candidate list is built from
    /// all servers with the region lock applied.
    /// </summary>
    private DialPlanOutcome PlanInRegion(PlanServer[] inRegion, IReadOnlyList<PlanServer> servers, string region,
        IReadOnlyDictionary<string, NodeHealthRecord> health, DateTimeOffset now, bool hy2First)
    {
        var (inRegionBest, _) = ChooseBestPolicy.ChooseBestTraced(
            inRegion,
            health,
            hy2Primary: true,
            now: now,
            currentId: connectedServerId?.Invoke(),
            spreadSeed: null,
            loadEnabled: !flags.IsOff("load"),
            hy2First: hy2First,
            coreRailsOnly: false);
        // This lock is passed to RaceList and RaceHeld.
        string held = AutoRoutePolicy.EffectiveRegionLock(region, inRegionBest);
        var ordered = AutoRoutePolicy.Candidates(inRegionBest, servers, health, AutoRoutePolicy.Hy2State.Unknown,
            AutoRoutePolicy.WindowsAutoRails, now, regionLock: region);
        var raceCands = AutoRoutePolicy.RaceList(ordered, held);
        // When racing is allowed but ShouldRace refuses, a single plan is still returned, tagged
        // "unknown_race" in RegionHeld if RaceHeld holds.
        bool raceOn = !flags.IsOff("race");
        return raceOn && AutoRoutePolicy.ShouldRace(raceCands, AutoRoutePolicy.Hy2State.Unknown)
            ? Raced(raceCands, "race+region", hy2First)
            : Single(inRegionBest, "manual+region", hy2First,
                raceOn && AutoRoutePolicy.RaceHeld(ordered, held) ? "unknown_race" : null);
    }

    /// <summary>Races the whole slate with the raced handshake budget; the first candidate is the
    /// target. The single post-race fallback lives in FallbackToSingle, not here.</summary>
    private static DialPlanOutcome Raced(IReadOnlyList<PlanServer> raceCands, string decidedBy, bool hy2First) =>
        new DialPlanOutcome.Planned(new DialPlan(
            Target: raceCands[0].Name,
            Rail: AutoRoutePolicy.WireName(AutoRoutePolicy.RailOf(raceCands[0])),
            HandshakeBudgetMs: AutoRoutePolicy.HostBudgetMs(true),
            Race: true,
            ProbeLine: true,
            Hy2First: hy2First,
            ProofGate: true,
            ProofBudgetMs: null,
            DecidedBy: decidedBy,
            TeardownCapMs: TeardownCapMs,
            Candidates: raceCands.Select(ToCandidate).ToArray()));

    /// <summary>Single-server plan: no race, a 15 s handshake budget and the target's own rail.</summary>
    private static DialPlanOutcome Single(PlanServer target, string decidedBy, bool hy2First, string? regionHeld = null) =>
        new DialPlanOutcome.Planned(new DialPlan(
            Target: target.Name,
            Rail: AutoRoutePolicy.WireName(AutoRoutePolicy.RailOf(target)),
            HandshakeBudgetMs: AutoRoutePolicy.HostBudgetDefaultMs,
            Race: false,
            ProbeLine: true,
            Hy2First: hy2First,
            ProofGate: true,
            ProofBudgetMs: null,
            DecidedBy: decidedBy,
            TeardownCapMs: TeardownCapMs,
            Candidates: Array.Empty<DialCandidate>(),
            RegionHeld: regionHeld));

    /// <summary>
    /// The rail is converted to its wire name in the same way as the plan's own Rail, so candidates
    /// and target use one form.
    /// </summary>
    private static DialCandidate ToCandidate(PlanServer s) =>
        new(s.Name, AutoRoutePolicy.WireName(AutoRoutePolicy.RailOf(s)), s.Host, s.ProbePort);
}
