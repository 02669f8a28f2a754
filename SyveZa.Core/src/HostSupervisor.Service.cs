/*
 * Drives the service form of the supervisor: instead of launching a process, it asks the shell
 * through Link effects to connect to the service's pipe. It turns each connector result,
 * handshake, message, timer and shutdown into a new State plus a list of Effects for the shell to
 * carry out. Every link gets a fresh instance number from BeginLink, and events that carry an
 * older number are dropped or have their connection released. Each timeout owns a token, and
 * clearing that token to 0 makes a late Timer a no-op. A failure ends either in Down or in
 * Retreat, which asks the shared restart policy whether another relink is allowed.
 */
namespace SyveZa.Core;

using System.Globalization;

/// <summary>
/// 服务形态的启动编排。不再起宿主进程, 连接器把目标实例的连接交来。
/// 事件表: Start / ManualStart → Link(MayStartService);
/// LinkResult(Connected) → Spawning + SendHello + hello 限时;
/// LinkResult 失败 → Down 或退避;
/// Message → Deliver, 收到 stopped 后停写但继续排空, 排空到点或读到头就进 Down;
/// ChannelBroken → 停写后排空; 回收/写断 → Retreat(退避后再连一次)。
/// </summary>
public sealed partial class HostSupervisorMachine
{
    /// <summary>
    /// Restart budget shared by both forms; Retreat and RestartOrGiveUp ask it for a delay, and a
    /// manual start out of Down resets it.
    /// </summary>
    private readonly HostRestartPolicy restart;
    /// <summary>
    /// Monotonic millisecond clock, read each time the restart policy is consulted.
    /// </summary>
    private readonly Func<long> monotonicMs;
    /// <summary>
    /// When true, Handle routes every event to HandleService and the stdio path is never taken.
    /// </summary>
    private readonly bool serviceForm;

    /// <summary>
    /// Whether the adapter has reported ready; it selects the hello deadline and flips to true at
    /// most once, emitting MarkAdapterSeen.
    /// </summary>
    private bool adapterSeen;
    /// <summary>
    /// Cleanup passes since the last reset; further passes are allowed only while it is below
    /// MaxCleanupRuns.
    /// </summary>
    private int cleanupRuns;
    /// <summary>
    /// Set when a cleanup pass follows a host exit, so that AfterCleanup goes through the restart
    /// budget instead of spawning at once.
    /// </summary>
    private bool restartAfterCleanup;
    /// <summary>
    /// True while a requested KillStale is outstanding; cleanup results that arrive meanwhile are
    /// ignored.
    /// </summary>
    private bool killingStale;

    /// <summary>
    /// Number of the current process or link, incremented by every Spawn or BeginLink; an event
    /// tagged with any other number is stale.
    /// </summary>
    private long instance;
    /// <summary>
    /// True while a process or connection for the current instance is held and still has to be
    /// released.
    /// </summary>
    private bool alive;
    /// <summary>
    /// Whether this instance's hello_ok passed the version check; the stdio exit policy receives
    /// it.
    /// </summary>
    private bool helloOkSeen;
    /// <summary>
    /// Set once a handshake reached Ready for this instance; a loss emits Lose only when it is set.
    /// </summary>
    private bool announced;
    /// <summary>
    /// Stdio exit bookkeeping: Finish runs once both the exit and the end of stdout are seen, or
    /// when the drain timer fires after the exit.
    /// </summary>
    private bool exitSeen;
    private int exitCode;
    private bool stdoutEnded;
    /// <summary>
    /// Set once writing has stopped while the instance is still awaited; it makes CanSend false and
    /// turns repeated stop handling into a no-op.
    /// </summary>
    private bool brokenWait;
    /// <summary>宿主这次退出是谁起的(stdio 形态)。</summary>
    private StdioOrigin origin;
    /// <summary>
    /// Whether the pending shutdown is for a session end; it selects the kill wait and the origin
    /// passed to the exit policy.
    /// </summary>
    private bool sessionEnding;
    /// <summary>
    /// Limits the HostMissing incident to one per machine; nothing resets it, not even a manual
    /// start.
    /// </summary>
    private bool missingReported;

    /// <summary>
    /// Last issued timer token; tokens start at 1, so 0 is free to mean "no timer".
    /// </summary>
    private long nextToken;
    /// <summary>每处时限各持一个号: 清成 0 的那处到点时 Timer 是空操作。</summary>
    private long helloToken;
    /// <summary>
    /// Only the stdio code uses killToken; the service code uses the hello, drain and backoff
    /// tokens.
    /// </summary>
    private long killToken;
    private long drainToken;
    private long backoffToken;

    // 连接器那边的拉起标记(随 BeginLink 重置)
    private bool linkMayStart;
    /// <summary>
    /// Set when the user asks for a start during this link; after an SCM failure, the backoff
    /// relink may then start the service.
    /// </summary>
    private bool linkTapped;
    /// <summary>退避到点再连时是否许开服拉起。</summary>
    private bool backoffMayStart;

    /// <summary>收到 stopped 后要落的 Down 原因; 有值时收尾进 Down 而不退避。</summary>
    private HostNotReadyReason? stopTo;

    /// <summary>
    /// adapterReadySeen seeds adapterSeen, so the very first hello deadline already reflects it;
    /// the machine begins in NotStarted with Readiness Preparing.
    /// </summary>
    public HostSupervisorMachine(
        bool adapterReadySeen,
        HostRestartPolicy restart,
        Func<long> monotonicMs,
        bool serviceForm = false)
    {
        // Both dependencies are required; a null throws ArgumentNullException before any field is
        // assigned.
        ArgumentNullException.ThrowIfNull(restart);
        ArgumentNullException.ThrowIfNull(monotonicMs);
        this.adapterSeen = adapterReadySeen;
        this.restart = restart;
        this.monotonicMs = monotonicMs;
        this.serviceForm = serviceForm;
    }

    /// <summary>
    /// Each branch checks the instance and State first, so late or duplicate events change nothing;
    /// the final check then adds a log line, which means the returned list is never empty.
    /// </summary>
    private List<Effect> HandleService(Event e)
    {
        var fx = new List<Effect>();
        switch (e)
        {
            case Event.Start:
                // Start acts only once, from NotStarted, and begins a link that may start the
                // service but is not marked as tapped.
                if (Current != State.NotStarted) break;
                BeginLink(mayStart: true, tapped: false, fx);
                break;

            case Event.ManualStart:
                // A pending link that may already start the service is kept; only the tap is
                // recorded, so a later SCM failure retries with start permission.
                if (Current == State.Linking && linkMayStart)
                {
                    linkTapped = true;
                    break;
                }
                // In any state other than Linking, Down or Backoff (for example Spawning or
                // Ready), a manual start is ignored.
                if (Current != State.Linking && Current != State.Down
                    && Current != State.Backoff)
                {
                    break;
                }
                if (Current == State.Linking)
                {
                    // A link without start permission is cancelled and replaced by one that has
                    // it; the cancelled link's result then arrives with an old instance number and
                    // is released.
                    fx.Add(new Effect.CancelLink(instance));
                }
                else if (Current == State.Down)
                {
                    // Leaving Down clears the restart budget; a manual start from Backoff keeps
                    // the budget and skips the remaining wait, because BeginLink voids
                    // backoffToken.
                    restart.Reset();
                }
                BeginLink(mayStart: true, tapped: true, fx);
                break;

            case Event.LinkResult lr:
                OnLinkResult(lr, fx);
                break;

            case Event.GateRejected gr:
                // Gate rejections for an older link are ignored.
                if (gr.Instance != instance) break;
                OnGateRejected(gr.Reason, fx);
                break;

            case Event.HelloOk h:
                // A hello_ok that arrives after writing has stopped is ignored, so the drain ends
                // the link instead of reaching Ready.
                if (h.Instance != instance || Current != State.Spawning || brokenWait) break;
                OnServiceHelloOk(h.Body, fx);
                break;

            case Event.Message m:
                // Messages are delivered only in Ready for the current link; any other message is
                // reported through DropEarly with its own instance number.
                if (m.Instance != instance || Current != State.Ready)
                {
                    fx.Add(new Effect.DropEarly(m.Instance));
                    break;
                }
                OnServiceMessage(m.Body, fx);
                break;

            case Event.StdoutEnded se:
                // End of stream closes the link at once; EndLink then goes Down if a stopped
                // message was seen, and otherwise backs off.
                if (se.Instance != instance || !alive) break;
                EndLink("读到头", fx);
                break;

            case Event.ChannelBroken cb:
                // A write failure does not close the link; StopWriting keeps reading until the
                // drain timer fires or the stream ends.
                if (cb.Instance != instance || !alive || brokenWait) break;
                StopWriting(fx);
                break;

            // Each timer case matches only its own non-zero token in the state it was set for, so
            // a cleared or replaced token falls through to the plain Timer case and does nothing.
            case Event.Timer t when t.Token != 0 && t.Token == helloToken && Current == State.Spawning:
                EndLink("hello_ok 限时到", fx);
                break;

            case Event.Timer t when t.Token != 0 && t.Token == drainToken && alive:
                EndLink("停写后排空到点", fx);
                break;

            // The relink after backoff may start the service only if the Retreat that scheduled it
            // granted that.
            case Event.Timer t when t.Token != 0 && t.Token == backoffToken && Current == State.Backoff:
                BeginLink(backoffMayStart, backoffMayStart, fx);
                break;

            case Event.Timer:
                break;

            case Event.Recycle r:
                // Recycle is honoured only for a Ready link that isn't already draining; the link
                // is closed before Retreat schedules the relink.
                if (Current != State.Ready || brokenWait)
                {
                    break;
                }
                CloseLink(HostLossKind.Recycled, fx);
                Retreat("回收: " + r.Reason, grant: false, fx);
                break;

            case Event.Shutdown:
                // Shutdown cancels a pending link or closes a live one, voids any backoff timer
                // and ends in Exited; SessionEnding is not used in this form.
                if (Current == State.Exited) break;
                if (Current == State.Linking)
                {
                    fx.Add(new Effect.CancelLink(instance));
                }
                else if (alive)
                {
                    CloseLink(HostLossKind.Shutdown, fx);
                }
                backoffToken = 0;
                Complete(fx);
                break;

            // These events belong to the stdio form and end up as the "no action" log line.
            case Event.CleanupExited or Event.StaleKilled or Event.LaunchFailed
                or Event.Spawned or Event.ProcessExited:
                break;

            default:
                // An Event subtype without a case here is a programming error and throws.
                throw new ArgumentException("不认得的事件 " + e.GetType().Name, nameof(e));
        }
        if (fx.Count == 0)
        {
            fx.Add(Log("服务形态 " + Current + " 里 " + e.GetType().Name + " 没有动作"));
        }
        return fx;
    }

    /// <summary>连接器给的结果。实例号不是我们发的那个、或者状态走远了 =
    /// 晚到的结果, 连上的那条要放掉。</summary>
    private void OnLinkResult(Event.LinkResult lr, List<Effect> fx)
    {
        // Example: a result for instance 3 that arrives after a manual start moved to instance 4
        // releases instance 3's connection. A Connected result repeating the current, alive
        // instance is only logged, because releasing it would drop the slot in use.
        if (lr.Instance != instance || Current != State.Linking)
        {
            if (lr.Result is ServiceConnectResult.Connected)
            {
                if (lr.Instance == instance && alive)
                {
                    fx.Add(Log("同号重复的连上结果, Slot 还在用, 只记日志不发 Release"));
                    return;
                }
                fx.Add(new Effect.Release(lr.Instance));
            }
            return;
        }
        switch (lr.Result)
        {
            case ServiceConnectResult.Connected:
                // Connected moves to Spawning and starts the hello deadline; Ready still waits for
                // a matching HelloOk.
                alive = true;
                Current = State.Spawning;
                fx.Add(new Effect.SendHello(instance));
                helloToken = Schedule(HostTimeouts.HelloDeadlineService(adapterSeen), fx);
                return;
            case ServiceConnectResult.Untrusted:
            case ServiceConnectResult.OpenDenied:
                GoDown(HostNotReadyReason.PipeUntrusted,
                    "管道核验不过或打开被拒: " + lr.Result,
                    HostIncidentKind.PipeUntrusted, fx);
                return;
            case ServiceConnectResult.NotInstalled:
                // A missing service goes Down every time, but the HostMissing incident is raised
                // only on the first report.
                GoDown(HostNotReadyReason.ServiceMissing, "服务没装",
                    missingReported ? null : HostIncidentKind.HostMissing, fx);
                missingReported = true;
                return;
            // A stopped service with exit code 0 counts as a plain stop and goes Down without an
            // incident; any other stop code retries through Retreat.
            case ServiceConnectResult.StoppedNoStart f when f.Win32ExitCode == 0:
                GoDown(HostNotReadyReason.ServiceStopped, "服务停着, 退出码 0", null, fx);
                return;
            case ServiceConnectResult.StoppedNoStart:
            case ServiceConnectResult.OpenFailed:
            case ServiceConnectResult.PipeExhausted:
                Retreat("连接器结果 " + lr.Result, grant: false, fx);
                return;
            case ServiceConnectResult.ScmUnavailable e:
                // A retry after an SCM problem may start the service only if the user tapped start
                // during this link.
                Retreat("SCM 暂时不行: " + e.Detail, linkTapped, fx);
                return;
            case ServiceConnectResult.CannotStart e:
                GoDown(HostNotReadyReason.ServiceCannotStart, "服务起不来: " + e.Detail,
                    HostIncidentKind.ServiceCannotStart, fx);
                return;
            case ServiceConnectResult.GateRejected g:
                OnGateRejected(g.Reason, fx);
                return;
        }
    }

    /// <summary>门禁拒绝: busy 退避, 别的会话进 Down, 其余按界面不受信进 Down。</summary>
    private void OnGateRejected(string reason, List<Effect> fx)
    {
        // This applies only while connecting or handshaking; from Ready on, a rejection is
        // ignored. A live connection is closed as Crashed before the next state is chosen.
        if (Current is State.Spawning or State.Linking)
        {
            if (alive)
            {
                CloseLink(HostLossKind.Crashed, fx);
            }
            // Only the detail text uses the sanitized reason; classification uses the raw string.
            string rej = PipeCodec.SanitizeType(reason);
            switch (GateRejection.Classify(reason))
            {
            case GateRejectionClass.Busy:
                Retreat("门禁 busy", grant: false, fx);
                break;
            case GateRejectionClass.OtherSession:
                GoDown(HostNotReadyReason.OtherSession,
                   "门禁 " + rej, null, fx);
                break;
            default:
                GoDown(HostNotReadyReason.UiUntrusted,
                    "门禁 " + rej, HostIncidentKind.UiUntrusted, fx);
                break;
            }
        }
    }

    private void OnServiceHelloOk(HostHelloOk m, List<Effect> fx)
    {
        helloToken = 0;
        // On a version mismatch the link is closed and the machine parks in Incompatible;
        // announced is still false at this point, so CloseLink emits Release but no Lose.
        if (m.V != ProtocolVersion)
        {
            string detail = string.Create(CultureInfo.InvariantCulture,
                $"hello_ok v={m.V}, 界面是 {ProtocolVersion}");
            fx.Add(new Effect.Incident(HostIncidentKind.ProtocolMismatch, detail));
            CloseLink(HostLossKind.Crashed, fx);
            Current = State.Incompatible;
            Readiness = new HostReadiness.NotReady(HostNotReadyReason.Incompatible, detail);
            return;
        }
        announced = true;
        Current = State.Ready;
        // MarkAdapterSeen fires only on the first ready adapter report, and adapterSeen then feeds
        // every later hello deadline.
        if (string.Equals(m.Adapter, "ready", StringComparison.Ordinal) && !adapterSeen)
        {
            adapterSeen = true;
            fx.Add(new Effect.MarkAdapterSeen());
        }
        var info = new HostInfo(m.V, m.HostVersion, m.EngineBuildId, m.OsArch, m.ProcessArch,
            m.WintunVersion, m.Adapter, m.Cleaned, instance);
        Readiness = new HostReadiness.Ready(info);
        fx.Add(Log(HostLogText.Ready(info)));
    }

    /// <summary>交付消息; stopped 记下要落的 Down 原因并停写。</summary>
    private void OnServiceMessage(HostMessage body, List<Effect> fx)
    {
        // Delivery comes first, so the stopped message itself still reaches the consumer.
        fx.Add(new Effect.Deliver(new HostInbound.Message(instance, body)));
        switch (body)
        {
            // Only these two causes set stopTo; a HostStopped with any other cause is delivered
            // without stopping anything.
            case HostStopped s when s.Cause == "service_stopping":
                stopTo = HostNotReadyReason.ServiceStopped;
                break;
            case HostStopped s when s.Cause == "session_inactive":
                stopTo = HostNotReadyReason.OtherSession;
                break;
        }
        // stopTo stays set until the next BeginLink, and brokenWait turns a second stopped message
        // into a no-op.
        if (stopTo != null && !brokenWait)
        {
            StopWriting(fx);
        }
    }

    /// <summary>停写: 不再往里写, 但继续读, 排空窗口到点再收尾。</summary>
    private void StopWriting(List<Effect> fx)
    {
        // Current stays Ready, so the remaining messages are still delivered, while CanSend turns
        // false and Readiness shows Preparing.
        brokenWait = true;
        SetPreparing();
        drainToken = Schedule(HostTimeouts.StdoutDrainAfterExit, fx);
    }

    /// <summary>收尾这条连接: 收到过 stopped 就进 Down, 否则退避。</summary>
    private void EndLink(string why, List<Effect> fx)
    {
        // Example: after a service_stopping message, end of stream gives loss kind Framed and
        // Down(ServiceStopped); the same end without a stopped message is Crashed and backs off.
        HostNotReadyReason? drainTo = stopTo;
        CloseLink(drainTo != null ? HostLossKind.Framed : HostLossKind.Crashed, fx);
        if (drainTo is { } to)
        {
            GoDown(to, "stopped 事件", null, fx);
        }
        else
        {
            Retreat(why, grant: false, fx);
        }
    }

    /// <summary>收掉这次连接: 握过手才发 Lose, 连接总要放掉。</summary>
    private void CloseLink(HostLossKind kind, List<Effect> fx)
    {
        // Zeroing the hello and drain tokens voids their pending timers; Lose carries -1 as its
        // exit code, and Release is emitted whether or not the handshake finished.
        alive = false;
        brokenWait = false;
        helloToken = 0;
        drainToken = 0;
        if (announced)
        {
            fx.Add(new Effect.Lose(instance, -1, kind));
        }
        fx.Add(new Effect.Release(instance));
    }

    /// <summary>
    /// Retreat closes nothing itself, so callers close a live link first; when the policy refuses
    /// another attempt, the machine goes Down with ServiceCannotStart and an incident.
    /// </summary>
    private void Retreat(string why, bool grant, List<Effect> fx)
    {
        fx.Add(Log("服务形态退避: " + why));
        if (restart.Next(monotonicMs()) is RestartDecision.After after)
        {
            Current = State.Backoff;
            SetPreparing();
            backoffMayStart = grant;
            backoffToken = Schedule(after.Delay, fx);
        }
        else
        {
            GoDown(HostNotReadyReason.ServiceCannotStart,
                "自动重拉在窗口内用满: " + why, HostIncidentKind.ServiceCannotStart, fx);
        }
    }

    private void BeginLink(bool mayStart, bool tapped, List<Effect> fx)
    {
        // The new instance number makes every result, message and timer of the previous link
        // stale; the per-link flags and tokens are reset so nothing carries over.
        instance++;
        alive = false;
        announced = false;
        brokenWait = false;
        stopTo = null;
        helloToken = 0;
        drainToken = 0;
        backoffToken = 0;
        linkMayStart = mayStart;
        linkTapped = tapped;
        Current = State.Linking;
        SetPreparing();
        fx.Add(new Effect.Link(instance, MayStartService: mayStart));
    }

    private void GoDown(HostNotReadyReason reason, string detail, HostIncidentKind? incident,
        List<Effect> fx)
    {
        // GoDown leaves alive as it is; every caller has either closed the link or never had a
        // live one.
        Current = State.Down;
        Readiness = new HostReadiness.NotReady(reason, detail);
        fx.Add(Log("服务形态进 Down(" + reason + "): " + detail));
        if (incident != null)
        {
            fx.Add(new Effect.Incident((HostIncidentKind)incident, detail));
        }
    }

    private long Schedule(TimeSpan delay, List<Effect> fx)
    {
        // Because of the pre-increment, the first token is 1 and 0 stays reserved for "cleared".
        long token = ++nextToken;
        fx.Add(new Effect.Schedule(token, delay));
        return token;
    }

    private static Effect.Log Log(string text) => new Effect.Log(text);
}
