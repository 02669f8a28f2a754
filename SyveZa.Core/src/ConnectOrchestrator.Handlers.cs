namespace SyveZa.Core;

/// <summary>
/// The orchestrator's user, failure, local-network and watchdog handlers, and the snapshot
/// projection. Like every other handler they run on the work pump only.
/// </summary>
public sealed partial class ConnectOrchestrator
{
    private const string TapSite = "tap";
    private const string SwitchSite = "switch";

    /// <summary>
    /// The lane is held from entry until the connect is sent or the attempt ends. A tap that finds
    /// it held while nothing shows as connecting is answered with the busy notice.
    /// </summary>
    private bool LaneBusy => laneOwner is not null;

    /// <summary>
    /// The one projection of pump-owned state. It only reads fields, so it is also safe in the
    /// constructor before the first pass.
    /// </summary>
    private ConnectOrchestratorSnapshot Compose()
    {
        var (noticeKey, tone) = NoticeLine(preparing, notice, localSuspect, status, stalled);
        var errorKey = status is TunnelStatus.Error e ? ErrorKeyFor(e.MessageKey) : null;
        return new ConnectOrchestratorSnapshot(status, ConnectionPresentation.Resolve(status, localNetworkDown), LaneBusy,
            noticeKey, tone, connectedServer, errorKey, phase);
    }

    // ------------------------------------------------------------------
    // User actions: the power button and the node picker
    // ------------------------------------------------------------------

    /// <summary>
    /// The power button: a tap right after another is absorbed, a tap on a live or coming-up
    /// tunnel disconnects, a tap on a held lane shows the busy notice, and any other tap connects.
    /// </summary>
    private void OnTap()
    {
        var now = deps.Clock.UtcNow;
        // Every tap, absorbed or not, becomes the last tap the next one is measured against.
        double? sinceLast = lastTapWall is { } last ? (now - last).TotalSeconds : null;
        lastTapWall = now;
        var serving = status is TunnelStatus.Connected or TunnelStatus.Degraded;
        var connecting = status is TunnelStatus.Connecting;
        var action = ConnectTapPolicy.Decide(serving, connecting, LaneBusy, sinceLast);
        deps.Log($"tap action={action} phase={phase}");
        if (action == ConnectTapPolicy.Action.Absorb) return;
        // A tap that is not absorbed supersedes a selection still waiting for the lane.
        tapSeq++;
        switch (action)
        {
            case ConnectTapPolicy.Action.Cancel:
                OnDisconnect("user");
                break;
            case ConnectTapPolicy.Action.Busy:
                notice = BusyKey;
                break;
            case ConnectTapPolicy.Action.Connect:
                Entry(ChainIntent.UserTap(TapSite), null, parentUserInitiated: true, chainId: null, hop: 0, rootAutoRecover: false);
                break;
            default:
                throw new InvalidOperationException("ConnectTapPolicy.Action 不认得");
        }
    }

    /// <summary>
    /// The selection has already changed (an empty id means automatic). A tunnel that is up or
    /// coming up re-enters on the new selection; an idle tunnel only keeps the selection. A held
    /// lane makes the switch wait for it, unless the lane already carries the same selection.
    /// </summary>
    private void OnSwitchTo(string serverId)
    {
        var ticket = new SelectionChangePolicy.Ticket(serverId, string.Empty, false);
        var duplicate = SelectionChangePolicy.IsDuplicate(ticket, laneTicket);
        // Bumping the sequence drops any older selection still waiting for the lane.
        if (SelectionChangePolicy.SupersedesQueued(ChainIntentSource.UserTap, duplicate)) tapSeq++;
        var shown = serverId.Length == 0 ? "auto" : serverId;
        if (!SelectionChangePolicy.WantsOnline(SelectionChangePolicy.StatusOf(status), LaneBusy, switching))
        {
            deps.Log($"switch to={shown} selection_only status={status.GetType().Name}");
            return;
        }
        if (!LaneBusy)
        {
            EnterSwitch(serverId);
            return;
        }
        if (SelectionChangePolicy.AtBusyLane(ChainIntentSource.UserTap, duplicate) == SelectionChangePolicy.BusyLane.Drop)
        {
            deps.Log($"switch to={shown} dropped duplicate");
            return;
        }
        // The wait is guarded by the tap sequence and the generation only: a newer tap or switch,
        // or a disconnect, drops it at its next wake.
        var seq = tapSeq;
        var gen = generation;
        var started = deps.Clock.MonotonicMs;
        deps.Log($"switch to={shown} waiting lane phase={phase}");

        void Wake()
        {
            var busy = LaneBusy;
            var wake = SelectionChangePolicy.OnWake(!busy, seq == tapSeq, gen == generation,
                SelectionChangePolicy.WantsOnline(SelectionChangePolicy.StatusOf(status), busy, switching),
                (deps.Clock.MonotonicMs - started) / 1000.0);
            switch (wake)
            {
                case SelectionChangePolicy.Wake.Proceed:
                    EnterSwitch(serverId);
                    break;
                case SelectionChangePolicy.Wake.KeepWaiting:
                    After(TimeSpan.FromMilliseconds(SelectionChangePolicy.PollIntervalMs), Wake);
                    break;
                case SelectionChangePolicy.Wake.Drop drop:
                    deps.Log($"switch to={shown} dropped reason={SelectionChangePolicy.DropReasonName(drop.Reason)}");
                    break;
                default:
                    throw new InvalidOperationException("SelectionChangePolicy.Wake 不认得");
            }
        }
        After(TimeSpan.FromMilliseconds(SelectionChangePolicy.PollIntervalMs), Wake);
    }

    /// <summary>
    /// A switch enters unpinned, so the planner dials from the new selection. The teardown step
    /// ends a live host session first.
    /// </summary>
    private void EnterSwitch(string serverId) =>
        Entry(ChainIntent.UserTap(SwitchSite), null, parentUserInitiated: true, chainId: null, hop: 0, rootAutoRecover: false,
            ticketTarget: serverId);

    // ------------------------------------------------------------------
    // Host failures of a dialing attempt
    // ------------------------------------------------------------------

    /// <summary>
    /// The orchestrator asked for this end of the host session, so the lane frees here: the
    /// tunnel lands disconnected and no recovery verdict runs.
    /// </summary>
    private void LandAskedStop()
    {
        disconnectPending = false;
        SessionGone();
        SetStatus(new TunnelStatus.Disconnected());
        phase = SettledPhase();
    }

    /// <summary>
    /// The host gave up on the attempt it was dialing; its engine is down, so the host session
    /// ends here. host_start_failed lands like any failed start; every other failure goes to the
    /// recovery policy, which retries, escapes to an alternate or lets it land.
    /// </summary>
    private void OnHostFailed(HostFailed f)
    {
        // Only the host's current session counts, as for connected and stopped.
        var birth = births.ByAttemptId(f.AttemptId);
        if (birth is null || hostSession == HostSessionState.None || !string.Equals(sessionAttemptId, f.AttemptId, StringComparison.Ordinal))
        {
            deps.Log($"attempt {f.AttemptId} late failed dropped id={f.Id}");
            return;
        }
        // A failure while a stop is pending is the end that was asked for: it only frees the lane.
        if (disconnectPending)
        {
            LandAskedStop();
            deps.Log($"attempt {f.AttemptId} failed while stopping id={f.Id}");
            return;
        }
        // A served session ends through dropped, stopped or a host loss, never through failed.
        if (ServingSession(f.AttemptId) is not null)
        {
            deps.Log($"attempt {f.AttemptId} failed after connected dropped id={f.Id}");
            return;
        }
        SessionGone();
        // An attempt already superseded by a newer entry got its terminal line then. Its end only
        // frees the session the newer attempt may be tearing down, and its gate stamp.
        if (cur is not { Phase: Phase.Dialing } a || !string.Equals(a.AttemptId, f.AttemptId, StringComparison.Ordinal))
        {
            MutateGate(g => g.Cancel(birth.Stamp));
            deps.Log($"attempt {f.AttemptId} failed after superseded id={f.Id}");
            return;
        }
        var attribution = FailureAttributor.FromHostFailed(f);
        var duration = deps.Clock.MonotonicMs - a.EntryMono;
        var owned = ConnectOwnership.Owns(birth, currentAttemptId, gate.Attempt);
        // The host's failure is the attempt's down edge; the gate names the attempt it fails and
        // that stamp is resolved.
        ConnectAttemptGate.Outcome? outcome = null;
        MutateGate(g => outcome = g.Feed(ConnectAttemptGate.Edge.DownLevel, false));
        if (outcome is ConnectAttemptGate.Outcome.Failed failed) MutateGate(g => g.Cancel(failed.Attempt));
        deps.Log($"attempt {f.AttemptId} failed id={f.Id} code={attribution.ErrorCode} stage={f.Stage}"
            + (attribution.UnknownId ? " unknown_id" : string.Empty) + (attribution.WireMismatch ? " wire_mismatch" : string.Empty));
        if (string.Equals(f.Id, HostStartFailedId, StringComparison.Ordinal))
        {
            var decision = SyncFailExit.Decide(SyncFailExit.Kind.StartFailed, status, gate.Awaiting, birth.UserInitiated, owned);
            // The fail line reads the attempt's engine records, so it goes out before the attempt ends.
            EmitFail(birth, attribution, f, duration, ("surfaced", decision.Surfaced ? "1" : "0"));
            EndAttempt(a, HostStartFailedId);
            Apply(decision);
            return;
        }
        var failure = new AttemptFailure(f.Id, f.Code, f.Locus, f.Reason, f.Detail, f.Stage, f.ChosenServer, f.Transport,
            attribution.ErrorCode, attribution.MessageKey);
        var verdict = deps.Recovery.OnAttemptFailed(birth, failure);
        // Only a verdict that ends the chain lands the status here; a retry or escape keeps
        // Connecting, and a credential refresh lands through its own path.
        var lands = verdict is RecoveryVerdict.Land or RecoveryVerdict.None;
        EmitFail(birth, attribution, f, duration, ("surfaced", lands && birth.UserInitiated ? "1" : "0"));
        EndAttempt(a, "failed id=" + f.Id);
        if (lands)
        {
            SetStatus(birth.UserInitiated ? new TunnelStatus.Error(attribution.MessageKey ?? FailHintKey) : new TunnelStatus.Disconnected());
            phase = SettledPhase();
        }
        Execute(verdict, birth, null);
    }

    /// <summary>
    /// The host process died under a dialing attempt. The attempt fails like a start that never
    /// came up; a landed error shows the crash's own text rather than the generic hint.
    /// </summary>
    private void HostCrashedWhileDialing(Attempt a, HostInbound.Lost lost)
    {
        var birth = a.Birth!;
        var attribution = FailureAttributor.HostCrashed();
        var owned = ConnectOwnership.Owns(birth, currentAttemptId, gate.Attempt);
        MutateGate(g => g.Cancel(birth.Stamp));
        var decision = SyncFailExit.Decide(SyncFailExit.Kind.StartFailed, status, gate.Awaiting, birth.UserInitiated, owned);
        EmitTerminal(a.AttemptId, "vpn.connect.fail", "error", birth.Target, attribution.ErrorCode, lost.Kind.ToString(),
            deps.Clock.MonotonicMs - a.EntryMono, FailRecordNoEngine(a), ("attempt_id", a.AttemptId), ("surfaced", decision.Surfaced ? "1" : "0"));
        EndAttempt(a, "host_crashed");
        // As with a host that is not ready, the failure's own key replaces the generic error.
        if (decision.Landing is SyncFailExit.Landing.Error && attribution.MessageKey is { } key)
        {
            if (decision.ClearsNotice) notice = null;
            SetStatus(new TunnelStatus.Error(key));
            phase = SettledPhase();
            return;
        }
        Apply(decision);
    }

    // ------------------------------------------------------------------
    // Local network and watchdog
    // ------------------------------------------------------------------

    /// <summary>
    /// Offline starts the delay after which the local network shows as down; online clears the
    /// flag at once. Other event kinds leave it alone.
    /// </summary>
    private void OnLocalNetworkEvent(HostEvent ev, long instance)
    {
        switch (ev.Kind)
        {
            case HostEventKind.Offline:
                // A repeated offline keeps the delay already running and the flag already shown.
                var already = hostOffline;
                hostOffline = true;
                lastOfflineHadEpoch = ev.NetEpoch is not null;
                flagInstance = instance;
                if (already) return;
                var ticket = ++localOfflineTicket;
                localOfflineTimer?.Dispose();
                localOfflineTimer = After(TimeSpan.FromMilliseconds(LocalOfflineShowDelayMs), () => OnLocalOfflineDue(ticket));
                deps.Log($"local_offline reported instance={instance} epoch={(ev.NetEpoch is null ? 0 : 1)}");
                break;
            case HostEventKind.Online:
                ClearLocalNetwork("online");
                break;
        }
    }

    /// <summary>
    /// The watchdog's expiry: a stale ticket does nothing, an attempt the gate no longer awaits
    /// ends the watch, an expiry far past its time after an unreported sleep rearms, a held lane
    /// is waited for, and otherwise the attempt is reported stalled.
    /// </summary>
    private void WatchdogFired(long ticket)
    {
        if (ticket != watchTicket || watchBirth is not { } birth) return;
        watchTimer = null;
        if (!gate.Awaiting || generation != birth.GenAtEntry)
        {
            DisarmWatchdog();
            return;
        }
        // Wall time far beyond the threshold means the machine slept under the timer without a
        // suspend event. The watch rearms in full, at most WatchdogRearmLimit times.
        var wallSeconds = (deps.Clock.UtcNow - watchArmedWall).TotalSeconds;
        var wallclockSuspect = wallSeconds > WatchdogThresholdSeconds * WatchdogSleepFactor;
        if (wallclockSuspect && watchRearms < WatchdogRearmLimit)
        {
            watchRearms++;
            deps.Log($"attempt {birth.AttemptId} watchdog rearm slept rearms={watchRearms}");
            RearmWatchdog(WatchdogThresholdSeconds);
            return;
        }
        var laneBusy = LaneBusy;
        if (ConnectOwnership.WatchdogWaitsForLane(birth, gate.Attempt, laneBusy))
        {
            var next = ++watchTicket;
            watchTimer = After(TimeSpan.FromMilliseconds(WatchdogLanePollMs), () => LaneWaitTick(next));
            return;
        }
        if (!ConnectOwnership.WatchdogMayReport(birth, gate.Attempt, laneBusy))
        {
            DisarmWatchdog();
            return;
        }
        ReportStall(birth, wallclockSuspect);
    }
}
