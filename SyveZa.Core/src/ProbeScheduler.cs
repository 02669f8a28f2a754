namespace SyveZa.Core;

/// <summary>
/// Throttle (§6.3): at most one in flight + one coalesced dirty; covers both
/// connected and disconnected samples. Only hy2 and reality servers with a
/// probe port are probed; direct/others are out of scope.
/// </summary>
public sealed class ProbeScheduler : IProbeScheduler
{
    public const int DisconnectedSamples = 5;

    public const int ConnectedSamples = 3;

    public const int TimeoutMs = 1200;

    /// <summary>
    /// The fixed probe target ceiling: a plan carrying more probeable
    /// nodes than this has the excess, in the order the plan declared it,
    /// simply not probed this cycle.
    /// </summary>
    public const int MaxTargets = 256;

    const string ReasonBusy = "busy";

    public static readonly TimeSpan ResultDeadline = TimeSpan.FromSeconds(30);

    readonly Func<HostQuery, string?> trySendQuery;
    readonly IScheduler scheduler;
    readonly IClock clock;
    readonly SelectionStore store;
    readonly Dictionary<long, ulong> lastEpochByInstance = new();

    IReadOnlyList<PlanServer> servers = Array.Empty<PlanServer>();
    bool serving; // whether the session is currently connected (connected samples)
    bool inFlightTakenWhileConnected;
    bool inFlightVoided;
    bool mustResend;
    IDisposable? deadline;
    long ticket;

    public ProbeScheduler(
        Func<HostQuery, string?> trySendQuery,
        IScheduler scheduler,
        IClock clock,
        SelectionStore store)
    {
        ArgumentNullException.ThrowIfNull(trySendQuery);
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(store);
        this.trySendQuery = trySendQuery;
        this.scheduler = scheduler;
        this.clock = clock;
        this.store = store;
    }

    /// <summary>The id of the one query allowed in flight right now; null when idle.</summary>
    public string? InFlightReqId { get; private set; }

    /// <summary>True when something arrived worth one more coalesced pass once the in-flight one finishes.</summary>
    public bool Dirty { get; private set; }

    /// <summary>The two rails that are ever probed.</summary>
    public static bool IsProbeRail(string rail)
        => string.Equals(rail, "hy2", StringComparison.Ordinal) || string.Equals(rail, "reality", StringComparison.Ordinal);

    /// <summary>Replaces the candidate set; a refresh may start a pass.</summary>
    public void UpdateServers(IReadOnlyList<PlanServer> servers)
    {
        ArgumentNullException.ThrowIfNull(servers);
        this.servers = servers;
        Request(Trigger.ServersRefreshed);
    }

    public void OnHostReady(long instance)
    {
        store.OnHostInstance(instance);
        Request(Trigger.HostReady);
    }

    /// <summary>Forgets the lost instance's epoch. Nothing to schedule here: HostReady will, again, on the next host.</summary>
    public void OnHostLost(long instance) => lastEpochByInstance.Remove(instance);

    public void OnProbeResult(HostProbeResult result, long instance)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Any answer not carrying the current in-flight id is dropped, including a late answer
        // after the deadline already freed the slot.
        if (InFlightReqId is null || !string.Equals(result.ReqId, InFlightReqId, StringComparison.Ordinal))
            return;

        // A voided pass was measured on the previous network, so its samples are discarded, but
        // the slot is still freed below.
        if (!inFlightVoided)
            store.OnProbeResult(result, inFlightTakenWhileConnected);

        // On a busy refusal, ordinary coalesced dirt is dropped so the busy host is not re-queried
        // at once. Only a pending disconnect or network change (mustResend) forces the follow-up
        // pass.
        if (!result.Bound && string.Equals(result.Reason, ReasonBusy, StringComparison.Ordinal))
            Dirty = mustResend;

        Finish();
    }

    /// <summary>A sent query the host could not serve: never deadlock a pass on it; the deadline frees the slot if the host never answers at all.</summary>
    public void OnProbeUnavailable(string reqId, long instance)
    {
        if (InFlightReqId is not null && string.Equals(reqId, InFlightReqId, StringComparison.Ordinal))
            Finish();
    }

    /// <summary>Forwarded unconditionally to the store; the scheduler has nothing to track per sample.</summary>
    public void OnEngineSample(HostEngineSample sample, long instance) => store.OnEngineSample(sample);

    public void OnHostEvent(HostEvent hostEvent, long instance)
    {
        ArgumentNullException.ThrowIfNull(hostEvent);
        var changed = false;
        if (hostEvent.NetEpoch is { } epoch)
        {
            // The first epoch seen for an instance is only a baseline. Only a later, different
            // epoch counts as a network change.
            changed = lastEpochByInstance.TryGetValue(instance, out var previous)
                && previous != epoch;
            lastEpochByInstance[instance] = epoch;
            store.OnHostInstance(instance);
            store.OnNetEpoch(epoch);
        }
        else if (hostEvent.Kind == HostEventKind.DefaultRouteChanged)
            // An old build's event without the new epoch field: the route kind
            // alone is the best signal available.
            changed = true;

        if (changed)
        {
            // Voids the in-flight pass's write authority (its result is never
            // applied) and queues a coalesced rescan.
            if (InFlightReqId is not null)
            {
                inFlightVoided = true;
                mustResend = true;
            }

            Request(Trigger.NetworkChanged);
        }
        else if (hostEvent.Kind == HostEventKind.Online)
            Request(Trigger.PathCameBack);
    }

    public void OnSessionChanged(bool serving)
    {
        var wasServing = this.serving;
        this.serving = serving;
        // Only the connected-to-disconnected edge triggers a pass; connecting does not.
        if (wasServing && !serving)
            Request(Trigger.Disconnected);
    }

    public void OnPickerOpened() => Request(Trigger.PickerOpened);

    void Request(Trigger trigger)
    {
        // Opening the picker probes only when some probe-rail server is unmeasured or stale, so
        // repeated openings cost nothing while data is recent.
        if (trigger == Trigger.PickerOpened && !store.HasStale(servers, clock.UtcNow))
            return;
        if (InFlightReqId is not null)
        {
            Dirty = true;
            // A disconnect during a pass must be resent even if the host answers busy.
            if (trigger == Trigger.Disconnected) mustResend = true;
            return;
        }
        Send();
    }

    void Send()
    {
        // Cleared before the early returns: if there are no targets or the send fails, the request
        // is dropped until the next trigger.
        Dirty = false;
        mustResend = false;
        var targets = new List<ProbeTarget>();
        foreach (var s in servers)
        {
            // Only the two probe rails; direct/others and servers without
            // an announced probe port are never probed.
            if (IsProbeRail(s.Rail) && s.ProbePort != 0 && targets.Count < MaxTargets)
                targets.Add(new ProbeTarget(s.Name, s.Host, s.ProbePort));
        }
        if (targets.Count == 0) return;

        var reqId = trySendQuery(new ProbeQuery(targets.AsReadOnly(), serving ? ConnectedSamples : DisconnectedSamples, TimeoutMs));
        // A null id means nothing was sent; the scheduler stays idle with no deadline.
        if (reqId is null) return;

        InFlightReqId = reqId;
        // Captured at send time, so the store judges the result by the session state the samples
        // were taken under, not the state when they arrive.
        inFlightTakenWhileConnected = serving;
        // The ticket ties this deadline to this pass. A deadline from an earlier pass sees a
        // different ticket and does nothing.
        var mine = ++ticket;
        deadline = scheduler.Schedule(ResultDeadline, () => OnDeadline(mine));
    }

    void OnDeadline(long mine)
    {
        if (mine != ticket || InFlightReqId is null) return;
        Finish();
    }

    void Finish()
    {
        InFlightReqId = null;
        inFlightVoided = false;
        // Bumping the ticket also disarms a deadline callback that already fired or was queued
        // before Dispose.
        ticket++;
        deadline?.Dispose();
        deadline = null;
        // Send clears Dirty, so any number of triggers during a pass yield exactly one follow-up
        // pass.
        if (Dirty) Send();
    }

    enum Trigger
    {
        HostReady,
        ServersRefreshed,
        NetworkChanged,
        PathCameBack,
        Disconnected,
        PickerOpened
    }
}
