/*
 * Runs the connect lifecycle of a tunnel host. User taps, switches, subscription changes and
 * recovery verdicts all enter one lane through Entry, which plans a dial, waits for the host,
 * tears down any earlier host session, builds engine configs and sends the connect; host messages
 * then settle the attempt as connected, stopped, failed or lost. Public calls, timers, task
 * continuations and the inbound host channel only Post actions, and RunPending runs them one at a
 * time, re-checking readiness and publishing a snapshot after each. Generation, chain, watchdog
 * and local-offline tickets, together with attempt ownership checks, make late callbacks return
 * without acting.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyveZa.Core;

/// <summary>
/// The single owner of the tunnel decision. The readiness poll ticks once a second.
///
/// Concurrency model: every state mutation runs on the queued work pump. Other threads
/// only read the snapshot and enqueue work. Network I/O and long waits create tasks
/// whose continuations return through Post.
/// </summary>
public sealed partial class ConnectOrchestrator
{
    /// <summary>
    /// Coarse stage of the lane, held both in the orchestrator's `phase` and per attempt in
    /// `Attempt.Phase`. After an attempt ends, SettledPhase derives it in this order: the current
    /// attempt's phase, then Disconnecting while a stop is pending, then Serving with a served
    /// session, else Idle. ChainWait marks a scheduled retry or credential refresh that has not
    /// entered yet.
    /// </summary>
    public enum Phase
    {
        Idle,
        Planning,
        HostWait,
        Teardown,
        Preparing,
        Dialing,
        Serving,
        Disconnecting,
        ChainWait,
    }

    /// <summary>
    /// BaselineQueryTimeoutMs travels inside the query to the host. BaselineWaitMs is the local cap
    /// after which SendBaseline feeds a null result, so recovery always gets an answer.
    /// DisconnectWaitMs is how long the host gets to stop a session before SessionEndOverdue
    /// recycles it.
    /// </summary>
    public const int BaselineQueryTimeoutMs = 1_500;
    public const int BaselineWaitMs = 3_000;
    public const int DisconnectWaitMs = 5_000;

    /// <summary>
    /// Notice keys the snapshot shows. PreparingKey outranks every other notice in NoticeLine.
    /// FailHintKey doubles as the error key for refused or failed user connects.
    /// </summary>
    private const string PreparingKey = "windows.host.preparing";
    private const string BusyKey = "connect.busy";
    private const string EscapingKey = "connect.escaping";
    private const string StalledKey = "connect.stalled";
    private const string DegradedLocalKey = "connect.degraded.local";
    private const string NoNodesKey = "windows.connect.no_nodes";
    private const string FailHintKey = "connect.fail.hint";
    /// <summary>
    /// EmitTerminal remembers the last 32 attempt ids that got a terminal line; once an id falls
    /// out of that window, a second terminal line for it would be emitted.
    /// </summary>
    private const int TerminalKept = 32;

    private readonly ConnectOrchestratorDeps deps;
    private readonly IProbeScheduler probes;
    /// <summary>
    /// Work pump: Post enqueues an action and releases the semaphore once per action, so RunAsync
    /// wakes for every enqueue even though one RunPending call may drain several actions.
    /// </summary>
    private readonly ConcurrentQueue<Action> work = new();
    private readonly SemaphoreSlim signal = new(0);
    /// <summary>
    /// Callers of WhenIdleAsync waiting for IsIdle. Publish completes and clears them, and a wait
    /// that expires removes its own entry through a posted action.
    /// </summary>
    private readonly List<TaskCompletionSource> idleWaiters = new();
    /// <summary>
    /// Set to 1 by the single RunAsync call. While it is 0, RunPending reads the host inbound
    /// channel itself, so RunPending can be driven directly without the pump.
    /// </summary>
    private int pumping;
    /// <summary>
    /// Written only on the pump in Publish and read from any thread through Snapshot; volatile so
    /// readers see the latest reference.
    /// </summary>
    private volatile ConnectOrchestratorSnapshot snapshot;

    private TunnelStatus status = new TunnelStatus.Disconnected();
    private Phase phase = Phase.Idle;
    /// <summary>
    /// Incremented by OnDisconnect when GenerationRules says the bump applies. Attempts record it
    /// at entry and deferred callbacks capture it; a mismatch makes Owns fail and makes timers
    /// return without acting.
    /// </summary>
    private long generation;
    /// <summary>
    /// Generation of the attempt holding the lane, or null when the lane is free. Entry drops any
    /// request while it is set; SendConnect, EndAttempt and a successful connect release it.
    /// </summary>
    private long? laneOwner;
    private SelectionChangePolicy.Ticket? laneTicket;
    private ConnectAttemptGate gate = new();
    private readonly AttemptRegistry births = new();
    /// <summary>
    /// The attempt on the lane. It stays set after SendConnect releases the lane, through Dialing,
    /// until the host reports connected or the attempt ends; a newer Entry can replace it
    /// meanwhile.
    /// </summary>
    private Attempt? cur;
    private enum HostSessionState { None, Pending, Serving }
    /// <summary>
    /// Host-side session state: Pending once a connect was sent, Serving once the host reports that
    /// attempt connected, and back to None in SessionGone. sessionAttemptId and sessionInstance
    /// name the attempt and host instance the session belongs to; stop, connect and sample messages
    /// for any other attempt are dropped.
    /// </summary>
    private HostSessionState hostSession = HostSessionState.None;
    private string? sessionAttemptId;
    private long sessionInstance;
    /// <summary>
    /// The served session, set in OnHostConnected and cleared on every stop, drop, switch or loss.
    /// sessionBirth keeps its birth record for recovery decisions.
    /// </summary>
    private SessionRef? session;
    private AttemptBirth? sessionBirth;
    /// <summary>
    /// The last HostDropped report for the served session. OnHostStopped uses its uptime and reason
    /// fields in the drop info it hands to recovery.
    /// </summary>
    private HostDropped? lastDropped;
    /// <summary>
    /// switching marks a teardown of the old session for a new attempt. disconnectPending marks a
    /// stop sent to the host and not yet confirmed. stalled is raised by ReportStall and cleared
    /// when a gate change clears the stall flags. preparing shows the host-preparing notice while
    /// an attempt waits for the host.
    /// </summary>
    private bool switching;
    private bool disconnectPending;
    private bool stalled;
    private bool preparing;
    private string? notice;
    /// <summary>
    /// Id of the most recently entered attempt. It is not cleared when that attempt ends, so the
    /// routing-change reconnect can tell whether a newer attempt has entered since it captured this
    /// value.
    /// </summary>
    private string currentAttemptId = "";
    private bool localSuspect;
    private string? connectedServer;
    /// <summary>
    /// Attempt id that already asked for an early host start, so EarlyStart asks at most once per
    /// attempt.
    /// </summary>
    private string? earlyStartFor;
    private DateTimeOffset? lastTapWall;
    private long tapSeq;
    /// <summary>
    /// Incremented on every entry, every disconnect and every scheduled retry or credential
    /// refresh. A delayed chain step captures the value and acts only if it is unchanged, so any
    /// newer entry or disconnect cancels it, even when its timer already fired and posted.
    /// </summary>
    private long chainTicket;
    private IDisposable? chainTimer;
    /// <summary>
    /// Pending baseline query: its request id, the host instance of the session it was sent on, and
    /// the timer that feeds a null result after BaselineWaitMs. Once baselineReqId is cleared, a
    /// late answer or timer expiry is dropped.
    /// </summary>
    private string? baselineReqId;
    private long baselineInstance;
    private IDisposable? baselineTimer;
    private DateTimeOffset? lastSubscriptionSwitchAt;

    /// <summary>
    /// Attempt ids that already emitted a terminal telemetry line, with their insertion order so
    /// the set can be trimmed to TerminalKept.
    /// </summary>
    private readonly HashSet<string> terminalSent = new(StringComparer.Ordinal);
    private readonly Queue<string> terminalOrder = new();
    /// <summary>
    /// Session attempt id a disconnect was last sent for; TeardownStep skips a second switch
    /// disconnect for the same session.
    /// </summary>
    private string? disconnectSentFor;
    /// <summary>
    /// Deadline for the host to stop the session. SessionEndOverdue runs when it expires, and
    /// SessionGone cancels it.
    /// </summary>
    private IDisposable? endTimer;
    private const string HostStartFailedId = "host_start_failed";
    /// <summary>
    /// Host instance a recycle was already requested for, so RecycleSession asks once per instance.
    /// Reset to -1 when that instance is reported lost.
    /// </summary>
    private long recycleInstance = -1;
    /// <summary>
    /// Host instance CheckReadiness last announced to the probes. It is reset when that instance is
    /// lost, so its next ready state is announced again.
    /// </summary>
    private long lastReadyInstance = -1;

    /// <summary>
    /// Host instance the local-network flag belongs to. Losing that instance clears the flag, and
    /// ClearLocalNetwork resets this field to -1.
    /// </summary>
    private long flagInstance = -1;

    /// <summary>
    /// Delay before a host-reported offline state is shown as the local network being down.
    /// </summary>
    internal const int LocalOfflineShowDelayMs = 2_000;
    /// <summary>
    /// hostOffline is the host's report; localNetworkDown is the shown state, raised by
    /// OnLocalOfflineDue after the delay. lastOfflineHadEpoch decides whether a session end may
    /// clear them. ClearLocalNetwork bumps the ticket, so a delayed show that already posted is
    /// ignored.
    /// </summary>
    private bool hostOffline;
    private bool localNetworkDown;
    private bool lastOfflineHadEpoch;
    private IDisposable? localOfflineTimer;
    private long localOfflineTicket;

    /// <summary>
    /// Routing-change reconnect: the site tag of its user-tap entry, the 6 000 ms cap on waiting
    /// for a newer attempt, and the 100 ms poll between checks.
    /// </summary>
    public const string RoutingChangeSite = "routing_change_reconnect";
    public const int RoutingChangeWaitMs = 6_000;
    public const int RoutingChangePollMs = 100;

    /// <summary>
    /// The routing selection of the serving session, and the one noted for the attempt being
    /// built; the latter is promoted when the host reports that attempt connected.
    /// </summary>
    private volatile RoutingSelection? activeRouting;          // serving session only
    /// <summary>
    /// Selection noted by Built for the attempt being sent. PromoteActiveRouting copies it into
    /// activeRouting only when the connected attempt id equals attemptRoutingId; otherwise
    /// activeRouting becomes null.
    /// </summary>
    private string? attemptRoutingId;
    private RoutingSelection? attemptRouting;

    private const string SessionAwayReason = "session_away";
    private const string EscapeSite = "first_connect_alternate";
    private const int AttemptTelemetryKept = 32;

    /// <summary>
    /// Counts chain-starting user taps; every attempt is filed under the count that is current at
    /// its entry.
    /// </summary>
    private int clickIndex;
    private HostInfo? telemetryHost;
    /// <summary>
    /// Per-session summary state, opened by BeginSessionSummary on connect and emitted once by
    /// EmitSessionSummary. Samples and degraded transitions are counted only for the attempt id in
    /// summaryAttemptId.
    /// </summary>
    private bool summaryPending;
    private string? summaryAttemptId;
    private DateTimeOffset summaryStartedAt;
    private string? summaryNode;
    private string? summaryProto;
    private int summarySamples;
    private int summaryDegradeds;

    /// <summary>
    /// Entry wall time and click index per attempt id, read by AppFor for telemetry. Attempts
    /// trimmed out of it fall back to their birth time and the current click.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset Entry, int ClickIdx)> attemptTelemetry = new(StringComparer.Ordinal);
    private readonly Queue<string> attemptTelemetryOrder = new();

    public ConnectOrchestrator(ConnectOrchestratorDeps deps)
    {
        this.deps = deps ?? throw new ArgumentNullException(nameof(deps));
        // The probe scheduler gets an ExecutorScheduler, so its timer callbacks return through
        // Post, and it gets the host's query sender; a null from the factory is refused. The first
        // snapshot is composed right after, so Snapshot has a value before RunAsync starts.
        probes = deps.Probes(new ExecutorScheduler(this), deps.Host.TrySendQuery) ?? throw new InvalidOperationException("体检调度的工厂回了 null");
        snapshot = Compose();
    }

    /// <summary>The latest projection. Read-only, assigned only inside Publish.</summary>
    public ConnectOrchestratorSnapshot Snapshot => snapshot;

    /// <summary>Queued on the orchestrator executor. Handlers must not mutate state directly.</summary>
    public event Action<ConnectOrchestratorSnapshot>? SnapshotChanged;

    /// <summary>
    /// Each public command only posts. The state it touches changes later on the pump, in order
    /// with host messages and timers.
    /// </summary>
    public void Tap() => Post(OnTap);

    public void SwitchTo(string serverId)
    {
        ArgumentNullException.ThrowIfNull(serverId);
        Post(() => OnSwitchTo(serverId));
    }

    public void Disconnect(string reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        Post(() => OnDisconnect(reason));
    }

    public void UpdateServers(IReadOnlyList<PlanServer> servers)
    {
        ArgumentNullException.ThrowIfNull(servers);
        Post(() => probes.UpdateServers(servers));
    }

    public void PickerOpened() => Post(probes.OnPickerOpened);

    public void SubscriptionServersChanged(IReadOnlyList<PlanServer> servers, bool currentIsSlowPool, bool newHasMainLine)
    {
        ArgumentNullException.ThrowIfNull(servers);
        // The server names are copied into an array on the caller's thread, so the queued action
        // never reads the caller's list.
        var ids = servers.Select(s => s.Name).ToArray();
        Post(() => OnSubscriptionServers(ids, currentIsSlowPool, newHasMainLine));
    }

    public void SubscriptionErased() => Post(() =>
    {
        // Disconnects when the erase policy says so. The policy is given whether a stop is already
        // pending, whether the status is a live, degraded or connecting tunnel, and LaneBusy.
        if (SubscriptionErasePolicy.NeedsDisconnect(disconnectPending,
                status is TunnelStatus.Connected or TunnelStatus.Degraded or TunnelStatus.Connecting, LaneBusy))
            OnDisconnect(SubscriptionErasePolicy.DisconnectReason);
    });

    private void OnSubscriptionServers(IReadOnlyList<string> ids, bool currentIsSlowPool, bool newHasMainLine)
    {
        // The lane counts as idle only for a Connected (not Degraded) tunnel with no attempt, no
        // lane owner and no pending stop. The policy weighs that, the new names, the last switch
        // time and the pool flags.
        var laneIdle = status is TunnelStatus.Connected && cur is null && laneOwner is null && !disconnectPending;
        var now = deps.Clock.UtcNow;
        var cid = connectedServer;
        // No reconnect happens without a connected server, when the policy declines, or when the
        // planner finds no auto-rail servers in the current list.
        if (cid is null || !SubscriptionReconnectPolicy.ShouldReconnect(cid, laneIdle, ids, lastSubscriptionSwitchAt, now, currentIsSlowPool, newHasMainLine)
            || DialPlanner.AutoRailServers(deps.Servers()).Count == 0)
            return;

        // Recorded before the reconnect starts, so the policy can space subscription-triggered
        // switches from this moment.
        lastSubscriptionSwitchAt = now;
        var serving = session;
        // Whole seconds the current session has served, floored at 0. A session connected 90.7 s
        // ago reports 90; with no session it reports 0.
        var sessionSec = serving is null ? 0L : (long)Math.Max(0, (now - serving.ConnectedAtUtc).TotalSeconds);
        Emit("vpn.smart.reswitch", "info", cid, null, null, null, ("from", summaryNode ?? cid), ("from_proto", session?.Transport ?? "?"),
            ("reason", SubscriptionReconnectPolicy.Reason(currentIsSlowPool, newHasMainLine)), ("trigger", "subscription"), ("session_s", sessionSec));
        // Re-dials the same server as an AutoRecover chain root, not a chain retry, so the hop is
        // 0 and the attempt is marked auto-recover.
        StartChained(new(cid, ChainIntent.AutoRecover("subscription")), null, asChainRetry: false);
    }

    /// <summary>
    /// Bounded wait until the orchestrator is idle; true when idle was reached within the cap.
    /// A wait that expires or is canceled removes its waiter.
    /// </summary>
    public async Task<bool> WhenIdleAsync(TimeSpan cap, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the pump
        // thread when Publish completes this source.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // IsIdle reads pump-owned state, so the check and the registration run as a posted action.
        Post(() =>
        {
            if (IsIdle) tcs.TrySetResult();
            else idleWaiters.Add(tcs);
        });
        var expired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The cap timer and the cancellation token race to complete the same source. Whichever
        // fires first ends the wait, and both registrations are disposed on return.
        using var timer = deps.Scheduler.Schedule(cap, () => expired.TrySetResult());
        using var _ = ct.Register(() => expired.TrySetCanceled(ct));
        var first = await Task.WhenAny(tcs.Task, expired.Task).ConfigureAwait(false);
        // On expiry or cancellation the waiter is removed by a posted action, because idleWaiters
        // is only touched on the pump.
        if (first != tcs.Task) Post(() => idleWaiters.Remove(tcs));
        // A canceled token throws even when idle was reached at the same moment.
        ct.ThrowIfCancellationRequested();
        return first == tcs.Task;
    }

    internal int IdleWaiterCount => idleWaiters.Count;

    public async Task RunAsync(CancellationToken ct)
    {
        // Only the first call may run the pump; later calls throw.
        if (Interlocked.Exchange(ref pumping, 1) != 0)
            throw new InvalidOperationException("RunAsync 只许调一次");
        // Inbound reader: every host item is posted rather than handled here, so host messages are
        // serialized with all other work. Cancellation ends it quietly, and once it has finished
        // the loop below stops as soon as the queue is empty.
        var pump = Task.Run(async () =>
        {
            try
            {
                await foreach (var item in deps.Host.Inbound.ReadAllAsync(ct).ConfigureAwait(false))
                    Post(() => HandleInbound(item));
            }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);
        ScheduleReadinessPoll();
        try
        {
            // Keeps running until the reader has finished and the queue is drained, so actions
            // posted after the last host item still execute.
            while (!pump.IsCompleted || !work.IsEmpty)
            {
                // Wakes on a posted action or on the reader finishing. Cancellation surfaces from
                // the check below and ends the loop through the outer catch.
                await Task.WhenAny(signal.WaitAsync(ct), pump).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // An action that throws is logged with the current phase and the loop goes on.
                // Actions still queued behind it keep their semaphore counts and run on the next
                // turn.
                try { RunPending(); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    deps.Log($"orchestrator error {ex.GetType().Name} phase={phase}");
                }
            }
        }
        catch (OperationCanceledException) { }

        // Every ReadinessPollInterval (1 s) posts an empty action, so RunPending runs even with no
        // other work and CheckReadiness can notice a host that became ready. The chain stops once
        // cancellation is requested or the reader has finished.
        void ScheduleReadinessPoll() => deps.Scheduler.Schedule(ReadinessPollInterval, () =>
        {
            if (ct.IsCancellationRequested || pump.IsCompleted) return;
            Post(() => { });                                   // 让出声再做审判
            ScheduleReadinessPoll();
        });
    }

    /// <summary>
    /// Execute queued test/tray work and host messages, each followed by a readiness re-judge and
    /// a publish. Returns the number of executed actions.
    /// </summary>
    internal int RunPending()
    {
        // Actions run one at a time, each followed by CheckReadiness and Publish, so every state
        // change is projected before the next action runs. With no pump running, inbound host
        // items are read and handled here directly.
        var executed = 0;
        while (true)
        {
            if (work.TryDequeue(out var action)) action();
            else if (Volatile.Read(ref pumping) == 0 && deps.Host.Inbound.TryRead(out var item)) HandleInbound(item);
            else break;
            executed++;
            CheckReadiness();
            Publish();
        }
        // A wake that finds nothing to run, such as a surplus semaphore count, still re-judges
        // readiness and publishes.
        if (executed == 0) { CheckReadiness(); Publish(); }
        return executed;
    }

    internal Phase CurrentPhase => phase;

    internal TunnelStatus CurrentStatus => status;

    /// <summary>
    /// The entry source of the attempt on the lane. User switches and automatic reselections can
    /// legitimately replace the attempt while it is still preparing the engine. Tests wait for
    /// that handoff and observe the final attempt instead of adopting a transient start.
    /// </summary>
    internal ChainIntentSource? CurrentIntentSource => cur?.Intent.Source;
    internal bool HasHostSession => hostSession != HostSessionState.None;

    /// <summary>
    /// Drives one connect without Entry, planning or config build. The attempt and plan are made
    /// straight from the given connect, with defaults for absent race, probe-line and hy2-first
    /// flags, then the attempt is born and sent. Returns whether the host accepted the send.
    /// </summary>
    internal bool TestSendConnect(HostConnect connect, ChainIntent? intent = null)
    {
        ArgumentNullException.ThrowIfNull(connect);
        intent ??= ChainIntent.UserTap("test");
        var ready = deps.Host.Readiness as HostReadiness.Ready;
        // The host instance is 0 when the host is not ready; a failed send then waits for
        // readiness in SendConnect.
        var a = new Attempt(intent, false, null, 0, connect.AttemptId, generation, deps.Clock.MonotonicMs, null,
            Array.Empty<PlanServer>(), new ServerSelection.Auto(), false)
        {
            HostInstance = ready?.Info.Instance ?? 0,
        };
        a.Plan = new DialPlan(connect.ServerName, connect.Transport, connect.HandshakeBudgetMs, connect.Race ?? false,
            connect.ProbeLine ?? true, connect.Hy2First ?? true, connect.ProofGate, connect.ProofBudgetMs, "manual",
            DisconnectWaitMs, Array.Empty<DialCandidate>(), null);
        cur = a;
        currentAttemptId = a.AttemptId;
        SetStatus(new TunnelStatus.Connecting());
        BeginAttempt(a);
        return SendConnect(a, connect);
    }

    internal bool TestSendConnectRaw(HostConnect connect)
    {
        ArgumentNullException.ThrowIfNull(connect);
        return deps.Host.TrySend(connect);
    }

    internal bool TestSendDisconnect(string reason, string? attemptId)
    {
        ArgumentNullException.ThrowIfNull(reason);
        return deps.Host.TrySend(new HostDisconnect(reason, attemptId));
    }

    internal void TestSendBaseline(IReadOnlyList<string> hosts)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        SendBaseline(hosts);
    }

    /// <summary>
    /// Pure projection of the notice/dot inputs. `preparing` beats everything, then an in-flight
    /// progress notice, then the local-network suspect banner, then the stall marker, then the
    /// status error.
    /// </summary>
    internal static (string? Key, ConnectOrchestratorSnapshot.NoticeTone Tone) NoticeLine(
        bool preparing, string? progress, bool suspect, TunnelStatus status, bool stalled)
    {
        // Example: preparing false, no progress, ShowsLocalNetworkSuspect false, stalled true and
        // status Error give the stall key with Warning tone. The error key shows only once stalled
        // is false.
        ArgumentNullException.ThrowIfNull(status);
        if (preparing) return (PreparingKey, ConnectOrchestratorSnapshot.NoticeTone.Muted);
        if (progress is not null) return (progress, ConnectOrchestratorSnapshot.NoticeTone.Muted);
        if (NoticeFlagPolicy.ShowsLocalNetworkSuspect(suspect, status))
            return (DegradedLocalKey, ConnectOrchestratorSnapshot.NoticeTone.Muted);
        if (stalled) return (StalledKey, ConnectOrchestratorSnapshot.NoticeTone.Warning);
        if (status is TunnelStatus.Error e) return (ErrorKeyFor(e.MessageKey), ConnectOrchestratorSnapshot.NoticeTone.Error);
        return (null, ConnectOrchestratorSnapshot.NoticeTone.None);
    }

    /// <summary>
    /// Every error key passes through PlatformCopy.Key; only the VPN-permission failure key is
    /// first swapped for the generic fail hint.
    /// </summary>
    internal static string? ErrorKeyFor(string? key) =>
        PlatformCopy.Key(string.Equals(key, SyncFailExit.Key(SyncFailExit.Message.NeedVpnPermission), StringComparison.Ordinal) ? FailHintKey : key);

    /// <summary>The one gate for automatic work. Any background process is not idle.</summary>
    private bool IsIdle =>
        cur is null && hostSession == HostSessionState.None && !disconnectPending && phase == Phase.Idle && laneOwner is null;

    private void Post(Action action)
    {
        // One semaphore release per action, so each enqueue wakes RunAsync even if it arrives
        // while RunPending is draining the queue.
        work.Enqueue(action);
        signal.Release();
    }

    private void Publish()
    {
        var next = Compose();
        // SnapshotChanged fires only when the newly composed snapshot differs from the held one,
        // and its handlers run on the pump.
        if (next != snapshot) { snapshot = next; SnapshotChanged?.Invoke(next); }
        // Idle waiters are completed here, after the snapshot is current, and only when IsIdle
        // holds: no attempt, no host session, no pending stop, Idle phase and a free lane.
        if (idleWaiters.Count > 0 && IsIdle)
        {
            foreach (var tcs in idleWaiters) tcs.TrySetResult();
            idleWaiters.Clear();
        }
    }

    /// <summary>
    /// Every status change goes through here, so Disconnected and Error drop the active routing
    /// selection.
    /// </summary>
    private void SetStatus(TunnelStatus next) => status = RoutingOnStatus(next);

    private void CheckReadiness()
    {
        // Probes hear about each ready host instance once. A new instance number, or the same
        // number after its loss reset lastReadyInstance to -1, triggers another call.
        if (deps.Host.Readiness is HostReadiness.Ready ready && ready.Info.Instance != lastReadyInstance)
        {
            lastReadyInstance = ready.Info.Instance;
            probes.OnHostReady(ready.Info.Instance);
        }
    }

    /// <summary>Task continuations must land in the orchestrator thread, never touch state here.</summary>
    private void Await<T>(Task<T> task, Action<T> onResult, Action<Exception> onError) =>
        task.ContinueWith(t => Post(() =>
        {
            // Runs on the pump. A faulted task reports its base exception; a canceled task, which
            // has no exception, reports OperationCanceledException. The continuation itself runs
            // synchronously on the completing thread but only posts.
            if (t.IsCompletedSuccessfully) onResult(t.Result);
            else onError(t.Exception?.GetBaseException() ?? new OperationCanceledException());
        }), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>
    /// Timer callbacks are posted, never run on the timer thread. Disposing the handle cancels a
    /// timer that has not fired, but an action already posted still runs, which is why callbacks
    /// re-check tickets and generation.
    /// </summary>
    private IDisposable After(TimeSpan delay, Action action) =>
        deps.Scheduler.Schedule(delay, () => Post(action));
    private void MutateGate(Action<ConnectAttemptGate> change)
    {
        // A with-copy of the gate is taken before the change so ClearsStallFlags can compare old
        // and new. When it says so, the stall marker drops and the watchdog is disarmed.
        var before = gate with { };
        change(gate);
        if (NoticeFlagPolicy.ClearsStallFlags(before, gate))
        {
            stalled = false;
            DisarmWatchdog();
        }
    }

    /// <summary>Re-read the probe verdict; any change is logged and forces a re-projection.</summary>
    private void ReadSuspect()
    {
        // Only a change of the recovery verdict is logged; the stored value feeds the notice
        // projection.
        var now = deps.Recovery.LocalNetworkSuspect;
        if (now != localSuspect)
        {
            localSuspect = now;
            deps.Log($"notice local_suspect={(now ? 1 : 0)}");
        }
    }

    /// <summary>
    /// Recovery context: the host's offline report, and whether a connect could start at all,
    /// meaning at least one server and credentials present.
    /// </summary>
    private RecoveryContext Context() => new(
        hostOffline,
        deps.Servers().Count > 0 && deps.HasCredentials());

    // ------------------------------------------------------------------
    // The attempt lane: entry, planning, host wait, config build and send
    // ------------------------------------------------------------------

    /// <summary>
    /// The single door every connect goes through: refuses a busy lane, an offline network, an
    /// empty node list or missing credentials, then takes the lane and plans the attempt.
    /// </summary>
    private void Entry(ChainIntent intent, string? pinned, bool parentUserInitiated, string? chainId, int hop, bool rootAutoRecover, string? ticketTarget = null)
    {
        // Entry refuses in this order. A held lane drops the request with only a log line. A shown
        // local-offline state refuses user taps. An empty server list and missing credentials each
        // set a notice, emit a blocked line and clear a leftover Connecting status.
        if (laneOwner is not null)
        {
            deps.Log("entry dropped lane_busy intent=" + ChainIntentSources.ToWire(intent.Source));
            return;
        }
        if (BlockedByLocalOffline(intent)) return;
        var servers = deps.Servers();
        if (servers.Count == 0)
        {
            notice = NoNodesKey;
            Blocked("no_servers");
            LandBlocked();
            return;
        }
        if (!deps.HasCredentials())
        {
            notice = FailHintKey;
            Blocked("no_config");
            LandBlocked();
            return;
        }
        // Any scheduled retry or credential refresh is cancelled: the timer is disposed and the
        // ticket bumped, so one that already fired and posted finds a different ticket.
        chainTimer?.Dispose();
        chainTimer = null;
        chainTicket++;
        // A dialing attempt has released the lane but is still cur. The new attempt replaces it,
        // so its superseded line is written before cur is overwritten.
        if (cur is { Phase: Phase.Dialing } dialing)
        {
            EmitTerminal(dialing.AttemptId, "vpn.connect.superseded", "info", dialing.Plan?.Target, null, null,
                deps.Clock.MonotonicMs - dialing.EntryMono, ("attempt_id", dialing.AttemptId), ("by", "click_other_node"));
            deps.Log($"attempt {dialing.AttemptId} end=superseded by=switch");
        }
        // The lane records the generation at entry; ReleaseLane resets it.
        laneOwner = generation;
        var selection = deps.Selection();
        // Ticket target: the explicit one, else the manual selection's server id, else empty for
        // an automatic selection. The flag records whether a server was pinned.
        laneTicket = new SelectionChangePolicy.Ticket(
            ticketTarget ?? (selection is ServerSelection.Manual manual ? manual.ServerId : string.Empty), string.Empty, pinned is not null);
        // The server list and selection are captured now; planning and retargeting use these
        // references even if the list changes meanwhile.
        var a = new Attempt(intent, parentUserInitiated, chainId, hop, NewAttemptId(), generation, deps.Clock.MonotonicMs,
            pinned, servers, selection, rootAutoRecover);
        currentAttemptId = a.AttemptId;
        cur = a;
        NoteEntryForTelemetry(a);
        // Only a chain-starting intent clears the notice, so a chain step keeps the notice set by
        // the step that scheduled it.
        if (intent.StartsChain) notice = null;
        phase = Phase.Planning;
        deps.Log($"attempt {a.AttemptId} intent={ChainIntentSources.ToWire(intent.Source)} site={intent.Site} hop={hop} selection={(selection is ServerSelection.Manual m ? m.ServerId : "auto")}");
        // A pinned server missing from the current list sends the attempt through Retarget before
        // planning.
        if (pinned is not null && !servers.Any(s => string.Equals(s.Name, pinned, StringComparison.Ordinal)))
        {
            Retarget(a);
            return;
        }
        Plan(a);
    }

    /// <summary>A refused entry clears a lingering "connecting" state when nothing else is on the lane.</summary>
    private void LandBlocked()
    {
        // Only a Connecting status with no attempt on the lane is reset, so a refused entry never
        // changes a live session's status.
        if (cur is null && status is TunnelStatus.Connecting)
        {
            SetStatus(new TunnelStatus.Disconnected());
            phase = SettledPhase();
        }
    }

    /// <summary>
    /// Both identity and generation must match. A disconnect that bumps the generation orphans an
    /// attempt's callbacks even while it is still cur.
    /// </summary>
    private bool Owns(Attempt a) => ReferenceEquals(cur, a) && generation == a.GenAtEntry;

    /// <summary>
    /// A begun attempt also needs the gate's current stamp to be its birth stamp, so config and
    /// resend callbacks stop once the gate was cancelled or restarted.
    /// </summary>
    private bool OwnsBegun(Attempt a) => Owns(a) && a.Birth is not null && gate.Attempt == a.Birth.Stamp;

    /// <summary>The pinned node vanished from the list: ask the planner for a replacement.</summary>
    private void Retarget(Attempt a)
    {
        // The planner is asked without the pin. Its planned target is looked up in the attempt's
        // own server list; a non-planned outcome or a planner error passes null. deps.Retarget
        // then picks the replacement from the old pin, the list and that suggestion.
        var request = new DialRequest(a.Intent, a.Selection, null, a.Servers);
        Await(deps.Planner.PlanAsync(request, CancellationToken.None), outcome =>
        {
            if (!Owns(a)) return;
            var selected = outcome is DialPlanOutcome.Planned p
                ? a.Servers.FirstOrDefault(s => string.Equals(s.Name, p.Plan.Target, StringComparison.Ordinal))
                : null;
            ApplyRetarget(a, selected);
        }, _ =>
        {
            if (Owns(a)) ApplyRetarget(a, null);
        });
    }

    private void ApplyRetarget(Attempt a, PlanServer? selected)
    {
        var from = a.Pinned;
        var next = deps.Retarget(from, a.Servers, selected);
        // The pin changes only when a different name comes back; the attempt is planned either
        // way.
        if (next is not null && !string.Equals(next.Name, from, StringComparison.Ordinal))
        {
            Emit("vpn.auto_reconnect", "info", next.Name, "retry_retargeted", "from=" + from, 0);
            deps.Log($"attempt {a.AttemptId} retarget from={from} to={next.Name}");
            a.Pinned = next.Name;
        }
        Plan(a);
    }

    /// <summary>
    /// Plans with the current pin; a planner error is treated as an Aborted outcome with reason
    /// planner_error.
    /// </summary>
    private void Plan(Attempt a) =>
        Await(deps.Planner.PlanAsync(new DialRequest(a.Intent, a.Selection, a.Pinned, a.Servers), CancellationToken.None),
            outcome => Planned(a, outcome),
            _ => Planned(a, new DialPlanOutcome.Aborted("planner_error")));

    private void Planned(Attempt a, DialPlanOutcome outcome)
    {
        // Outcomes are dropped when the generation rules check the SmartDecide wait point, or when
        // the attempt is no longer owned.
        if (!GenerationRules.ChecksGeneration(GenerationRules.WaitPoint.SmartDecide) || !Owns(a)) return;
        switch (outcome)
        {
            // no_servers lands like Entry's refusal: node notice, blocked line, and Connecting
            // cleared. Any other abort shows the fail hint as an error for user-initiated attempts
            // and a plain disconnect otherwise.
            case DialPlanOutcome.Aborted { Reason: "no_servers" }:
                EndAttempt(a, "no_servers");
                notice = NoNodesKey;
                Blocked("no_servers");
                LandBlocked();
                break;
            case DialPlanOutcome.Aborted aborted:
                EndAttempt(a, aborted.Reason);
                SetStatus(a.UserInitiated ? new TunnelStatus.Error(FailHintKey) : new TunnelStatus.Disconnected());
                phase = SettledPhase();
                break;
            case DialPlanOutcome.Planned planned:
                var plan = planned.Plan;
                // Attempts rooted in auto-recovery carry that mark in DecidedBy. StartChained
                // reads it back from the parent birth, so later hops stay marked.
                if (a.RootAutoRecover) plan = plan with { DecidedBy = DecidedBy.MarkingAutoRecover(plan.DecidedBy) };
                a.Plan = plan;
                HostWait(a);
                break;
            default:
                throw new InvalidOperationException("DialPlanOutcome 不认得");
        }
    }

    private void HostWait(Attempt a)
    {
        // With the host already ready, the wait is skipped and the instance recorded for the
        // session; otherwise the attempt moves to HostWait.
        if (deps.Host.Readiness is HostReadiness.Ready ready)
        {
            a.HostInstance = ready.Info.Instance;
            AfterHostReady(a);
            return;
        }
        a.Phase = Phase.HostWait;
        phase = Phase.HostWait;
        EarlyStart(a);
        WaitHost(a);
    }

    /// <summary>A user tap against a service host in its initial not-ready state asks for a start right away, once per attempt.</summary>
    private void EarlyStart(Attempt a)
    {
        // Asks only in the service-host form, only for a user tap, once per attempt id, and only
        // while readiness is NotReady with the enum's default reason.
        if (!deps.ServiceHostForm || a.Intent.Source != ChainIntentSource.UserTap
            || string.Equals(earlyStartFor, a.AttemptId, StringComparison.Ordinal)
            || deps.Host.Readiness is not HostReadiness.NotReady notReady || notReady.Reason != default)
            return;
        earlyStartFor = a.AttemptId;
        deps.Log("attempt " + a.AttemptId + " host early_start");
        deps.Host.RequestManualStart();
    }

    /// <summary>
    /// The deadline depends on the host form and on whether the adapter has been seen ready.
    /// </summary>
    private TimeSpan ReadyDeadline() => deps.ServiceHostForm
        ? HostTimeouts.ReadyDeadlineService(deps.AdapterReadySeen())
        : HostTimeouts.HelloDeadline(deps.AdapterReadySeen());

    private void WaitHost(Attempt a)
    {
        // preparing shows the host-preparing notice until HostWaited, Resend or EndAttempt clears
        // it. A failed wait falls back to the readiness at that moment.
        preparing = true;
        Await(deps.Host.WaitReadyAsync(ReadyDeadline(), CancellationToken.None),
            r => HostWaited(a, r),
            _ => HostWaited(a, deps.Host.Readiness));
    }

    private void HostWaited(Attempt a, HostReadiness r)
    {
        // For a replaced attempt, the notice is cleared only when no current attempt is itself
        // waiting for the host, so a newer waiter keeps its preparing notice.
        if (!Owns(a))
        {
            if (cur is null || cur.Phase != Phase.HostWait) preparing = false;
            return;
        }
        if (r is HostReadiness.Ready ready)
        {
            preparing = false;
            a.HostInstance = ready.Info.Instance;
            AfterHostReady(a);
            return;
        }
        var notReady = (HostReadiness.NotReady)r;
        // A user tap gets one manual host start when the reason lies in CrashLoop through
        // TakenOver or ServiceMissing through UiUntrusted, by enum order; the wait then restarts
        // with a fresh deadline. Any other reason, or a second failure, ends the attempt as
        // host-not-ready.
        if (a.Intent.Source == ChainIntentSource.UserTap && !a.ManualStartTried
            && notReady.Reason is >= HostNotReadyReason.CrashLoop and <= HostNotReadyReason.TakenOver
                or >= HostNotReadyReason.ServiceMissing and <= HostNotReadyReason.UiUntrusted)
        {
            a.ManualStartTried = true;
            deps.Log($"attempt {a.AttemptId} host manual_start reason={notReady.Reason}");
            deps.Host.RequestManualStart();
            WaitHost(a);
            return;
        }
        preparing = false;
        ManagerNotReady(a, notReady.Reason);
    }

    private void ManagerNotReady(Attempt a, HostNotReadyReason reason)
    {
        // The fail exit decides the landing from the current status, the gate's awaiting flag and
        // who initiated; the terminal line records whether that landing surfaces.
        var decision = SyncFailExit.Decide(SyncFailExit.Kind.ManagerNotReady, status, gate.Awaiting, a.UserInitiated);
        var attribution = FailureAttributor.HostNotReady;
        EmitTerminal(a.AttemptId, "vpn.connect.fail", "error", a.Plan?.Target ?? a.Pinned, attribution.ErrorCode, reason.ToString(),
            deps.Clock.MonotonicMs - a.EntryMono, FailRecordNoEngine(a), ("attempt_id", a.AttemptId), ("surfaced", decision.Surfaced ? "1" : "0"));
        EndAttempt(a, "host_not_ready");
        // For an error landing, the reason may have its own error and hint keys. With neither, the
        // generic decision applies; otherwise the hint becomes the notice and the error key, if
        // any, the status.
        var landsError = decision.Landing is SyncFailExit.Landing.Error;
        var errorKey = landsError ? HostNotReadyText.TapErrorKey(reason) : null;
        var hintKey = landsError ? HostNotReadyText.TapHintKey(reason) : null;
        if (errorKey is null && hintKey is null)
        {
            Apply(decision);
            return;
        }
        notice = hintKey;
        SetStatus(errorKey is null ? new TunnelStatus.Disconnected() : new TunnelStatus.Error(errorKey));
        phase = SettledPhase();
    }

    private void AfterHostReady(Attempt a)
    {
        SetStatus(new TunnelStatus.Connecting());
        // The host is ready and the status is Connecting; a pending stop flag is cleared before
        // TeardownStep looks at the host session.
        disconnectPending = false;
        TeardownStep(a);
    }

    /// <summary>The attempt is born: telemetry line, gate stamp, registry entry and watchdog.</summary>
    private void BeginAttempt(Attempt a)
    {
        // Order matters: the gate is begun first so its new stamp goes into the birth, the birth
        // is registered for late host messages, and the watchdog is armed last from that birth.
        var plan = a.Plan!;
        Emit("vpn.connect.attempt", "info", plan.Target, null, null, null, AttemptRecord(a),
            ("attempt_id", a.AttemptId), ("intent", ChainIntentSources.ToWire(a.Intent.Source)), ("decided_by", plan.DecidedBy),
            ("rail", plan.Rail), ("hop", a.Hop.ToString(CultureInfo.InvariantCulture)));
        MutateGate(g => g.Begin());
        var birth = new AttemptBirth(gate.Attempt, a.AttemptId, plan.Target, a.Intent, a.UserInitiated, deps.Clock.UtcNow,
            a.GenAtEntry, a.ChainId, a.Hop, a.HostInstance, plan.Rail, plan.DecidedBy);
        births.Add(birth);
        a.Birth = birth;
        a.Phase = Phase.Preparing;
        phase = Phase.Preparing;
        deps.Log($"attempt {a.AttemptId} target={plan.Target} rail={plan.Rail} budget={Ms(plan.HandshakeBudgetMs)} decided_by={plan.DecidedBy} race={(plan.Race ? 1 : 0)}{(plan.RegionHeld is { } held ? " region_held=" + held : string.Empty)}");
        ArmWatchdog(a);
    }

    /// <summary>Build the engine config for the target and every race candidate in parallel.</summary>
    private void BuildConfig(Attempt a)
    {
        // Every race candidate is built when there are at least two, otherwise only the target. A
        // failing candidate build becomes a failure result so the others still count. An exception
        // on the target faults the whole build and ends in ConfigFailed with builder_error.
        var plan = a.Plan!;
        var names = plan.Candidates.Count >= 2 ? plan.Candidates.Select(c => c.Name).ToArray() : new[] { plan.Target };
        // Exception type names per candidate index, filled by BuildOne and logged once all builds
        // finish.
        var threw = new string?[names.Length];
        var builds = names.Select((name, index) => BuildOne(name, index)).ToArray();
        Await(Task.WhenAll(builds), results =>
        {
            for (var i = 0; i < threw.Length; i++)
                if (threw[i] is { } type)
                    deps.Log($"attempt {a.AttemptId} candidate {i.ToString(CultureInfo.InvariantCulture)} build_threw type={type}");
            Built(a, names, results);
        }, _ => ConfigFailed(a, "builder_error"));

        async Task<EngineConfigResult> BuildOne(string name, int index)
        {
            var main = string.Equals(name, plan.Target, StringComparison.Ordinal);
            try
            {
                return await deps.ConfigBuilder.BuildAsync(new EngineConfigRequest(name, !main, null), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (!main)
            {
                // Example: candidates A (target), B and C. If B throws, threw[1] holds its type
                // name and B yields a MalformedServer failure, so the race may still go ahead with
                // A and C.
                threw[index] = ex.GetType().Name;
                return new EngineConfigResult.Failure(ConfigBuildError.MalformedServer, "exception");
            }
        }
    }

    private void Built(Attempt a, IReadOnlyList<string> names, IReadOnlyList<EngineConfigResult> results)
    {
        // Late results for a replaced, orphaned or gate-cancelled attempt are dropped.
        if (!OwnsBegun(a)) return;
        var plan = a.Plan!;
        var built = new Dictionary<string, EngineConfigResult.Success>(StringComparer.Ordinal);
        // Only successes with non-empty JSON count as built.
        for (var i = 0; i < names.Count; i++)
            if (results[i] is EngineConfigResult.Success ok && ok.Json.Length > 0) built[names[i]] = ok;
        // A race needs at least two built candidates; with fewer, the planner reduces the plan to
        // a single dial.
        if (plan.Candidates.Count >= 2 && plan.Candidates.Count(c => built.ContainsKey(c.Name)) < 2)
        {
            plan = deps.Planner.FallbackToSingle(plan);
            a.Plan = plan;
            deps.Log($"attempt {a.AttemptId} race fallback_single built={built.Count}");
        }
        // The target itself must be built, race or not.
        if (!built.TryGetValue(plan.Target, out var main))
        {
            ConfigFailed(a, "build_failed");
            return;
        }
        // The routing selection of the target's config is noted for this attempt and becomes
        // active if this attempt connects.
        NoteAttemptRouting(a.AttemptId, main.Selection);
        // A transport mismatch between plan and config is only logged; the connect carries the
        // config's outbound.
        if (!string.Equals(main.Outbound, plan.Rail, StringComparison.Ordinal))
            deps.Log($"attempt {a.AttemptId} warn transport_mismatch plan={plan.Rail} outbound={main.Outbound}");
        List<HostConnectCandidate>? candidates = null;
        if (plan.Candidates.Count >= 2)
        {
            var kept = new List<DialCandidate>();
            for (var i = 0; i < plan.Candidates.Count; i++)
            {
                var candidate = plan.Candidates[i];
                if (!built.TryGetValue(candidate.Name, out var config)) continue;
                // A candidate whose config declares a known rail other than its protocol is left
                // out; an absent or unknown outbound keeps it. Example: A (target, hy2), B (tuic,
                // but its config says hy2) and C (hy2) keep A and C, a two-way race. Had A been
                // dropped, kept would not start with the target and the plan would fall back to
                // single.
                var outbound = OutboundOf(config.Json);
                if (outbound is not null && !string.Equals(candidate.Protocol, outbound, StringComparison.Ordinal))
                    deps.Log($"attempt {a.AttemptId} warn candidate {i.ToString(CultureInfo.InvariantCulture)} protocol_mismatch protocol={candidate.Protocol} outbound={outbound}");
                else
                    kept.Add(candidate);
            }
            if (kept.Count >= 2 && string.Equals(kept[0].Name, plan.Target, StringComparison.Ordinal))
                candidates = kept.Select(c => new HostConnectCandidate(c.Name, c.Protocol, built[c.Name].Json, c.ProbeHost, c.ProbePort)).ToList();
            else
            {
                plan = deps.Planner.FallbackToSingle(plan);
                a.Plan = plan;
                deps.Log("attempt " + a.AttemptId + " warn race fallback_single protocol_mismatch kept=" + kept.Count.ToString(CultureInfo.InvariantCulture));
            }
        }
        // The connect carries the target's config, the race candidates when they survived, and the
        // probe anchors and baseline hosts from the extras.
        var connect = new HostConnect(a.AttemptId, plan.Target, main.Outbound, plan.HandshakeBudgetMs, plan.ProofGate, plan.ProofBudgetMs,
            plan.Race, plan.ProbeLine, plan.Hy2First, true, main.Json, candidates, deps.Extras.ProbeAnchors(), deps.Extras.BaselineHosts());
        // An encoded command over the pipe's length limit ends the attempt as a config failure
        // instead of being sent.
        if (PipeCodec.EncodeCommand(connect).TooLong)
        {
            ConfigFailed(a, "too_long");
            return;
        }
        a.Connect = connect;
        SendConnect(a, connect);
    }

    private void ConfigFailed(Attempt a, string why)
    {
        // Ownership is read against the gate before it is cancelled. The fail exit then lands from
        // status, the gate's awaiting flag, the initiator and that ownership.
        if (!OwnsBegun(a)) return;
        var birth = a.Birth!;
        var owned = ConnectOwnership.Owns(birth, currentAttemptId, gate.Attempt);
        MutateGate(g => g.Cancel(birth.Stamp));
        var decision = SyncFailExit.Decide(SyncFailExit.Kind.EngineConfig, status, gate.Awaiting, birth.UserInitiated, owned);
        deps.Log("attempt " + a.AttemptId + " end=engine_config why=" + why);
        EndAttempt(a, "engine_config");
        Apply(decision);
    }

    /// <summary>Hand the connect to the host; one failed send waits for readiness and tries once more.</summary>
    private bool SendConnect(Attempt a, HostConnect connect)
    {
        // The first failed send waits for host readiness and resends through Resend; a second
        // failure gives up. Returns true only when the host accepted the send in this call.
        a.SendTries++;
        if (!deps.Host.TrySend(connect))
        {
            deps.Log($"attempt {a.AttemptId} send_failed try={a.SendTries}");
            if (a.SendTries >= 2)
            {
                SendGaveUp(a);
                return false;
            }
            a.Phase = Phase.HostWait;
            phase = Phase.HostWait;
            preparing = true;
            Await(deps.Host.WaitReadyAsync(ReadyDeadline(), CancellationToken.None),
                r => Resend(a, connect, r),
                _ => Resend(a, connect, deps.Host.Readiness));
            return false;
        }
        // On acceptance the gate records the start, the host session becomes Pending for this
        // attempt and instance, and the lane is released while cur stays set, so a new entry can
        // supersede the dialing attempt.
        MutateGate(g => g.MarkStartIssued());
        hostSession = HostSessionState.Pending;
        sessionAttemptId = a.AttemptId;
        sessionInstance = a.HostInstance;
        a.Phase = Phase.Dialing;
        phase = Phase.Dialing;
        ReleaseLane();
        deps.Log("attempt " + a.AttemptId + " phase=sent ms=" + Ms(deps.Clock.MonotonicMs - a.EntryMono));
        return true;
    }

    private void Resend(Attempt a, HostConnect connect, HostReadiness r)
    {
        if (!OwnsBegun(a)) return;
        preparing = false;
        // A ready host gets the same connect again with the instance updated; a host still not
        // ready ends the attempt as send_failed.
        if (r is HostReadiness.Ready ready)
        {
            a.HostInstance = ready.Info.Instance;
            a.Phase = Phase.Preparing;
            phase = Phase.Preparing;
            SendConnect(a, connect);
            return;
        }
        SendGaveUp(a);
    }

    private void SendGaveUp(Attempt a)
    {
        // As in ConfigFailed, ownership is judged before the gate cancel; the terminal line
        // attributes the failure to a host that was not ready.
        var birth = a.Birth!;
        var owned = ConnectOwnership.Owns(birth, currentAttemptId, gate.Attempt);
        MutateGate(g => g.Cancel(birth.Stamp));
        var decision = SyncFailExit.Decide(SyncFailExit.Kind.StartFailed, status, gate.Awaiting, birth.UserInitiated, owned);
        EmitTerminal(a.AttemptId, "vpn.connect.fail", "error", birth.Target, FailureAttributor.HostNotReady.ErrorCode, "send_failed",
            deps.Clock.MonotonicMs - a.EntryMono, FailRecordNoEngine(a), ("attempt_id", a.AttemptId), ("surfaced", decision.Surfaced ? "1" : "0"));
        EndAttempt(a, "send_failed");
        Apply(decision);
    }

    /// <summary>The host reports the session up: the attempt ends as connected and the session is served.</summary>
    private void OnHostConnected(HostConnected c)
    {
        // A connected report is dropped unless its birth is known, a host session exists and that
        // session belongs to this attempt.
        var birth = births.ByAttemptId(c.AttemptId);
        if (birth is null || hostSession == HostSessionState.None || !string.Equals(sessionAttemptId, c.AttemptId, StringComparison.Ordinal))
        {
            deps.Log("attempt " + c.AttemptId + " late connected dropped");
            return;
        }
        // A second connected report for the session already being served is ignored.
        if (hostSession == HostSessionState.Serving && session is not null && string.Equals(session.AttemptId, c.AttemptId, StringComparison.Ordinal))
        {
            deps.Log("attempt " + c.AttemptId + " repeated connected dropped");
            return;
        }
        // A stop was already sent, so the session is not adopted; the stop's confirmation settles
        // it.
        if (disconnectPending) return;
        // The host has a live session for this attempt either way, so Serving is recorded before
        // the superseded check.
        hostSession = HostSessionState.Serving;
        // A newer attempt holds the lane, so this one ends as superseded and names the next
        // attempt id.
        if (cur is not null && !string.Equals(cur.AttemptId, c.AttemptId, StringComparison.Ordinal))
        {
            EmitTerminal(c.AttemptId, "vpn.connect.superseded", "info", birth.Target, null, null, null,
                ("attempt_id", c.AttemptId), ("by", "newer_entry"), ("next_attempt_id", cur.AttemptId));
            deps.Log("attempt " + c.AttemptId + " end=superseded");
            return;
        }
        var a = cur;
        var wasServing = status is TunnelStatus.Connected or TunnelStatus.Degraded;
        var now = deps.Clock.UtcNow;
        // An empty chosen server from the host falls back to the birth's target, and a missing
        // transport falls back to the birth's rail.
        var chosen = string.IsNullOrEmpty(c.ChosenServer) ? birth.Target : c.ChosenServer;
        connectedServer = chosen;
        SetStatus(new TunnelStatus.Connected(now));
        session = new SessionRef(c.AttemptId, chosen, c.Transport ?? birth.Rail, now, sessionInstance, a?.ServerFor(chosen) ?? string.Empty);
        BeginSessionSummary(c, chosen);
        PromoteActiveRouting(c.AttemptId);
        sessionBirth = birth;
        lastDropped = null;
        phase = Phase.Serving;
        deps.Recovery.OnConnected(birth, c);
        ReadSuspect();
        ConnectAttemptGate.Outcome? outcome = null;
        // The gate judges the connected edge. Without a Succeeded outcome the attempt ends
        // quietly, but the session stays served.
        MutateGate(g => outcome = g.Feed(ConnectAttemptGate.Edge.Connected, wasServing));
        if (outcome is not ConnectAttemptGate.Outcome.Succeeded)
        {
            deps.Log("attempt " + c.AttemptId + " connected without success edge");
            if (a is not null)
            {
                EndAttempt(a, "connected_no_edge");
                phase = Phase.Serving;
            }
            return;
        }
        notice = null;
        // Duration runs from the attempt's monotonic entry when it is still cur, else it is wall
        // time since the birth.
        var ms = a is null ? (long)(now - birth.StartedAtUtc).TotalMilliseconds : deps.Clock.MonotonicMs - a.EntryMono;
        EmitTerminal(c.AttemptId, "vpn.connect.success", "info", chosen, null, null, ms, SuccessRecord(a, birth, c),
            ("attempt_id", c.AttemptId), ("transport", session.Transport));
        Emit("engine.handshake", "info", chosen, "ok", null, null, HandshakeMeta(c));
        // The diag line lists each race record's shape as r0, r1 and so on after the success line;
        // there is no line without records.
        if (a is not null && a.Records.Count > 0)
        {
            var meta = new List<(string Key, object? Value)>
            {
                ("attempt_id", c.AttemptId), ("records", a.Records.Count.ToString(CultureInfo.InvariantCulture)),
            };
            for (var i = 0; i < a.Records.Count; i++)
                meta.Add(("r" + i.ToString(CultureInfo.InvariantCulture), RecordShape(a.Records[i])));
            Emit("vpn.connect.diag", "info", chosen, null, null, null, DiagRecord(a, birth, c), meta.ToArray());
        }
        // Reaching here means cur is this attempt or null, so the lane is cleared for the next
        // entry.
        if (a is not null) cur = null;
        ReleaseLane();
        deps.Log($"attempt {c.AttemptId} end=connected chosen={chosen} ms={Ms(ms)}");
        probes.OnSessionChanged(true);
        Task refresh;
        // The subscription refresh is fire-and-forget. A synchronous throw is logged and returns;
        // a faulted task is logged by the continuation; success and cancellation are ignored.
        try { refresh = deps.RefreshSubscription(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            deps.Log("refresh_subscription error " + ex.GetType().Name);
            return;
        }
        refresh.ContinueWith(t => deps.Log("refresh_subscription error " + t.Exception!.GetBaseException().GetType().Name),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>lane/server/result/ms of one race record; "-" for a missing field, "bad" when it is not a JSON object.</summary>
    internal static string RecordShape(string raw)
    {
        // Example: {"lane":"race:hy2","ms":120} gives race:hy2/-/-/120. String values lose their
        // quotes, other values keep their raw JSON text, and a non-object root or unparsable text
        // gives bad.
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return "bad";
            return string.Join('/', new[] { "lane", "server", "result", "ms" }.Select(k =>
                root.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : "-"));
        }
        catch (System.Text.Json.JsonException) { return "bad"; }
    }

    private void EndAttempt(Attempt a, string end)
    {
        // Ending applies only to the current attempt. The watchdog is disarmed only when it
        // watches this attempt's birth, so a watch on a different birth continues.
        if (!ReferenceEquals(cur, a)) return;
        if (a.Birth is not null && watchBirth is not null && watchBirth.Stamp == a.Birth.Stamp) DisarmWatchdog();
        cur = null;
        preparing = false;
        switching = false;
        ReleaseLane();
        phase = SettledPhase();
        deps.Log("attempt " + a.AttemptId + " end=" + end);
    }

    private void ReleaseLane()
    {
        laneOwner = null;
        laneTicket = null;
    }

    private Phase SettledPhase()
    {
        // An attempt still on the lane decides the phase, then a pending stop, then a served
        // session.
        if (cur is not null) return cur.Phase;
        if (disconnectPending) return Phase.Disconnecting;
        if (session is null || hostSession != HostSessionState.Serving) return Phase.Idle;
        return Phase.Serving;
    }

    /// <summary>
    /// Carries out a fail-exit decision: optionally clears the notice, keeps or replaces the
    /// status, then resettles the phase.
    /// </summary>
    private void Apply(SyncFailExit.Decision decision)
    {
        if (decision.ClearsNotice) notice = null;
        switch (decision.Landing)
        {
            case SyncFailExit.Landing.Keep:
                break;
            case SyncFailExit.Landing.Disconnected:
                SetStatus(new TunnelStatus.Disconnected());
                break;
            case SyncFailExit.Landing.Error error:
                SetStatus(new TunnelStatus.Error(SyncFailExit.Key(error.Message)));
                break;
            default:
                throw new InvalidOperationException("SyncFailExit.Landing 不认得");
        }
        phase = SettledPhase();
    }

    /// <summary>Carry a recovery verdict out. The one place landings touch state and navigation.</summary>
    private void Execute(RecoveryVerdict verdict, AttemptBirth? birth, string? failureKey)
    {
        // The probe verdict is re-read first, so the projection sees it together with this
        // verdict's changes.
        ReadSuspect();
        switch (verdict)
        {
            case RecoveryVerdict.Land land:
                // Land changes the status only when given a birth and a failure key, as after a
                // credential refresh; an error shows only for user-initiated births. The notice
                // always takes the landing's key, even when it is null.
                if (birth is not null && failureKey is not null)
                {
                    SetStatus(birth.UserInitiated ? new TunnelStatus.Error(failureKey) : new TunnelStatus.Disconnected());
                    phase = SettledPhase();
                }
                notice = land.NoticeKey;
                break;
            case RecoveryVerdict.Escape escape:
                notice = EscapingKey;
                StartChained(escape.Target, birth, asChainRetry: true);
                break;
            // RetryAfter shows Connecting in ChainWait and schedules the chain step. The step
            // enters only if no entry, disconnect or other schedule changed the ticket, the
            // generation is unchanged and the phase is still ChainWait.
            case RecoveryVerdict.RetryAfter retry:
                if (retry.NoticeKey.Length > 0) notice = retry.NoticeKey;
                SetStatus(new TunnelStatus.Connecting());
                phase = Phase.ChainWait;
                var ticket = ++chainTicket;
                var gen = generation;
                chainTimer?.Dispose();
                chainTimer = After(retry.Delay, () =>
                {
                    if (ticket != chainTicket || gen != generation || phase != Phase.ChainWait) return;
                    chainTimer = null;
                    phase = Phase.Idle;
                    StartChained(retry.Target, birth, asChainRetry: true);
                });
                break;
            case RecoveryVerdict.Reconnect reconnect when laneOwner is not null || cur is not null:
                // The lane is busy: its own conclusion already decides this health.
                break;
            case RecoveryVerdict.Reconnect reconnect:
                StartChained(reconnect.Target, birth, asChainRetry: false);
                break;
            case RecoveryVerdict.None:
                break;
            case RecoveryVerdict.NeedBaseline need:
                SendBaseline(need.Hosts);
                break;
            case RecoveryVerdict.NeedCredentialRefresh:
                RefreshCredentials(birth);
                break;
            // Wait asks recovery again with the same key after the delay, unless the generation
            // moved; the new verdict is carried out with no birth.
            case RecoveryVerdict.Wait wait:
                var waitGen = generation;
                After(wait.Delay, () =>
                {
                    if (waitGen != generation) return;      // user acted inside the window
                    var v = deps.Recovery.OnWaitElapsed(wait.WaitKey, Context());
                    Execute(v, null, null);                    // 不再等：裁决此刻仍是 Wait 会立刻再排同名等待
                });
                break;
            default:
                throw new InvalidOperationException("RecoveryVerdict 不认得: " + verdict.GetType().Name);
        }
    }

    /// <summary>A chain step starts at the same entry door as any press.</summary>
    private void StartChained(RetryTarget target, AttemptBirth? parent, bool asChainRetry)
    {
        // With asChainRetry, the intent becomes a chain retry on the same site unless it already
        // is one. Only a chain retry with a parent links into the parent's chain: the chain id is
        // the parent's chain id, or the parent's attempt id for a root, and the hop is the
        // parent's plus one. Example: root X at hop 0 fails; its retry has chain X, hop 1; a retry
        // of that keeps chain X at hop 2.
        var intent = asChainRetry && target.Intent.Source != ChainIntentSource.ChainRetry
            ? ChainIntent.ChainRetry(target.Intent.Site)
            : target.Intent;
        var chained = intent.Source == ChainIntentSource.ChainRetry && parent is not null;
        // User-initiated is inherited only along a chain. Auto-recover holds for an AutoRecover
        // intent, or for a chain whose parent was decided under auto-recover.
        Entry(intent, target.ServerId, parentUserInitiated: chained && parent!.UserInitiated,
            chainId: chained ? parent!.ChainId ?? parent.AttemptId : null,
            hop: chained ? parent!.Hop + 1 : 0,
            rootAutoRecover: intent.Source == ChainIntentSource.AutoRecover || (chained && new DecidedBy(parent!.DecidedBy).IsAutoRecover));
    }

    /// <summary>
    /// One snapshot of the host's reachability; the gate waits at most the read window, so a
    /// silent host degrades to "no judge", never a stuck verdict.
    /// </summary>
    private void SendBaseline(IReadOnlyList<string> hosts)
    {
        // Only a served session is judged; otherwise nothing is sent and recovery gets no result.
        if (session is null || hostSession != HostSessionState.Serving) return;
        baselineTimer?.Dispose();
        // A query the host could not take feeds a null result through Post, so that verdict still
        // comes after this call returns.
        var reqId = deps.Host.TrySendQuery(new BaselineQuery(hosts, BaselineQueryTimeoutMs));
        var target = session;                                  // 结果回来必须还在这条会话上
        if (reqId is null)
        {
            baselineReqId = null;
            Post(() => FeedBaseline(target, null));
            return;
        }
        baselineReqId = reqId;
        baselineInstance = target.HostInstance;
        // The cap feeds null only if this request is still the pending one; an answer or a newer
        // query clears or replaces baselineReqId.
        baselineTimer = After(TimeSpan.FromMilliseconds(BaselineWaitMs), () =>
        {
            if (string.Equals(baselineReqId, reqId, StringComparison.Ordinal))
                FeedBaseline(target, null);
        });
    }

    private void FeedBaseline(SessionRef target, HostBaselineResult? result)
    {
        // The pending request is cleared before the session check, so every later answer or timer
        // for it is dropped, even when this result is discarded.
        baselineReqId = null;
        baselineTimer?.Dispose();
        baselineTimer = null;
        // A result for a session that is no longer served is discarded.
        if (!ReferenceEquals(session, target) || hostSession != HostSessionState.Serving) return;
        Execute(deps.Recovery.OnBaselineResult(target, result, Context()), null, null);
    }

    private void RefreshCredentials(AttemptBirth? birth)
    {
        if (birth is null) return;
        var gen = generation;
        SetStatus(new TunnelStatus.Connecting());
        phase = Phase.ChainWait;
        var ticket = ++chainTicket;
        IDisposable? cap = null;
        var settled = false;
        // Settle runs once. The first of refresh result, refresh error or cap wins and disposes
        // the cap. The verdict applies only if generation, ticket and the ChainWait phase are
        // unchanged.
        void Settle(bool ok)
        {
            if (settled) return;
            settled = true;
            cap?.Dispose();
            if (gen != generation || ticket != chainTicket || phase != Phase.ChainWait) return;
            phase = Phase.Idle;
            var verdict = deps.Recovery.OnCredentialRefreshed(birth, ok);
            Execute(verdict, birth, FailHintKey);
        }

        Await(deps.CredentialRefresher.RefreshAsync(CancellationToken.None), Settle, _ => Settle(false));
        // Only non-hy2 rails get the 10 s cap; on hy2 the wait lasts as long as the refresh
        // itself.
        if (!string.Equals(birth.Rail, "hy2", StringComparison.Ordinal))
            cap = After(ListRefreshCap, () => Settle(false));
    }

    private void Emit(
        string type, string level, string? server, string? code, string? message, long? durationMs,
        params (string Key, object? Value)[] meta)
    {
        // A key repeated in meta keeps its last value.
        Dictionary<string, object?>? dict = null;
        if (meta.Length > 0)
        {
            dict = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var (k, v) in meta) dict[k] = v;
        }
        deps.Telemetry.Log(new TelemetryRecord(type, level, server, code, message, durationMs, dict));
    }

    private void EmitTerminal(
        string attemptId, string type, string level, string? server, string? code, string? message, long? durationMs,
        params (string Key, object? Value)[] meta)
    {
        // At most one terminal line per attempt id within the remembered window; a repeat only
        // logs.
        if (terminalSent.Contains(attemptId))
        {
            deps.Log($"attempt {attemptId} terminal repeat skipped type={type}");
            return;
        }
        terminalSent.Add(attemptId);
        terminalOrder.Enqueue(attemptId);
        while (terminalOrder.Count > TerminalKept) terminalSent.Remove(terminalOrder.Dequeue());
        Emit(type, level, server, code, message, durationMs, meta);
    }

    private void Blocked(string reason)
    {
        // has_subscription falls back to whether any servers are known when the environment gives
        // no answer.
        Emit("vpn.connect.blocked", "info", null, null, null, null,
            ("reason", reason), ("has_subscription", HasSubscriptionFor(ReadEnv(), deps.Servers().Count)));
        deps.Log($"blocked reason={reason}");
    }

    /// <summary>
    /// 8 random bytes rendered as 16 lowercase hex characters.
    /// </summary>
    private static string NewAttemptId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    private static string Ms(long ms) => ms.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Why the tunnel is going away decides whether any in-flight recovery loses the right to act.
    /// Only a lifecycle end (sign-out or account change) severs a chain; every other reason is steering.
    /// </summary>
    private void OnDisconnect(string reason)
    {
        // sign_out and account_change count as an account-change bump, every other reason as a
        // user disconnect; GenerationRules decides whether the bump advances the generation.
        var bump = reason is "sign_out" or "account_change"
            ? GenerationRules.Bump.AccountChange
            : GenerationRules.Bump.UserDisconnect;
        // Every disconnect cancels scheduled chain steps, drops a pending baseline and clears the
        // notice before it looks at the lane.
        tapSeq++;
        chainTimer?.Dispose();
        chainTimer = null;
        chainTicket++;
        ClearBaseline();
        notice = null;
        if (GenerationRules.BumpsWhileDisconnected(bump)) generation++;
        deps.Log($"disconnect reason={reason} by={GenerationRules.Reason(bump)} phase={phase}");

        // With an attempt on the lane, the connecting path handles everything.
        if (cur is { } attempt)
        {
            DisconnectWhileConnecting(attempt, reason);
            return;
        }
        // With no attempt but a retry or credential refresh waiting, the ticket is already bumped,
        // so landing Disconnected is enough.
        if (phase == Phase.ChainWait)
        {
            Emit("vpn.disconnect", "info", connectedServer, null, null, null, ("phase", "connecting"), ("by", reason));
            deps.Recovery.OnDisconnected();
            ReadSuspect();
            SetStatus(new TunnelStatus.Disconnected());
            phase = SettledPhase();
            return;
        }
        // Error just clears to Disconnected. A live or degraded session ends its summary and
        // probes; if a host session is still up, the stop is sent and the status waits in
        // Disconnecting for confirmation or loss. Other statuses are left as they are.
        switch (status)
        {
            case TunnelStatus.Error:
                SetStatus(new TunnelStatus.Disconnected());
                break;
            case TunnelStatus.Connected or TunnelStatus.Degraded:
                Emit("vpn.disconnect", "info", connectedServer, null, null, null, ("phase", "connected"), ("by", reason));
                connectedServer = null;
                MutateGate(g => g.Cancel(g.Attempt));
                switching = false;
                deps.Recovery.OnDisconnected();
                ReadSuspect();
                EmitSessionSummary("stop", null);
                session = null;
                sessionBirth = null;
                probes.OnSessionChanged(false);
                if (hostSession != HostSessionState.None)
                {
                    disconnectPending = true;
                    SetStatus(new TunnelStatus.Disconnecting());
                    SendSessionDisconnect(reason, null);
                }
                else
                    SetStatus(new TunnelStatus.Disconnected());
                break;
        }
        phase = SettledPhase();
    }

    private void DisconnectWhileConnecting(Attempt a, string reason)
    {
        // Switch teardown: the press aimed at the session being torn down, so the new attempt
        // ends here without a second disconnect being sent.
        if (a.Phase == Phase.Teardown)
        {
            EmitTerminal(a.AttemptId, "vpn.connect.fail", "error", a.Plan?.Target, FailureAttributor.SupersededByDisconnect.ErrorCode, reason,
                deps.Clock.MonotonicMs - a.EntryMono, FailRecordNoEngine(a), ("attempt_id", a.AttemptId));
            EndAttempt(a, "superseded_by_disconnect");
            SetStatus(new TunnelStatus.Disconnected());
            phase = SettledPhase();
            return;
        }
        // The ownership rule chooses between stopping the host's tunnel and a plain cancel, from
        // whether a host session exists and whether the gate is still before its start.
        var way = ConnectOwnership.OnDisconnectWhileConnecting(hostSession != HostSessionState.None, gate.IsPreStart);
        EmitTerminal(a.AttemptId, "vpn.disconnect", "info", a.Plan?.Target ?? a.Pinned, null, null, null,
            ("phase", "connecting"), ("by", reason), ("attempt_id", a.AttemptId));
        // Only a born attempt has a gate stamp to cancel.
        if (a.Birth is { } begun)
        {
            var stamp = begun.Stamp;
            MutateGate(g => g.Cancel(stamp));
        }
        EndAttempt(a, $"cancelled way={way}");
        deps.Recovery.OnDisconnected();
        ReadSuspect();
        // StopTunnel means the host has a session, so it is told to stop and the lane waits for that.
        if (way == ConnectOwnership.ConnectingDisconnect.StopTunnel)
        {
            EmitSessionSummary("stop", null);
            session = null;
            sessionBirth = null;
            connectedServer = null;
            disconnectPending = true;
            SetStatus(new TunnelStatus.Disconnecting());
            SendSessionDisconnect(reason, null);
        }
        else SetStatus(new TunnelStatus.Disconnected());
        phase = SettledPhase();
    }

    /// <summary>
    /// Tear down the previous host session before dialing the new target, with reason=switch.
    /// With no session on the host the attempt is born and its config built.
    /// </summary>
    private void TeardownStep(Attempt a)
    {
        // A host session, pending or served, must end before the new attempt is born; SessionGone
        // then resumes this attempt through HostWait.
        if (hostSession != HostSessionState.None)
        {
            a.Phase = Phase.Teardown;
            phase = Phase.Teardown;
            switching = true;
            if (session is not null)
            {
                EmitSessionSummary("hot_switch", ChainIntentSources.ToWire(a.Intent.Source));
                session = null;
                sessionBirth = null;
                connectedServer = null;
                deps.Recovery.OnDisconnected();
                ReadSuspect();
                probes.OnSessionChanged(false);
            }
            // The switch disconnect is sent at most once per host session; a later attempt
            // reaching teardown for the same session just waits.
            if (disconnectSentFor != sessionAttemptId) SendSessionDisconnect("switch", sessionAttemptId);
            deps.Log($"attempt {a.AttemptId} phase=teardown of={sessionAttemptId}");
            return;
        }
        // With no host session, the attempt is born and its configs built right away.
        switching = false;
        BeginAttempt(a);
        BuildConfig(a);
    }

    private void SendSessionDisconnect(string reason, string? withId)
    {
        // A failed send is only logged; the deadline is still armed, so an unreachable host is
        // recycled after DisconnectWaitMs.
        if (!deps.Host.TrySend(new HostDisconnect(reason, withId)))
            deps.Log($"disconnect send_failed reason={reason}");
        disconnectSentFor = sessionAttemptId;
        // The deadline for the host's stop; a host that misses it gets recycled.
        var forId = sessionAttemptId;
        endTimer?.Dispose();
        endTimer = After(TimeSpan.FromMilliseconds(DisconnectWaitMs), () => SessionEndOverdue(forId));
    }

    private void SessionEndOverdue(string? forId)
    {
        endTimer = null;
        // Does nothing when the session already ended or a different session is now on the host.
        if (hostSession == HostSessionState.None || !string.Equals(sessionAttemptId, forId, StringComparison.Ordinal))
            return;
        // A switch stuck in teardown ends as failed and Disconnected before the host is recycled;
        // any other overdue stop only recycles.
        if (cur is { Phase: Phase.Teardown } teardown)
        {
            EmitTerminal(teardown.AttemptId, "vpn.connect.fail", "error", teardown.Plan?.Target, FailureAttributor.SwitchTeardownTimeout.ErrorCode, "teardown",
                deps.Clock.MonotonicMs - teardown.EntryMono, FailRecordNoEngine(teardown), ("attempt_id", teardown.AttemptId));
            EndAttempt(teardown, "switch_teardown_timeout");
            SetStatus(new TunnelStatus.Disconnected());
            notice = null;                                     // the refusal already named it
            phase = SettledPhase();
            RecycleSession("switch_teardown_timeout");
            return;
        }
        RecycleSession("disconnect_timeout");
    }

    /// <summary>The host process is replaced only when its engine cannot be made to end in time.</summary>
    private void RecycleSession(string reason)
    {
        // At most one recycle request per host instance.
        if (recycleInstance == sessionInstance) return;
        recycleInstance = sessionInstance;
        deps.Log($"host recycle reason={reason}");
        deps.Host.Recycle(reason);
    }

    /// <summary>The host's engine end became observable; the lane can be reused.</summary>
    private void SessionGone()
    {
        // Clears all session bookkeeping. A teardown attempt still owned continues through
        // HostWait, which re-checks readiness because the host may have changed.
        hostSession = HostSessionState.None;
        sessionAttemptId = null;
        disconnectSentFor = null;
        endTimer?.Dispose();
        endTimer = null;
        ClearBaseline();
        if (cur is { Phase: Phase.Teardown } teardown && Owns(teardown))
            HostWait(teardown);
        OnSessionEndedForLocalNetwork();
    }

    private void ClearBaseline()
    {
        baselineReqId = null;
        baselineTimer?.Dispose();
        baselineTimer = null;
    }

    private void HandleInbound(HostInbound item)
    {
        switch (item)
        {
            case HostInbound.Message m:
                HandleMessage(m.Body, m.Instance);
                break;
            case HostInbound.Lost lost:
                OnHostLost(lost);
                break;
            // Probe query failures go to the probes. A baseline failure counts only if it matches
            // the pending request on the served session's host instance; anything else is logged
            // and dropped.
            case HostInbound.QueryUnavailable unavailable when unavailable.Kind is HostQueryKind.Probe:
                probes.OnProbeUnavailable(unavailable.ReqId, unavailable.Instance);
                break;
            case HostInbound.QueryUnavailable unavailable when session is { } serving
                && hostSession == HostSessionState.Serving
                && unavailable.Instance == serving.HostInstance
                && string.Equals(baselineReqId, unavailable.ReqId, StringComparison.Ordinal):
                FeedBaseline(serving, null);
                break;
            case HostInbound.QueryUnavailable unavailable:
                deps.Log($"baseline unavailable dropped req={unavailable.ReqId}");
                break;
            default:
                throw new InvalidOperationException("HostInbound 不认得: " + item.GetType().Name);
        }
    }

    private void HandleMessage(HostMessage body, long instance)
    {
        switch (body)
        {
            // Phase timings and race records are kept only for the current attempt.
            case HostPhase hp when cur is { } a && string.Equals(a.AttemptId, hp.AttemptId, StringComparison.Ordinal):
                a.LastPhase = hp.Phase;
                a.PhaseMs[hp.Phase] = hp.Ms;
                deps.Log($"attempt {hp.AttemptId} phase={hp.Phase} ms={Ms(hp.Ms)}");
                break;
            case HostRecord hr when cur is { } a && string.Equals(a.AttemptId, hr.AttemptId, StringComparison.Ordinal):
                a.Records.Add(hr.EngineRaw);
                deps.Log($"attempt {hr.AttemptId} record={RecordShape(hr.EngineRaw)}");
                break;
            case HostConnected c:
                OnHostConnected(c);
                break;
            case HostFailed f:
                OnHostFailed(f);
                break;
            case HostStopped st:
                OnHostStopped(st);
                break;
            // Drop reports are kept only for the served session.
            case HostDropped d when session is { } s && string.Equals(s.AttemptId, d.AttemptId, StringComparison.Ordinal):
                lastDropped = d;
                break;
            case HostHealth health:
                OnHostHealth(health);
                break;
            // Stable-session reports reach recovery only for the session still being served.
            case HostStableSession ss when ServingSession(ss.AttemptId) is { } s:
                deps.Recovery.OnStableSession(s, ss);
                ReadSuspect();
                break;
            // Engine samples for the host's current session attempt feed the probes and the
            // session summary, even before that session is served.
            case HostEngineSample es
                when hostSession != HostSessionState.None
                && string.Equals(sessionAttemptId, es.AttemptId, StringComparison.Ordinal):
                probes.OnEngineSample(es, instance);
                NoteSampleForSummary(es);
                break;
            case HostRouting rt:
                OnHostRouting(rt);
                break;
            case HostProbeResult pr:
                probes.OnProbeResult(pr, instance);
                break;
            case HostBaselineResult br:
                OnBaselineMessage(br, instance);
                break;
            case HostEvent ev:
                // Suspend pauses the watchdog and resume rearms it in full before the
                // local-network, recovery and probe handlers see the event.
                if (ev.Kind == HostEventKind.Suspend) WatchdogSuspend();
                else if (ev.Kind == HostEventKind.Resume) WatchdogResume();
                OnLocalNetworkEvent(ev, instance);
                deps.Recovery.OnHostEvent(ev);
                ReadSuspect();
                probes.OnHostEvent(ev, instance);
                break;
            // Only the level and message length are logged, never the host's text.
            case HostLog log when log.Level is "warn" or "error":
                deps.Log(string.Create(CultureInfo.InvariantCulture, $"host log level={log.Level} len={log.Msg.Length}"));
                break;
            // Guarded message types whose guard failed end here and are dropped without the
            // unknown-type log line.
            case HostPhase or HostRecord or HostDropped or HostStableSession or HostEngineSample or HostLog:
                break;
            default:
                deps.Log("host message ignored type=" + body.GetType().Name);
                break;
        }
    }

    /// <summary>The live session the message belongs to, if it is still the one being served.</summary>
    private SessionRef? ServingSession(string attemptId) =>
        hostSession == HostSessionState.Serving && session is { } s && string.Equals(s.AttemptId, attemptId, StringComparison.Ordinal)
            ? s
            : null;

    private void OnHostHealth(HostHealth h)
    {
        // Health reports for anything but the served session are ignored.
        if (ServingSession(h.AttemptId) is not { } s) return;
        // Counted before the status changes, so the summary sees only transitions from Connected
        // to degraded.
        NoteHealthForSummary(h);
        // Degraded back-dates its start by DegradedForS: 12 s reported at 10:00:30 gives
        // degraded-since 10:00:18, while the connection keeps its Since. Recovered returns to
        // Connected with that Since. Other states or statuses leave the status alone.
        if (string.Equals(h.State, "degraded", StringComparison.Ordinal) && status is TunnelStatus.Connected c)
            SetStatus(new TunnelStatus.Degraded(c.Since, deps.Clock.UtcNow.AddSeconds(-h.DegradedForS)));
        else if (string.Equals(h.State, "recovered", StringComparison.Ordinal) && status is TunnelStatus.Degraded d)
            SetStatus(new TunnelStatus.Connected(d.Since));
        // Recovery judges every served health report, even when the status did not change.
        var verdict = deps.Recovery.OnHealth(s, h);
        Execute(verdict, sessionBirth, null);
    }

    private void OnBaselineMessage(HostBaselineResult br, long instance)
    {
        if (session is not { } serving || hostSession != HostSessionState.Serving) { deps.Log($"baseline result dropped req={br.ReqId}"); return; }
        if (instance != serving.HostInstance) return;          // reverse instance binding
        // A result for a different request is dropped.
        if (!string.Equals(baselineReqId, br.ReqId, StringComparison.Ordinal))
        {
            deps.Log($"baseline result dropped req={br.ReqId}");
            return;
        }
        FeedBaseline(serving, br);
    }

    private void EmitFail(
        AttemptBirth birth, FailureAttribution attribution, HostFailed f, long duration,
        params (string Key, object Value)[] extra)
    {
        // Optional fields are added only when the host sent them, extras come last, and the fail
        // record is merged under the meta.
        var meta = new List<(string, object?)> { ("attempt_id", birth.AttemptId) };
        if (!string.IsNullOrEmpty(f.ChosenServer)) meta.Add(("chosen_server", f.ChosenServer));
        if (!string.IsNullOrEmpty(f.Transport)) meta.Add(("transport", f.Transport));
        if (attribution.WinErr is { } win) meta.Add(("win_err", win.ToString(CultureInfo.InvariantCulture)));
        meta.AddRange(extra);
        EmitTerminal(birth.AttemptId, "vpn.connect.fail", "error", birth.Target, attribution.ErrorCode, attribution.Reason,
            duration, FailRecord(birth, f, attribution), meta.ToArray());
    }

    private void OnHostStopped(HostStopped st)
    {
        // A stop for anything but the host's current session attempt is logged and dropped.
        if (hostSession == HostSessionState.None || !string.Equals(sessionAttemptId, st.AttemptId, StringComparison.Ordinal))
        {
            deps.Log($"attempt {st.AttemptId} stopped dropped cause={st.Cause}");
            return;
        }
        // A stop that was asked for lands through LandAskedStop.
        if (disconnectPending)
        {
            LandAskedStop();
            deps.Log($"attempt {st.AttemptId} stopped cause={st.Cause}");
            return;
        }
        if (session is { } serving && string.Equals(serving.AttemptId, st.AttemptId, StringComparison.Ordinal))
        {
            // A served session stopped because the UI went away is not settled here; it waits for
            // the host-lost report.
            if (string.Equals(st.Cause, "ui_gone", StringComparison.Ordinal))
            {
                deps.Log($"attempt {st.AttemptId} stopped ui_gone, wait lost");
                return;
            }
            // Service stopping or an inactive user session ends the session without reconnecting;
            // other causes are drops handed to recovery.
            if (IsServiceStop(st.Cause))
            {
                EndServingNoReconnect(st.AttemptId, HostNotReadyText.StopHintKey(st.Cause), $"stopped cause={st.Cause}");
                return;
            }
            // Birth and last drop report are captured before the session fields are cleared,
            // because recovery needs them.
            var birth = sessionBirth;
            var last = lastDropped;
            EmitSessionSummary("drop", null);
            session = null;
            sessionBirth = null;
            connectedServer = null;
            lastDropped = null;
            SessionGone();
            SetStatus(new TunnelStatus.Disconnected());
            phase = SettledPhase();
            probes.OnSessionChanged(false);
            // Uptime comes from the host's drop report when there is one, else whole seconds since
            // connect, floored at 0.
            var upSeconds = last?.UptimeS ?? (long)Math.Max(0, (deps.Clock.UtcNow - serving.ConnectedAtUtc).TotalSeconds);
            var info = new DropInfo(st.Cause, upSeconds, last?.Id, last?.Code, last?.Reason, last?.Detail);
            deps.Log($"attempt {st.AttemptId} dropped cause={st.Cause} id={last?.Id ?? "none"}");
            var verdict = deps.Recovery.OnUnexpectedDrop(serving, info);
            Execute(verdict, birth, null);
            return;
        }
        // A dialing attempt stopped before connecting ends quietly; it shows red only for a
        // user-initiated attempt that the service did not stop.
        if (cur is { Phase: Phase.Dialing } a && string.Equals(a.AttemptId, st.AttemptId, StringComparison.Ordinal))
        {
            EndDialingQuiet(a, "stopped", $"stopped_before_connected cause={st.Cause}",
                red: a.Birth!.UserInitiated && !IsServiceStop(st.Cause), hint: HostNotReadyText.StopHintKey(st.Cause));
            return;
        }
        // A teardown whose old session the service stopped ends quietly. Other stops during
        // teardown just clear the session, and SessionGone lets the teardown proceed.
        if (cur is { Phase: Phase.Teardown } t && IsServiceStop(st.Cause))
        {
            EndTeardownQuiet(t, "stopped", $"teardown_stopped cause={st.Cause}", HostNotReadyText.StopHintKey(st.Cause));
            return;
        }
        SessionGone();
    }

    /// <summary>
    /// A served session ended by the service or the user session going away: no reconnect is
    /// started. One descriptive line, then free.
    /// </summary>
    private void EndServingNoReconnect(string? attemptId, string hint, string why)
    {
        // The summary goes first, while it still matches the session. Then the session is cleared,
        // the status lands Disconnected with the hint, and recovery is told of a disconnect rather
        // than a drop.
        EmitSessionSummary("drop", null);
        session = null;
        sessionBirth = null;
        connectedServer = null;
        lastDropped = null;
        SessionGone();
        SetStatus(new TunnelStatus.Disconnected());
        notice = hint;
        phase = SettledPhase();
        probes.OnSessionChanged(false);
        deps.Recovery.OnDisconnected();
        ReadSuspect();
        deps.Log($"attempt {attemptId} {why}, no reconnect");
    }

    /// <summary>
    /// A dialing attempt the host let go of without ever having connected. The attempt ends here
    /// as superseded; red when the caller asks for it.
    /// </summary>
    private void EndDialingQuiet(Attempt a, string supersededBy, string end, bool red, string? hint)
    {
        // The gate is cancelled for this birth, and the attempt ends before SessionGone, so cur is
        // already null and SessionGone does not resume it.
        var birth = a.Birth!;
        MutateGate(g => g.Cancel(birth.Stamp));
        EmitTerminal(birth.AttemptId, "vpn.connect.superseded", "info", birth.Target, null, null,
            deps.Clock.MonotonicMs - a.EntryMono, ("attempt_id", birth.AttemptId), ("by", supersededBy));
        EndAttempt(a, end);
        SessionGone();
        SetStatus(red ? new TunnelStatus.Error(FailHintKey) : new TunnelStatus.Disconnected());
        if (hint is not null) notice = hint;
        phase = SettledPhase();
    }

    /// <summary>Teardown of a session that is already being replaced: the attempt ends as superseded.</summary>
    private void EndTeardownQuiet(Attempt t, string supersededBy, string end, string hint)
    {
        // EndAttempt runs before SessionGone, so SessionGone finds no teardown attempt to resume.
        EmitTerminal(t.AttemptId, "vpn.connect.superseded", "info", t.Plan?.Target, null, null,
            deps.Clock.MonotonicMs - t.EntryMono, ("attempt_id", t.AttemptId), ("by", supersededBy));
        EndAttempt(t, end);
        SetStatus(new TunnelStatus.Disconnected());
        notice = hint;
        phase = SettledPhase();
        SessionGone();
    }

    private static bool IsServiceStop(string cause) =>
        string.Equals(cause, "service_stopping", StringComparison.Ordinal)
        || string.Equals(cause, "session_inactive", StringComparison.Ordinal);

    private void OnHostLost(HostInbound.Lost lost)
    {
        // The local-network flag is dropped first if it belongs to the lost instance.
        OnHostLostForLocalNetwork(lost.Instance);
        deps.Log(string.Create(CultureInfo.InvariantCulture,
            $"host lost instance={lost.Instance} exit=0x{lost.ExitCode:X8} kind={lost.Kind}"));
        // Recycle and ready marks for the lost instance are reset, so a later instance with that
        // number is treated afresh.
        if (recycleInstance == lost.Instance) recycleInstance = -1;
        if (lastReadyInstance == lost.Instance) lastReadyInstance = -1;
        // Loss of a host that does not carry the session only informs the probes.
        if (!(hostSession != HostSessionState.None && sessionInstance == lost.Instance))
        {
            probes.OnHostLost(lost.Instance);
            return;
        }
        var attemptId = sessionAttemptId;
        // A loss while a stop was pending counts as the stop and lands Disconnected.
        if (disconnectPending)
        {
            disconnectPending = false;
            EmitTunnelExit(lost, "died_stopping", attemptId);
            SessionGone();
            SetStatus(new TunnelStatus.Disconnected());
            phase = SettledPhase();
        }
        else if (cur is { Phase: Phase.Dialing } a && string.Equals(a.AttemptId, attemptId, StringComparison.Ordinal))
        {
            // For a dialing attempt, the session is cleared first and then the crash is settled
            // for the attempt.
            SessionGone();
            EmitTunnelExit(lost, "died_connecting", attemptId);
            HostCrashedWhileDialing(a, lost);
        }
        else if (session is { } serving && string.Equals(serving.AttemptId, attemptId, StringComparison.Ordinal))
        {
            var birth = sessionBirth;
            EmitSessionSummary("drop", null);
            // For a served session, the exit record is written before session is cleared, so it
            // takes the session's transport; recovery then gets a host_crashed drop.
            EmitTunnelExit(lost, "lost_after_connect", attemptId);
            session = null;
            sessionBirth = null;
            connectedServer = null;
            SessionGone();
            SetStatus(new TunnelStatus.Disconnected());
            phase = SettledPhase();
            probes.OnSessionChanged(false);
            var info = new DropInfo("host_crashed", (long)Math.Max(0, (deps.Clock.UtcNow - serving.ConnectedAtUtc).TotalSeconds),
                LossKind: lost.Kind, ExitCode: lost.ExitCode);
            var verdict = deps.Recovery.OnUnexpectedDrop(serving, info);
            Execute(verdict, birth, null);
        }
        else
        {
            // Any other host session just ends.
            EmitTunnelExit(lost, "died_stopping", attemptId);
            SessionGone();
        }
        probes.OnHostLost(lost.Instance);
    }

    // -------------------------------------------------------------------
    // Local network: the host reports offline; after a delay it is shown as the local network
    // being down, and the flag clears when the host or an unflagged session goes away.
    // -------------------------------------------------------------------

    private void OnLocalOfflineDue(long ticket)
    {
        // A stale ticket means the offline state was cleared meanwhile. The flag is raised only if
        // the host is still offline and the flag is not yet set.
        if (ticket != localOfflineTicket) return;
        localOfflineTimer = null;
        if (!hostOffline || localNetworkDown) return;
        localNetworkDown = true;
        deps.Log("local_offline shown");
    }

    private void ClearLocalNetwork(string why)
    {
        localOfflineTimer?.Dispose();
        localOfflineTimer = null;
        // Bumping the ticket invalidates a delay timer that has already fired and posted.
        localOfflineTicket++;
        var wasSet = hostOffline || localNetworkDown;
        hostOffline = false;
        localNetworkDown = false;
        flagInstance = -1;
        lastOfflineHadEpoch = false;
        if (wasSet) deps.Log($"local_offline cleared why={why}");
    }

    /// <summary>The host's own reset: its mode must not outlive it.</summary>
    private void OnHostLostForLocalNetwork(long instance)
    {
        // Only the host instance that raised the flag clears it on loss.
        if (instance == flagInstance) ClearLocalNetwork("host_lost");
    }

    /// <summary>A session ended without a recorded reason: no record exists to protect, so no flag may hold.</summary>
    private void OnSessionEndedForLocalNetwork()
    {
        // The flag survives a session end only when the last offline report had an epoch.
        if ((hostOffline || localNetworkDown) && !lastOfflineHadEpoch) ClearLocalNetwork("session_end");
    }

    /// <summary>A user tap is refused while the local network is shown as down.</summary>
    private bool BlockedByLocalOffline(ChainIntent intent)
    {
        // Only user taps are refused; automatic entries pass.
        if (intent.Source != ChainIntentSource.UserTap || !localNetworkDown) return false;
        Blocked("offline");
        LandBlocked();
        return true;
    }

    /// <summary>
    /// The host's routing report, accepted only for the host's current attempt: the served
    /// session when it matches, otherwise the registered attempt with its best-known transport.
    /// </summary>
    private void OnHostRouting(HostRouting rt)
    {
        // Routing is accepted for the host's current session attempt: the served session directly,
        // else the registered birth.
        if (hostSession != HostSessionState.None && string.Equals(sessionAttemptId, rt.AttemptId, StringComparison.Ordinal))
        {
            if (session is { } s && string.Equals(s.AttemptId, rt.AttemptId, StringComparison.Ordinal))
            {
                deps.Routing.OnRouting(s, rt);
                return;
            }
            if (births.ByAttemptId(rt.AttemptId) is { } birth)
            {
                // The transport is the sent connect's when this attempt is current and was sent,
                // else the birth's rail; connected time and server host are left empty.
                var transport = cur is { } a && string.Equals(a.AttemptId, rt.AttemptId, StringComparison.Ordinal) && a.Connect is { } c
                    ? c.Transport : birth.Rail;
                deps.Routing.OnRouting(new SessionRef(birth.AttemptId, birth.Target, transport, default, sessionInstance, string.Empty), rt);
                return;
            }
        }
        deps.Log($"routing dropped attempt={RoutingReportSink.HexOrDash(rt.AttemptId)} phase={RoutingReportSink.PhaseWord(rt.Phase)}");
    }

    /// <summary><c>null</c>, or the mode the tunnel currently holds. Any thread.</summary>
    public RoutingSelection? ActiveRouting => activeRouting;

    /// <summary>
    /// Re-dial the connected node so the next session re-reads the routing mode, through the
    /// ordinary entry. Skipped where nothing is connected or the network is offline.
    /// </summary>
    public void ReconnectForRoutingChange() => Post(OnReconnectForRoutingChange);

    /// <summary>The attempt whose selection the next transport name is judged against.</summary>
    private void NoteAttemptRouting(string attemptId, RoutingSelection selection)
    {
        attemptRoutingId = attemptId;
        attemptRouting = selection;
    }

    /// <summary>The host answered the attempt: its session is the only one a name may paint.</summary>
    private void PromoteActiveRouting(string attemptId) =>
        activeRouting = string.Equals(attemptRoutingId, attemptId, StringComparison.Ordinal) ? attemptRouting : null;

    private TunnelStatus RoutingOnStatus(TunnelStatus next)
    {
        // Only Disconnected and Error drop the routing; other statuses keep it.
        if (next is TunnelStatus.Disconnected or TunnelStatus.Error) activeRouting = null;
        return next;
    }

    private void OnReconnectForRoutingChange()
    {
        // Skipped without a connected or degraded session, or while offline is reported or shown.
        var serving = session;
        if (serving is null || status is not (TunnelStatus.Connected or TunnelStatus.Degraded))
        {
            deps.Log("routing_change reconnect skipped no_target");
            return;
        }
        if (localNetworkDown || hostOffline)
        {
            deps.Log("routing_change reconnect skipped offline");
            return;
        }
        // The target is read before OnDisconnect clears the session, and the disconnect goes out
        // as a plain user disconnect.
        var target = serving.Target;
        OnDisconnect("user");
        var entry = currentAttemptId;
        var gen = generation;
        var started = deps.Clock.MonotonicMs;
        deps.Log("routing_change reconnect waiting");

        void Settle()
        {
            if (gen != generation) return;                   // another reconnect overtook this one
            // newerEntered is true once an attempt newer than the one captured right after the
            // disconnect has entered the lane. With no newer attempt, the pinned re-dial enters at
            // once. With one, Settle polls every 100 ms until 6 000 ms have passed since the
            // disconnect (about 60 polls) and then enters anyway. A generation change stops the
            // loop.
            var newerEntered = currentAttemptId != entry;
            // The re-dial is a user tap pinned to the old target, as a chain root.
            if (!newerEntered || deps.Clock.MonotonicMs - started >= RoutingChangeWaitMs)
                Entry(ChainIntent.UserTap(RoutingChangeSite), target, parentUserInitiated: true, chainId: null, hop: 0, rootAutoRecover: false);
            else
                After(TimeSpan.FromMilliseconds(RoutingChangePollMs), Settle);
        }
        // The first check runs at once, inside this action.
        Settle();
    }

    /// <summary>Switch the selection back to automatic.</summary>
    public void SwitchToAuto() => Post(() => OnSwitchTo(""));

    public void SessionAway() => Post(OnSessionAway);

    /// <summary>
    /// The user session went away: end a teardown, a dialing attempt or the served session without
    /// reconnecting. While a disconnect is pending nothing is done.
    /// </summary>
    private void OnSessionAway()
    {
        // With a stop already pending nothing more is sent; that stop's confirmation settles the
        // state.
        if (disconnectPending)
        {
            deps.Log($"session_away phase={phase} action=wait");
            return;
        }
        if (cur is { Phase: Phase.Teardown } t && hostSession != HostSessionState.None)
        {
            deps.Log($"session_away phase={phase} action=end");
            EndTeardownQuiet(t, SessionAwayReason, "teardown_session_away", "windows.host.svc_session_inactive");
            return;
        }
        // A dialing or served session is told to stop with reason session_away before it ends
        // locally; a teardown attempt has already had a switch disconnect sent for its session.
        if (cur is { Phase: Phase.Dialing } a && hostSession != HostSessionState.None)
        {
            deps.Log($"session_away phase={phase} action=end");
            SendSessionAway();
            EndDialingQuiet(a, SessionAwayReason, SessionAwayReason, red: false, hint: "windows.host.svc_session_inactive");
            return;
        }
        if (session is { } s && hostSession == HostSessionState.Serving)
        {
            deps.Log($"session_away phase={phase} action=end");
            SendSessionAway();
            EndServingNoReconnect(s.AttemptId, "windows.host.svc_session_inactive", SessionAwayReason);
            return;
        }
        deps.Log($"session_away phase={phase} action=none");
    }

    private void SendSessionAway()
    {
        // The host session is named by sessionAttemptId. A failed send is only logged, and the
        // local end happens regardless.
        if (!deps.Host.TrySend(new HostDisconnect(SessionAwayReason, sessionAttemptId)))
            deps.Log("disconnect send_failed reason=session_away");
    }

    /// <summary>
    /// Overloads that merge a structured record into the meta pairs before emitting.
    /// </summary>
    private void Emit(
        string type, string level, string? server, string? code, string? message, long? durationMs,
        IReadOnlyDictionary<string, object?> record, params (string Key, object? Value)[] meta) =>
        Emit(type, level, server, code, message, durationMs, WithRecord(meta, record));

    private void EmitTerminal(
        string attemptId, string type, string level, string? server, string? code, string? message, long? durationMs,
        IReadOnlyDictionary<string, object?> record, params (string Key, object? Value)[] meta) =>
        EmitTerminal(attemptId, type, level, server, code, message, durationMs, WithRecord(meta, record));

    // ------------------------------------------------------------------
    // Attempt records — structured payload only, never the body text.
    // ------------------------------------------------------------------

    internal static (string Key, object? Value)[] WithRecord(
        (string Key, object? Value)[] meta, IReadOnlyDictionary<string, object?> record)
    {
        // Meta wins over the record on a shared key: meta attempt_id X and record attempt_id Y
        // give X. Keys found only in the record are added.
        var merged = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (k, v) in meta) merged[k] = v;
        foreach (var (k, v) in record) merged.TryAdd(k, v);
        return merged.Select(kv => (kv.Key, kv.Value)).ToArray();
    }

    /// <summary>
    /// Count one click when a user tap starts a chain, and file the attempt under the current
    /// click. Chained steps count as part of their click.
    /// </summary>
    private void NoteEntryForTelemetry(Attempt a)
    {
        // Entry wall time is now minus the monotonic time since entry, floored at zero: 500 ms
        // after entry at 12:00:00.500 it gives 12:00:00.000.
        var entry = deps.Clock.UtcNow - TimeSpan.FromMilliseconds(Math.Max(0, deps.Clock.MonotonicMs - a.EntryMono));
        // Only a user tap that starts a chain opens a new click; chained and automatic attempts
        // share the current count.
        if (a.Intent.Source == ChainIntentSource.UserTap && a.Intent.StartsChain) clickIndex++;
        // A new id is queued for trimming once; re-noting an id only updates its entry.
        if (!attemptTelemetry.ContainsKey(a.AttemptId))
        {
            attemptTelemetryOrder.Enqueue(a.AttemptId);
            while (attemptTelemetryOrder.Count > AttemptTelemetryKept) attemptTelemetry.Remove(attemptTelemetryOrder.Dequeue());
        }
        attemptTelemetry[a.AttemptId] = (entry, clickIndex);
    }

    private IReadOnlyDictionary<string, object?> AttemptRecord(Attempt a)
    {
        var plan = a.Plan!;
        // The ready host's info is kept for later tunnel-exit records, which use it only when the
        // instance matches.
        if (deps.Host.Readiness is HostReadiness.Ready ready) telemetryHost = ready.Info;
        var app = AppFor(a.AttemptId, plan.Rail, plan.DecidedBy, null, ReadEnv());
        return ConnectAttemptRecord.AttemptMetadata(app with { RegionHeld = plan.RegionHeld }, new DecidedBy(plan.DecidedBy).IsMemoryHit);
    }

    /// <summary>
    /// The connect.success record carries the app context only; the handshake line and the
    /// follow-on diag line carry the engine details.
    /// </summary>
    private IReadOnlyDictionary<string, object?> SuccessRecord(Attempt? a, AttemptBirth birth, HostConnected c)
    {
        // Success records carry app context only, including the chosen node's rank among race
        // candidates.
        var app = AppFor(birth.AttemptId, birth.Rail, birth.DecidedBy, RailRank(a, c.ChosenServer), ReadEnv());
        return ConnectAttemptRecord.Metadata(null, Array.Empty<IReadOnlyDictionary<string, object?>>(), app, null, null, false);
    }

    /// <summary>The engine.handshake line: verification, proof kind when enum-shaped, and proof latency.</summary>
    internal static (string Key, object? Value)[] HandshakeMeta(HostConnected c)
    {
        // The proof kind is added only when it is non-empty, word-shaped and not address-like; the
        // latency only when it is non-negative.
        var meta = new List<(string Key, object? Value)> { ("handshake_verified", c.Verified), ("attempt_id", c.AttemptId) };
        if (NotAddress(c.Proof) is { Length: > 0 } proof) meta.Add(("proof", proof));
        if (c.ProofTtfbMs >= 0) meta.Add(("proof_ttfb_ms", c.ProofTtfbMs));
        return meta.ToArray();
    }

    /// <summary>
    /// The per-attempt diag line, emitted after success on its own info line: the engine phase
    /// timeline and the host's sanitized race lane/path records.
    /// </summary>
    private IReadOnlyDictionary<string, object?> DiagRecord(Attempt a, AttemptBirth birth, HostConnected c)
    {
        var engine = EngineRecordFor(c, null, a.Records, a.PhaseMs);
        // The full diag is kept when the attempt is sampled, the won handshake took over 3000 ms,
        // or the path changed.
        var heavy = ConnectAttemptRecord.SampleHeavy(birth.AttemptId) || WonHandshakeMs(engine) > 3000 || PathChanges(engine) > 0;
        var d = ConnectAttemptRecord.Metadata(
            engine, RaceRecordsFor(a.Records), AppFor(birth.AttemptId, birth.Rail, birth.DecidedBy, RailRank(a, c.ChosenServer), ReadEnv()),
            null, null, heavy);
        // supplement marks this as the follow-on record to the success line.
        d["supplement"] = 1;
        return d;
    }

    private IReadOnlyDictionary<string, object?> FailRecord(AttemptBirth birth, HostFailed f, FailureAttribution attribution)
    {
        // Engine history comes from the attempt only while it is still cur with the same id;
        // otherwise the records are empty.
        var a = cur is { } active && string.Equals(active.AttemptId, birth.AttemptId, StringComparison.Ordinal) ? active : null;
        IReadOnlyList<string> records = (IReadOnlyList<string>?)a?.Records ?? Array.Empty<string>();
        var eligible = ConnectEscapeRules.Escapable(birth.Rail, birth.DecidedBy);
        var first = string.Equals(birth.Intent.Site, EscapeSite, StringComparison.Ordinal);
        // The escape label comes from the failure code, rail eligibility and whether this attempt
        // was itself the first-connect alternate; the hop is reported as the next one.
        var escape = new ConnectAttemptRecord.EscapeInfo(
            ConnectEscapeRules.DecisionLabel(attribution.ErrorCode, eligible, first, true, true, false),
            Hop: birth.Hop + 1);
        var phases = a?.PhaseMs ?? new Dictionary<string, long>(StringComparer.Ordinal);
        return ConnectAttemptRecord.Metadata(
            EngineRecordFor(null, f, records, phases), RaceRecordsFor(records),
            AppFor(birth.AttemptId, birth.Rail, birth.DecidedBy, RailRank(a, f.ChosenServer), ReadEnv()),
            null, escape, true);
    }

    /// <summary>
    /// The attribution record for a connect that ended before the host had an attempt (manager
    /// unreachable, start never answered): no engine history exists, but the choice still stands.
    /// </summary>
    private IReadOnlyDictionary<string, object?> FailRecordNoEngine(Attempt a)
    {
        // Rail and decider come from the plan, else the birth; a missing rail is empty.
        var rail = a.Plan?.Rail ?? a.Birth?.Rail ?? "";
        var by = a.Plan?.DecidedBy ?? a.Birth?.DecidedBy;
        var app = AppFor(a.AttemptId, rail, by, null, ReadEnv());
        return ConnectAttemptRecord.Metadata(null, RaceRecordsFor(a.Records), app, null, null, true);
    }

    /// <summary>
    /// Whether a subscription is present for the record. An absent value falls back to
    /// "servers are known".
    /// </summary>
    internal static bool HasSubscriptionFor(ConnectTelemetryEnv? env, int serverCount) =>
        env?.HasSubscription ?? serverCount > 0;

    private void BeginSessionSummary(HostConnected c, string chosen)
    {
        summaryPending = true;
        summaryAttemptId = c.AttemptId;
        // Called after session is set, so the start time and transport come from the new session.
        summaryStartedAt = session?.ConnectedAtUtc ?? deps.Clock.UtcNow;
        summaryNode = NodeName.LogicalName(chosen) ?? chosen;
        summaryProto = session?.Transport;
        summarySamples = 0;
        summaryDegradeds = 0;
    }

    /// <summary>
    /// Only a real session emits; the single guard lives here so every end (drop / hot_switch /
    /// stop) inherits it. Callers read <c>session</c> before clearing it.
    /// </summary>
    private void EmitSessionSummary(string reason, string? by)
    {
        // Emitted once per opened summary; later ends find it closed.
        if (!summaryPending) return;
        summaryPending = false;
        var ended = deps.Clock.UtcNow;
        Emit("vpn.session.summary", "info", null, null, null, null,
            SessionSummary.Metadata(reason, by, summaryStartedAt, ended, summaryNode, summaryProto,
                summarySamples, summaryDegradeds, TzOffsetMin(ReadEnv(), ended)));
    }

    private void NoteHealthForSummary(HostHealth h)
    {
        if (!summaryPending || !string.Equals(summaryAttemptId, h.AttemptId, StringComparison.Ordinal)) return;
        // Only a degraded report while Connected counts, so repeated degraded reports within one
        // episode count once.
        if (string.Equals(h.State, "degraded", StringComparison.Ordinal) && status is TunnelStatus.Connected)
            summaryDegradeds++;
    }

    private void NoteSampleForSummary(HostEngineSample e)
    {
        if (!summaryPending || !string.Equals(summaryAttemptId, e.AttemptId, StringComparison.Ordinal)) return;
        summarySamples++;
    }

    /// <summary>
    /// One engine-exit record, written at the severance point before any reconnect decision.
    /// Fields the host never sent stay off the record.
    /// </summary>
    private void EmitTunnelExit(HostInbound.Lost lost, string kind, string? attemptId)
    {
        var attempt = attemptId is null ? null : births.ByAttemptId(attemptId);
        // The summary start is used as last-drop time only for the same attempt, and never for
        // died_connecting.
        var lastDropAt = string.Equals(summaryAttemptId, attemptId, StringComparison.Ordinal)
            && kind != "died_connecting" ? (DateTimeOffset?)summaryStartedAt : null;
        var rail = session is not null && string.Equals(session.AttemptId, attemptId, StringComparison.Ordinal)
            ? session.Transport : attempt?.Rail;
        // Host info is used only when it was recorded for the lost instance; a null record emits
        // nothing.
        var host = telemetryHost is { } th && th.Instance == lost.Instance ? th : null;
        var record = TunnelExit.Metadata(lost.Kind, lost.ExitCode, kind, attemptId, rail,
            attempt?.StartedAtUtc, lastDropAt, host, ReadEnv()?.AppBuild);
        if (record is not null)
            Emit("vpn.tunnel.exit", "info", null, null, null, null, record);
    }

    // The engine record: result, phase timings, proof or failure reason, and the winning race
    // lane's path and lane details.
    internal static Dictionary<string, object?>? EngineRecordFor(
        HostConnected? c, HostFailed? f, IReadOnlyList<string> raceRaw,
        IReadOnlyDictionary<string, long>? phaseMs = null)
    {
        // Null without a connected or failed report. Connected gets phases and address-free proof
        // fields; failed gets phases only when timings exist, plus the reason and optional detail
        // and server.
        if (c is null && f is null) return null;
        var e = new Dictionary<string, object?> { ["result"] = c is not null ? "ok" : "fail" };
        if (c is not null)
        {
            e["phases"] = PhasesFor(phaseMs);
            e["proof"] = new Dictionary<string, object?>
            {
                ["kind"] = NotAddress(c.Proof), ["fail_class"] = NotAddress(c.ProofFailClass), ["ttfb_ms"] = c.ProofTtfbMs,
            };
            e["chosen_server"] = c.ChosenServer;
        }
        if (f is not null)
        {
            if (phaseMs is not null) e["phases"] = PhasesFor(phaseMs);
            e["reason"] = f.Reason;
            if (!string.IsNullOrEmpty(f.Detail)) e["detail"] = f.Detail;
            if (!string.IsNullOrEmpty(f.ChosenServer)) e["chosen_server"] = f.ChosenServer;
        }
        // Path and lane details come from the first race record whose lane is race:hy2, reduced to
        // scalars and allowed text.
        var winner = raceRaw.Select(ParseObject).FirstOrDefault(r =>
            r is not null && string.Equals(r.GetValueOrDefault("lane") as string, "race:hy2", StringComparison.Ordinal));
        if (winner is not null)
        {
            if (ConnectAttemptRecord.AsDict(winner.GetValueOrDefault("path")) is { } path)
                e["path"] = Scalars(path, PathTextKeys);
            if (ConnectAttemptRecord.ParseEngine(winner.GetValueOrDefault("lanes")) is { } lanes)
                e["lanes"] = Scalars(lanes, LanesTextKeys);
        }
        return e;
    }

    /// <summary>
    /// Each parsable record keeps only the RaceKeys, with lane and result as the only text.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> RaceRecordsFor(IReadOnlyList<string> raceRaw) =>
        raceRaw.Select(ParseObject)
            .Where(r => r is not null)
            .Select(r => Scalars(r!, RaceTextKeys, onlyKeys: RaceKeys))
            .ToList();

    /// <summary>
    /// Each engine phase maps to its record key, and a missing timing is -1. For example, only
    /// handshake_ok at 850 gives engine_ready_ms 850 and -1 for the other three.
    /// </summary>
    private static Dictionary<string, object?> PhasesFor(IReadOnlyDictionary<string, long>? phaseMs)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (engineKey, recordKey) in PhaseKeys)
            d[recordKey] = phaseMs is not null && phaseMs.TryGetValue(engineKey, out var v) ? v : (long)-1;
        return d;
    }

    /// <summary>
    /// True for a value shaped like an address: a dotted IPv4, two or more colons, a hostname,
    /// a port suffix or an integer address.
    /// </summary>
    internal static bool AddressLike(string s)
    {
        if (FourDottedNumbers.IsMatch(s)) return true;              // a.b.c.d adapter IP
        if (s.Count(ch => ch == ':') >= 2) return true;             // two or more colons: an IPv6 literal
        if (HostnameShape.IsMatch(s) || PortSuffix.IsMatch(s) || IntegerAddress.IsMatch(s)) return true;
        return false;
    }

    /// <summary>
    /// Keeps null, empty and enum-shaped text that is not address-like; anything else becomes null,
    /// so no address-shaped value enters telemetry.
    /// </summary>
    private static string? NotAddress(string? s) => string.IsNullOrEmpty(s) || (!AddressLike(s) && EnumWord.IsMatch(s)) ? s : null;

    private static Dictionary<string, object?>? ParseObject(string raw) =>
        ConnectAttemptRecord.ParseEngine(raw);

    private static Dictionary<string, object?> Scalars(
        IReadOnlyDictionary<string, object?> d, HashSet<string> textKeys, IReadOnlyCollection<string>? onlyKeys = null)
    {
        var o = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (k, v) in d)
        {
            // onlyKeys filters the top level only; nested values are reduced without it.
            if (onlyKeys is not null && !onlyKeys.Contains(k)) continue;
            switch (v)
            {
                // Numbers and booleans pass. Text passes only under an allowed key when it is
                // word-shaped and not address-like; other text is dropped. Nested objects and
                // lists of objects are reduced recursively, and anything else is dropped.
                case bool or sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    o[k] = v;
                    break;
                case string s when textKeys.Contains(k) && EnumWord.IsMatch(s) && !AddressLike(s):
                    o[k] = s;
                    break;
                case string:
                    break;
                default:
                    if (ConnectAttemptRecord.AsDict(v) is { } nested) o[k] = Scalars(nested, textKeys);
                    else if (ConnectAttemptRecord.DictList(v) is { } list)
                        o[k] = list.Select(x => (object?)Scalars(x, textKeys)).ToList();
                    break;
            }
        }
        return o;
    }

    private static long WonHandshakeMs(IReadOnlyDictionary<string, object?>? engine)
    {
        // Reads engine.lanes.lanes, takes the first entry whose outcome is won and returns its
        // hs_ms, or -1 when any step is missing.
        var lanes = ConnectAttemptRecord.AsDict(engine is not null ? engine.GetValueOrDefault("lanes") : null);
        var entries = ConnectAttemptRecord.DictList(lanes?.GetValueOrDefault("lanes"));
        var won = entries?.FirstOrDefault(l => string.Equals(l.GetValueOrDefault("outcome") as string, "won", StringComparison.Ordinal));
        return ConnectAttemptRecord.AsLong((won is not null ? won.GetValueOrDefault("hs_ms") : null) ?? null) ?? -1;
    }

    private static long PathChanges(IReadOnlyDictionary<string, object?>? engine)
    {
        var path = ConnectAttemptRecord.AsDict(engine is not null ? engine.GetValueOrDefault("path") : null);
        // Returns path.changes, or 0 when it is missing.
        return ConnectAttemptRecord.AsLong((path is not null ? path.GetValueOrDefault("changes") : null) ?? null) ?? 0;
    }

    private ConnectAttemptRecord.AppContext AppFor(
        string attemptId, string rail, string? decidedBy, int? railRank, ConnectTelemetryEnv? env)
    {
        var now = deps.Clock.UtcNow;
        DateTimeOffset entry;
        int click;
        // Filed attempts use their noted entry time and click; others fall back to the birth
        // start, or now, and the current click. Seconds since entry are floored at 0.
        if (attemptTelemetry.TryGetValue(attemptId, out var rec))
            (entry, click) = rec;
        else
        {
            // An attempt no longer filed falls back to its birth time and the current click.
            entry = births.ByAttemptId(attemptId)?.StartedAtUtc ?? now;
            click = clickIndex;
        }
        return new ConnectAttemptRecord.AppContext(
            attemptId, rail, entry, TzOffsetMin(env, now), env?.LocaleRegion, click)
        {
            SinceTunnelStartS = Math.Max(0, (now - entry).TotalSeconds),
            DecidedBy = decidedBy,
            RailRank = railRank,
        };
    }

    /// <summary>The 1-based rank of the chosen node among an attempt's race candidates.</summary>
    private static int? RailRank(Attempt? a, string? chosen)
    {
        var candidates = a?.Plan?.Candidates;
        // Null unless racing with at least two candidates and a chosen name. Example: candidates
        // A, B, C with B chosen give 2; a name not among them gives null.
        if (candidates is not { Count: >= 2 } || string.IsNullOrEmpty(chosen)) return null;
        for (var i = 0; i < candidates!.Count; i++)
            if (string.Equals(candidates[i].Name, chosen, StringComparison.Ordinal)) return i + 1;
        return null;
    }

    private ConnectTelemetryEnv? ReadEnv()
    {
        // A missing or throwing environment provider gives null; the throw is logged.
        if (deps.TelemetryEnv is not { } f) return null;
        try { return f(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { deps.Log("telemetry env error " + ex.GetType().Name); return null; }
    }

    /// <summary>
    /// The environment's offset wins; otherwise the local time zone's offset at that instant, in
    /// minutes.
    /// </summary>
    private static int TzOffsetMin(ConnectTelemetryEnv? env, DateTimeOffset now) =>
        env?.TzOffsetMin ?? (int)TimeZoneInfo.Local.GetUtcOffset(now.UtcDateTime).TotalMinutes;

    /// <summary>
    /// Watchdog for an attempt that reaches no terminal event. A suspend pauses it; a resume
    /// rearms it in full.
    /// </summary>
    public const double WatchdogThresholdSeconds = 20;
    public const double WatchdogSleepFactor = 1.8;
    public const int WatchdogRearmLimit = 3;
    /// <summary>
    /// While the lane is held, LaneWaitTick polls at this interval.
    /// </summary>
    public const int WatchdogLanePollMs = 500;
    public static readonly TimeSpan ReadinessPollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Bounds a credential refresh on non-hy2 rails.
    /// </summary>
    public static readonly TimeSpan ListRefreshCap = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Watchdog state: the watched birth and attempt, the timer, the wall time of the last arm, the
    /// rearm count, the suspend flag, and a ticket bumped on every arm, disarm and suspend so a
    /// stale expiry that already posted is ignored.
    /// </summary>
    private AttemptBirth? watchBirth;
    private Attempt? watchAttempt;
    private IDisposable? watchTimer;
    private DateTimeOffset watchArmedWall;
    private int watchRearms;
    private bool watchSuspended;
    private long watchTicket;

    private void ArmWatchdog(Attempt a)
    {
        // Any previous watch is dropped first, and rearms restart from zero.
        DisarmWatchdog();
        watchBirth = a.Birth;
        watchAttempt = a;
        watchRearms = 0;
        watchSuspended = false;
        RearmWatchdog(WatchdogThresholdSeconds);
    }

    private void RearmWatchdog(double seconds)
    {
        watchTimer?.Dispose();
        watchArmedWall = deps.Clock.UtcNow;
        // Each arm gets a fresh ticket that its expiry must still match.
        var ticket = ++watchTicket;
        watchTimer = After(TimeSpan.FromSeconds(seconds), () => WatchdogFired(ticket));
    }

    private void DisarmWatchdog()
    {
        watchTimer?.Dispose();
        watchTimer = null;
        watchBirth = null;
        watchAttempt = null;
        watchSuspended = false;
        watchTicket++;                                         // an in-flight expiry sees a new ticket
    }

    private void WatchdogSuspend()
    {
        if (watchBirth is null) return;
        // The birth is kept so resume knows what to rearm; the ticket bump invalidates an expiry
        // already posted.
        watchSuspended = true;
        watchTimer?.Dispose();
        watchTimer = null;
        watchTicket++;
    }

    private void WatchdogResume()
    {
        if (watchBirth is null || !watchSuspended) return;
        watchSuspended = false;
        // Resume rearms the full threshold, not the remainder.
        RearmWatchdog(WatchdogThresholdSeconds);
    }

    /// <summary>Still waiting for the lane: poll again, and let a freed lane arm the remainder.</summary>
    private void LaneWaitTick(long ticket)
    {
        if (ticket != watchTicket || watchBirth is not { } birth) return;
        watchTimer = null;
        // Stops watching once the gate no longer awaits this birth, or the generation moved.
        if (!gate.Awaiting || generation != birth.GenAtEntry || gate.Attempt != birth.Stamp)
        {
            DisarmWatchdog();
            return;
        }
        // While the lane is still held, it polls again in 500 ms under a new ticket.
        if (laneOwner is not null)
        {
            var next = ++watchTicket;
            watchTimer = After(TimeSpan.FromMilliseconds(WatchdogLanePollMs), () => LaneWaitTick(next));
            return;
        }
        // Once the lane is free, it arms the nap ConnectOwnership derives from the birth, the
        // current attempt id and the threshold.
        RearmWatchdog(ConnectOwnership.WatchdogNapAfterLaneWait(birth, currentAttemptId, WatchdogThresholdSeconds));
    }

    /// <summary>Report the stalled attempt and hand it to recovery.</summary>
    private void ReportStall(AttemptBirth birth, bool wallclockSuspect)
    {
        // The watch is cleared before reporting, so a later expiry finds no birth. The error code
        // names the last engine phase, or no_phase.
        var a = watchAttempt;
        var phase = a?.LastPhase;
        var ms = a is null ? (long)(deps.Clock.UtcNow - birth.StartedAtUtc).TotalMilliseconds
                           : deps.Clock.MonotonicMs - a.EntryMono;
        var rearms = watchRearms;
        watchBirth = null;
        watchAttempt = null;
        // stalled stays until a gate change clears the stall flags through MutateGate.
        stalled = true;
        Emit("vpn.connect.stall", "warn", birth.Target, "ne.stuck_" + (phase ?? "no_phase"), "no terminal after " + Ms(ms) + "ms", ms,
            ("attempt_id", birth.AttemptId), ("wallclock_suspect", wallclockSuspect ? "1" : "0"), ("slept", rearms > 0 ? "1" : "0"));
        deps.Log($"attempt {birth.AttemptId} stalled last_phase={phase ?? "none"} ms={Ms(ms)}");
        var verdict = deps.Recovery.OnStall(birth, phase);
        Execute(verdict, birth, null);
    }

    /// <summary>One connect attempt on the lane: its intent, plan, birth and engine history.</summary>
    private sealed class Attempt
    {
        public ChainIntent Intent { get; }
        public bool ParentUserInitiated { get; }
        public string? ChainId { get; }
        public int Hop { get; }
        public string AttemptId { get; }
        public long GenAtEntry { get; }
        public long EntryMono { get; }
        public string? Pinned { get; set; }                     // server id, if one was pinned
        public IReadOnlyList<PlanServer> Servers { get; }
        public ServerSelection Selection { get; }
        public bool RootAutoRecover { get; }
        /// <summary>
        /// Derived from the intent and the parent's flag, not stored.
        /// </summary>
        public bool UserInitiated => Intent.UserInitiated(ParentUserInitiated);
        /// <summary>
        /// Per-attempt phase, starting at Planning; the orchestrator phase mirrors it while this
        /// attempt is cur.
        /// </summary>
        public Phase Phase { get; set; } = Phase.Planning;
        public string? LastPhase { get; set; }
        public bool ManualStartTried { get; set; }
        public int SendTries { get; set; }
        public DialPlan? Plan { get; set; }
        public AttemptBirth? Birth { get; set; }
        public HostConnect? Connect { get; set; }
        /// <summary>
        /// Host instance the attempt targets, recorded at readiness and copied to the session when
        /// the connect is sent.
        /// </summary>
        public long HostInstance { get; set; }
        /// <summary>
        /// Engine phase timings and raw race records the host reported for this attempt.
        /// </summary>
        public Dictionary<string, long> PhaseMs { get; } = new(StringComparer.Ordinal);
        public List<string> Records { get; } = new();

        public Attempt(
            ChainIntent intent, bool parentUserInitiated, string? chainId, int hop, string attemptId,
            long genAtEntry, long entryMono, string? pinned, IReadOnlyList<PlanServer> servers, ServerSelection selection,
            bool rootAutoRecover)
        {
            Intent = intent; ParentUserInitiated = parentUserInitiated; ChainId = chainId; Hop = hop; AttemptId = attemptId;
            GenAtEntry = genAtEntry; EntryMono = entryMono;
            Pinned = pinned; Servers = servers; Selection = selection; RootAutoRecover = rootAutoRecover;
        }

        /// <summary>
        /// Host of the named server in this attempt's list, or empty.
        /// </summary>
        public string ServerFor(string name) => Servers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal))?.Host ?? "";
    }

    /// <summary>
    /// Scheduler handed to the probes: every callback is posted to the pump, so probe timers never
    /// touch state off it.
    /// </summary>
    private sealed class ExecutorScheduler : IScheduler
    {
        private readonly ConnectOrchestrator owner;
        public ExecutorScheduler(ConnectOrchestrator owner) => this.owner = owner;
        public IDisposable Schedule(TimeSpan delay, Action callback)
        {
            ArgumentNullException.ThrowIfNull(callback);
            return owner.deps.Scheduler.Schedule(delay, () => owner.Post(callback));
        }
    }

    // ------------------------------------------------------------------
    // Shared wire tokens, pure projection and the record vocabulary
    // ------------------------------------------------------------------

    private static readonly string[] RaceKeys =
        ["lane", "result", "ms", "race_end_ms", "stragglers", "nowait", "fp_kb"];
    /// <summary>
    /// Text keys allowed per record kind; Scalars drops all other strings.
    /// </summary>
    private static readonly HashSet<string> RaceTextKeys = new(StringComparer.Ordinal) { "lane", "result" };
    private static readonly HashSet<string> PathTextKeys = new(StringComparer.Ordinal) { "type", "v6" };
    private static readonly HashSet<string> LanesTextKeys = new(StringComparer.Ordinal) { "engine", "outcome", "variant" };
    /// <summary>
    /// EnumWord: 1 to 40 characters of letters, digits and _ . : + -.
    /// </summary>
    private static readonly Regex EnumWord = new(@"^[A-Za-z0-9_.:+-]{1,40}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The address patterns AddressLike uses; the lookarounds keep a dotted quad or hostname from
    /// matching inside a longer token.
    /// </summary>
    private static readonly Regex FourDottedNumbers = new(@"(?<![0-9])\d{1,3}(\.\d{1,3}){3}(?![0-9])", RegexOptions.CultureInvariant);
    private static readonly Regex HostnameShape = new(@"(?<![A-Za-z0-9_.-])([A-Za-z0-9_-]+\.)+[A-Za-z][A-Za-z0-9_-]*(?![A-Za-z0-9_-]|\.[A-Za-z0-9])", RegexOptions.CultureInvariant);
    private static readonly Regex PortSuffix = new(@":[0-9]{1,5}$", RegexOptions.CultureInvariant);
    private static readonly Regex IntegerAddress = new(@"^([0-9]{8,}|0[xX][0-9A-Fa-f]{8})$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The engine report's `phases` → the platform-neutral record's phase vocabulary. Key names only.
    /// </summary>
    private static readonly (string EngineKey, string RecordKey)[] PhaseKeys =
    [
        ("adapter_configured", "settings_ms"), ("engine_started", "engine_start_ms"),
        ("handshake_ok", "engine_ready_ms"), ("serving", "serving_ms"),
    ];

    /// <summary>The engine config's outbound rail, or null when it is absent or not a known rail.</summary>
    internal static string? OutboundOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Null for non-object JSON, a missing or non-string outbound, a rail not in Rails.All,
            // or unparsable text.
            return doc.RootElement is { ValueKind: JsonValueKind.Object } o
                   && o.TryGetProperty("outbound", out var ob)
                   && ob.ValueKind == JsonValueKind.String && Rails.All.Contains(ob.GetString()!, StringComparer.Ordinal)
                ? ob.GetString() : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
