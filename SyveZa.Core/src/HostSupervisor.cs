/*
 * Runs one host process, or one service connection, through HostSupervisorMachine. Public calls,
 * timers and background loops become machine events; Post has one caller at a time drain the
 * queue. Process hands each event to machine.Handle under gate and carries out the returned
 * effects in order. Each host instance gets a Slot keyed by its instance number, and that slot's
 * write, read and exit loops post results back as further events. Readiness is mirrored into a
 * field plus a replaceable TaskCompletionSource so waiters wake on each change. Query and diag
 * requests are registered under the same lock as their writes, so replies and losses can find
 * them.
 */
namespace SyveZa.Core;

using System.Globalization;
using System.Threading.Channels;

/// <summary>
/// gate guards machine, slots, tracker, diagWaiters, diagNext, link and readinessChanged; queueGate
/// guards only the event queue and the draining flag, so posting never waits on a running effect
/// batch.
/// </summary>
public sealed class HostSupervisor : IHostLink, IHostDiagnostics
{
    private readonly IHostLauncher launcher;
    private readonly IStaleHostKiller staleKiller;
    private readonly IHostSettings settings;
    private readonly IScheduler scheduler;
    private readonly IHostLogSink log;
    private readonly IHostIncidentSink incidents;
    private readonly string uiVersion;
    private readonly int uiPid;
    private readonly HostSupervisorMachine machine;
    private readonly ServiceForm serviceForm;

    /// <summary>
    /// True while one thread is inside Post's drain loop; any other Post just enqueues and returns.
    /// </summary>
    private bool draining;
    /// <summary>
    /// Volatile because Readiness reads it without a lock; writes happen only through SetReadiness
    /// under gate.
    /// </summary>
    private volatile HostReadiness readiness;
    /// <summary>
    /// Last machine readiness object already published, compared by reference in Process; it lets
    /// RequestManualStart publish its own value without the machine having changed.
    /// </summary>
    private HostReadiness lastMachineReadiness;
    private readonly HostQueryTracker tracker = new HostQueryTracker();
    /// <summary>
    /// Counter behind diag request ids "d1", "d2" and so on, advanced under gate.
    /// </summary>
    private long diagNext;
    /// <summary>
    /// Latest service connect attempt; AbandonLink acts on it only when the instance number
    /// matches.
    /// </summary>
    private LinkRun? link;

    /// <summary>
    /// Run writes here only while holding gate, which keeps the single-writer option true.
    /// </summary>
    private readonly Channel<HostInbound> inbound = Channel.CreateUnbounded<HostInbound>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    private readonly object gate = new();
    private readonly object queueGate = new();
    private readonly Queue<HostSupervisorMachine.Event> queue = new();
    private readonly Dictionary<long, Slot> slots = [];
    /// <summary>
    /// Completed by the Completed effect; both shutdown methods await it.
    /// </summary>
    private readonly TaskCompletionSource completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled on Completed, which stops any stale-host kill still running.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Replaced on every readiness change; a waiter captures the current one and is woken when it
    /// is swapped out.
    /// </summary>
    private TaskCompletionSource readinessChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Dictionary<string, DiagWaiter> diagWaiters =
        new(StringComparer.Ordinal);

    public HostSupervisor(
        IHostLauncher launcher,
        IStaleHostKiller staleKiller,
        IHostSettings settings,
        IClock clock,
        IScheduler scheduler,
        IHostLogSink log,
        IHostIncidentSink incidents,
        string uiVersion,
        int uiPid,
        PipeStats? stats = null,
        ServiceForm? serviceForm = null)
    {
        // clock is only captured by the machine's time lambda, not stored, so it is checked on its
        // own.
        ArgumentNullException.ThrowIfNull(clock);
        this.launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        this.staleKiller = staleKiller ?? throw new ArgumentNullException(nameof(staleKiller));
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.incidents = incidents ?? throw new ArgumentNullException(nameof(incidents));
        this.uiVersion = uiVersion ?? throw new ArgumentNullException(nameof(uiVersion));
        this.uiPid = uiPid;
        Stats = stats ?? new PipeStats();
        this.serviceForm = serviceForm;
        // The clock is read lazily through the lambda, so the machine sees current monotonic time
        // on each call.
        machine = serviceForm is null
            ? new HostSupervisorMachine(settings.AdapterReadySeen, HostRestartPolicy.Default, () => clock.MonotonicMs)
            : new HostSupervisorMachine(settings.AdapterReadySeen, HostRestartPolicy.ForService, () => clock.MonotonicMs, serviceForm: true);
        // Both start from the same object, so the first Process does not see a spurious change.
        readiness = machine.Readiness;
        lastMachineReadiness = machine.Readiness;
    }

    public PipeStats Stats { get; }
    public HostReadiness Readiness => readiness;
    public ChannelReader<HostInbound> Inbound => inbound.Reader;

    public HostSupervisorMachine.State State
    {
        // Read under gate because the machine is mutated only inside Process, which holds gate.
        get { lock (gate) return machine.Current; }
    }

    /// <summary>
    /// What Start leads to (cleanup, stale kill, launch or link) is decided by the machine's
    /// effects.
    /// </summary>
    public void Start() => Post(new HostSupervisorMachine.Event.Start());

    // 就绪、定局的不就绪或到点都返回, 等待方不会被卡死
    public async Task<HostReadiness> WaitReadyAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Completed by the timer or cancelled through ct; either way the loop sees IsCompleted and
        // exits.
        var expired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The timer handle is disposed on return, so a late firing after an early settle has no
        // waiter to affect.
        using var timerDone = scheduler.Schedule(timeout, () => expired.TrySetResult());
        using var reg = ct.Register(() => expired.TrySetCanceled(ct));
        while (true)
        {
            Task change;
            HostReadiness now;
            // Value and task are read together under gate; a change after this read completes the
            // captured task, so no wake-up is lost.
            lock (gate) { now = readiness; change = readinessChanged.Task; }
            // Example: timeout passes while Preparing, and the caller gets NotReady Preparing back
            // rather than an exception.
            if (IsSettled(now) || expired.Task.IsCompleted)
            {
                // When expiry came from ct rather than the timer, this throws instead of
                // returning.
                ct.ThrowIfCancellationRequested();
                return now;
            }
            await Task.WhenAny(change, expired.Task).ConfigureAwait(false);
        }
    }

    public bool TrySend(HostCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        // 握手是管道首行, 由本层独占
        if (command is HostHello) return false;

        // 格式化在这里而不是写线程: 一条过长的命令当场拒掉并只报一次事件
        var encoded = PipeCodec.EncodeCommand(command);
        // An oversized HostConnect is refused silently; every other oversized command is reported
        // once.
        if (encoded.TooLong)
        {
            if (command is not HostConnect)
                incidents.Report(HostIncidentKind.PipeProtocolViolation,
                    $"{command.GetType().Name} {encoded.Bytes.Length} 字节");
            return false;
        }
        // Writes only to the current instance's slot; an unbounded channel refuses TryWrite only
        // once its writer is completed, as after CloseInput or Release.
        lock (gate)
            return machine.CanSend && slots.TryGetValue(machine.Instance, out var s)
                && s.Writes.Writer.TryWrite(encoded.Bytes);
    }

    // 登记在飞并写出, 返回请求 id; 不能发送、过长或写不进时返回 null
    public string? TrySendQuery(HostQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        // 登记与写丢同一把锁: 都没有真正发出去就不该有人等着配对一个
        // 永远不会来的答复
        lock (gate)
        {
            if (!machine.CanSend || !slots.TryGetValue(machine.Instance, out var s)) return null;

            // The id must exist before encoding because it is embedded in the query line.
            var reqId = tracker.Register(machine.Instance, query.Kind);
            var encoded = PipeCodec.EncodeQuery(query, reqId);
            if (encoded.TooLong || !s.Writes.Writer.TryWrite(encoded.Bytes))
            {
                // Unregisters at once, so a failed send leaves nothing for ComposeLoss or a reply
                // to match.
                tracker.Complete(reqId);
                if (encoded.TooLong)
                    incidents.Report(HostIncidentKind.PipeProtocolViolation,
                        $"{query.Kind} {encoded.Bytes.Length} 字节");
                return null;
            }
            return reqId;
        }
    }

    // 经当下宿主管道发 diag 并等回包; 不能发送、到点、取消或宿主失联时得 null
    public async Task<HostDiagResult?> QueryDiagnosticsAsync(TimeSpan timeout, CancellationToken ct)
    {
        DiagWaiter waiter;
        string reqId;

        // 登记与写入在同一把锁里: 回包不会先于登记到达
        lock (gate)
        {
            if (!machine.CanSend || !slots.TryGetValue(machine.Instance, out var s)) return null;

            ++diagNext;
            reqId = "d" + diagNext.ToString(CultureInfo.InvariantCulture);
            var encoded = PipeCodec.EncodeDiag(reqId);
            // An oversized diag line returns null without registering or reporting an incident.
            if (encoded.TooLong) return null;

            waiter = new DiagWaiter(machine.Instance,
                new TaskCompletionSource<HostDiagResult?>(TaskCreationOptions.RunContinuationsAsynchronously));
            diagWaiters.Add(reqId, waiter);
            if (!s.Writes.Writer.TryWrite(encoded.Bytes))
            {
                diagWaiters.Remove(reqId);
                return null;
            }
        }

        try
        {
            // Timeout and cancellation both resolve to null rather than throwing; a reply arrives
            // through CompleteDiag, and host loss or shutdown arrives through FailDiag.
            using (scheduler.Schedule(timeout, () => waiter.Done.TrySetResult(null)))
            using (ct.Register(() => waiter.Done.TrySetResult(null)))
                return await waiter.Done.Task.ConfigureAwait(false);
        }
        finally
        {
            // 到点 / 取消不再匹配的 req_id: 迟到的回包落「不在在飞里」分支丢掉
            lock (gate) diagWaiters.Remove(reqId);
        }
    }

    /// <summary>
    /// A null reason is posted as an empty string.
    /// </summary>
    public void Recycle(string reason) => Post(new HostSupervisorMachine.Event.Recycle(reason ?? string.Empty));

    public void RequestManualStart()
    {
        // Publishes Preparing straight away, so WaitReadyAsync does not return an earlier settled
        // NotReady; if the machine's readiness object stays the same afterwards, Process does not
        // overwrite it.
        lock (gate)
            if (machine.Current == HostSupervisorMachine.State.Down)
                SetReadiness(new HostReadiness.NotReady(HostNotReadyReason.Preparing));
        Post(new HostSupervisorMachine.Event.ManualStart());
    }

    public async Task ShutdownAsync(CancellationToken ct)
    {
        // ct only cancels this wait; the posted shutdown still runs.
        Post(new HostSupervisorMachine.Event.Shutdown(SessionEnding: false));
        await completed.Task.WaitAsync(ct).ConfigureAwait(false);
    }

    public async Task SessionEndingAsync(CancellationToken ct)
    {
        Post(new HostSupervisorMachine.Event.Shutdown(SessionEnding: true));
        await completed.Task.WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Final outcomes that end WaitReadyAsync; any other NotReady reason, such as Preparing, keeps
    /// it waiting.
    /// </summary>
    private static bool IsSettled(HostReadiness r) => r is HostReadiness.Ready
        or HostReadiness.NotReady { Reason: HostNotReadyReason.CrashLoop
            or HostNotReadyReason.HostMissing or HostNotReadyReason.TakenOver
            or HostNotReadyReason.Incompatible or HostNotReadyReason.ShuttingDown }
        or HostReadiness.NotReady { Reason: HostNotReadyReason.ServiceMissing
            or HostNotReadyReason.ServiceStopped or HostNotReadyReason.ServiceCannotStart
            or HostNotReadyReason.PipeUntrusted or HostNotReadyReason.OtherSession
            or HostNotReadyReason.UiUntrusted };

    // 入队列与取出互斥: 只有一个调用方在排空队列
    private void Post(HostSupervisorMachine.Event e)
    {
        lock (queueGate)
        {
            queue.Enqueue(e);
            // Another thread is draining and will pick this event up.
            if (draining) return;
            draining = true;
        }
        // The drainer keeps going until the queue is empty, including events other threads post or
        // effects append meanwhile.
        while (true)
        {
            HostSupervisorMachine.Event next;
            lock (queueGate)
            {
                // Clearing draining inside the same lock as the empty check means an event
                // enqueued right after will start a new drain.
                if (queue.Count == 0) { draining = false; break; }
                next = queue.Dequeue();
            }
            // A throw is logged and draining continues; effects after the failing one in that
            // batch, and that batch's readiness publication, are skipped.
            try { Process(next); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                log.Note("看护处理 " + next.GetType().Name + " 出错: "
                    + ex.GetType().Name + " " + ex.Message);
            }
        }
    }

    // 副作用按状态机给出的顺序派发, 整段在同一把锁里跑完
    private void Process(HostSupervisorMachine.Event e)
    {
        lock (gate)
        {
            foreach (var effect in machine.Handle(e)) Run(effect);
            // Reference comparison: only a new readiness object from the machine is published.
            if (!ReferenceEquals(machine.Readiness, lastMachineReadiness))
            {
                lastMachineReadiness = machine.Readiness;
                SetReadiness(machine.Readiness);
            }
        }
    }

    // 换值并换 TCS: 之后才来的等待方等下一次变化
    private void SetReadiness(HostReadiness next)
    {
        // Publishing the same object again wakes nobody.
        if (ReferenceEquals(next, readiness)) return;
        readiness = next;
        var old = readinessChanged;
        readinessChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The old task is completed after the swap; its continuations run asynchronously, so
        // waiters do not run inside gate.
        old.TrySetResult();
    }

    private void Run(HostSupervisorMachine.Effect effect)
    {
        switch (effect)
        {
            // Started without awaiting; the outcome returns later as a posted event.
            case HostSupervisorMachine.Effect.RunCleanup: _ = RunCleanupAsync(); break;
            case HostSupervisorMachine.Effect.KillStale: _ = KillStaleAsync(); break;
            case HostSupervisorMachine.Effect.StartStdio s: StartStdio(s.Instance); break;
            case HostSupervisorMachine.Effect.SendHello h:
                // The hello goes through the same write queue as everything else; for the service
                // form the loops start here on the first hello, with a null ReadLoop meaning not
                // yet started.
                if (slots.TryGetValue(h.Instance, out var sh))
                {
                    // 服务形态的读写循环在握手时才起
                    if (serviceForm is not null && sh.ReadLoop is null) StartLoops(sh);
                    sh.Writes.Writer.TryWrite(PipeCodec.EncodeCommand(
                        new HostHello(HostSupervisorMachine.ProtocolVersion, uiVersion, uiPid)).Bytes);
                }
                break;
            // Matches only in service form; without one, a Link effect falls to default and
            // throws.
            case HostSupervisorMachine.Effect.Link l
                when serviceForm is { } form:
                StartLink(form.Launcher, l.Instance, l.MayStartService);
                break;
            case HostSupervisorMachine.Effect.CancelLink c: AbandonLink(c.Instance); break;
            case HostSupervisorMachine.Effect.Schedule sc:
            {
                var token = sc.Token;
                // The timer fires on the scheduler's side and comes back through Post carrying the
                // same token.
                scheduler.Schedule(sc.Delay, () => Post(new HostSupervisorMachine.Event.Timer(token)));
                break;
            }
            case HostSupervisorMachine.Effect.CloseInput ci:
                if (slots.TryGetValue(ci.Instance, out var sci))
                    sci.Writes.Writer.TryComplete();
                break;
            case HostSupervisorMachine.Effect.Kill k:
                if (slots.TryGetValue(k.Instance, out var sk))
                {
                    // Kill failures are only logged; exit is still observed through
                    // WatchExitAsync.
                    try { sk.Control.Kill(); }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        log.Note("结束宿主进程出错: " + ex.GetType().Name + " " + ex.Message);
                    }
                }
                break;
            case HostSupervisorMachine.Effect.Deliver d:
                // diag 回包直接交给等待方, 不进入站通道
                if (d.Item is HostInbound.Message { Body: HostDiagResult diag })
                {
                    // Diag replies never reach the inbound channel.
                    CompleteDiag(diag);
                    break;
                }

                // 回包对不上在飞的请求: 记一笔后照常送达
                if (d.Item is HostInbound.Message { Body: HostProbeResult probe }
                    && !tracker.Complete(probe.ReqId))
                    log.Note("probe_result 的 req_id 不在在飞里: " + probe.ReqId);
                if (d.Item is HostInbound.Message { Body: HostBaselineResult baseline }
                    && !tracker.Complete(baseline.ReqId))
                    log.Note("baseline_result 的 req_id 不在在飞里: " + baseline.ReqId);
                // Probe and baseline results are delivered even when their id was not in flight.
                inbound.Writer.TryWrite(d.Item);
                break;
            case HostSupervisorMachine.Effect.DropEarly:
                Stats.CountEarly();
                break;
            case HostSupervisorMachine.Effect.Lose lo:
                // 该实例的诊断等待方以 null 结案
                FailDiag(lo.Instance);
                // 在飞的请求按丢失合成结果送进入站通道
                foreach (var byLoss in tracker.ComposeLoss(lo.Instance, lo.ExitCode, lo.Kind))
                    inbound.Writer.TryWrite(byLoss);
                break;
            case HostSupervisorMachine.Effect.Release r:
                // Disposal is not awaited; it completes the write queue, cancels the loops and
                // disposes the channel.
                if (slots.Remove(r.Instance, out var sr))
                    _ = sr.DisposeAsync();
                break;
            case HostSupervisorMachine.Effect.MarkAdapterSeen:
                settings.MarkAdapterReadySeen();
                break;
            case HostSupervisorMachine.Effect.Incident i: incidents.Report(i.Kind, i.Detail); break;
            case HostSupervisorMachine.Effect.Log l2: log.Note(l2.Text); break;
            case HostSupervisorMachine.Effect.RunDetachedCleanup: _ = RunDetachedCleanupAsync(); break;
            // Order: diag waiters get null, inbound readers see completion, the stale kill is
            // cancelled, then the shutdown awaiters resume.
            case HostSupervisorMachine.Effect.Completed: FailDiag(); inbound.Writer.TryComplete(); lifetime.Cancel(); completed.TrySetResult(); break;
            default: throw new InvalidOperationException("不认得的副作用 " + effect.GetType().Name);
        }
    }

    private async Task RunCleanupAsync()
    {
        HostSupervisorMachine.Event e;
        try
        {
            var outcome = await launcher.RunCleanupAsync(CancellationToken.None).ConfigureAwait(false);
            // An abandoned cleanup posts no event at all.
            if (outcome.Abandoned) { log.Note("--cleanup 没等到结果"); return; }
            // A start error becomes LaunchFailed; otherwise the exit code, timeout flag and report
            // go to the machine.
            e = outcome.StartError is null
                ? new HostSupervisorMachine.Event.CleanupExited(outcome.ExitCode, outcome.TimedOut, outcome.Report)
                : new HostSupervisorMachine.Event.LaunchFailed(outcome.StartError);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A throwing launcher is treated as a failed launch, so the machine always hears back.
            e = new HostSupervisorMachine.Event.LaunchFailed("--cleanup: " + ex.GetType().Name + " " + ex.Message);
        }
        Post(e);
    }

    private async Task RunDetachedCleanupAsync()
    {
        try
        {
            var outcome = await launcher.RunCleanupAsync(CancellationToken.None).ConfigureAwait(false);
            // Only logs: this cleanup posts no event to the machine.
            log.Note(outcome.StartError ?? "关停后的 --cleanup 退出 " + HostExitPolicy.Hex(outcome.ExitCode));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Note("关停后的 --cleanup 出错: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    private async Task KillStaleAsync()
    {
        try { await staleKiller.KillStaleAsync(null, lifetime.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Note("收旧宿主出错: " + ex.GetType().Name + " " + ex.Message);
        }
        // StaleKilled is posted even after failure or cancellation, so the machine is never left
        // waiting.
        Post(new HostSupervisorMachine.Event.StaleKilled());
    }

    private void StartStdio(long k)
    {
        HostStartResult started;
        // A throwing launcher is folded into Failed so both outcomes take the same path.
        try { started = launcher.StartStdio(k); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            started = new HostStartResult.Failed(ex.GetType().Name + " " + ex.Message);
        }
        switch (started)
        {
            case HostStartResult.Started s:
            {
                var slot = new Slot(k, s.Channel, s.Control);
                // The slot is registered before the loops start, so events they post find it.
                slots[k] = slot;
                StartLoops(slot);
                // Run only ever executes inside a drain, so appending is enough; Spawned is
                // handled after the rest of this event's effects.
                QueueAfterCurrent(new HostSupervisorMachine.Event.Spawned(k));
                break;
            }
            case HostStartResult.Failed f:
                QueueAfterCurrent(new HostSupervisorMachine.Event.LaunchFailed(f.Error, f.NativeErrorCode));
                break;
        }
    }

    // 在派发中途入队尾, 由当前排空循环接着处理
    private void QueueAfterCurrent(HostSupervisorMachine.Event e)
    {
        lock (queueGate) queue.Enqueue(e);
    }

    private void StartLoops(Slot slot)
    {
        slot.WriteLoop = Task.Run(() => WriteLoopAsync(slot));
        slot.ReadLoop = Task.Run(() => ReadLoopAsync(slot));
        // Called directly rather than through Task.Run; it runs synchronously up to its first
        // await on the exit task.
        slot.ExitWatch = WatchExitAsync(slot);
    }

    private void StartLink(IServiceHostLauncher connector, long k, bool mayStart)
    {
        var run = new LinkRun(k);
        // Replacing link makes any earlier attempt unreachable for AbandonLink.
        link = run;

        // 外壳兜底看门: 连接器迟迟不交回时按起不来投回
        run.ArmGuard(scheduler.Schedule(HostTimeouts.ServiceLinkGuard, () => GuardFired(run)));
        // Connecting runs on the thread pool so the drain under gate is not held up.
        _ = Task.Run(() => LinkAsync(connector, run, mayStart));
    }

    private void AbandonLink(long k)
    {
        var run = link;
        if (run is not null && run.Instance == k)
        {
            // 拆看门并取消这一趟
            run.DisarmGuard();
            _ = run.Cts.CancelAsync();
        }
    }

    private async Task LinkAsync(IServiceHostLauncher connector, LinkRun run, bool mayStart)
    {
        ServiceConnectResult result;
        try
        {
            result = await connector.ConnectAsync(run.Instance, mayStart, run.Cts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (run.Cts.IsCancellationRequested)
        {
            // 趟被弃: 丢弃结果
            run.DisarmGuard();
            log.Note("服务连接第 " + run.Instance.ToString(CultureInfo.InvariantCulture) + " 趟已取消, 不投结果");
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            result = new ServiceConnectResult.ScmUnavailable(
                "连接器抛出 " + ex.GetType().Name);
        }

        run.DisarmGuard();
        HandOver(run, result);
    }

    // 连接结果在这里登记成 Slot 并投进看护队列; 与看门抢先, 输家关掉自己连上的管道
    private void HandOver(LinkRun run, ServiceConnectResult result)
    {
        var k = run.Instance;
        // Exactly one of HandOver and GuardFired wins. Example: the guard fires first and posts
        // CannotStart; a Connected that arrives later loses here and its channel is closed.
        var won = run.TryClaim();
        if (result is ServiceConnectResult.Connected connected)
        {
            var registered = false;
            if (won)
                lock (gate)
                {
                    // Also refuses when a slot already exists under this number, so a live slot is
                    // never overwritten.
                    registered = !slots.ContainsKey(k);
                    if (registered) slots[k] = new Slot(k, connected.Channel, connected.Control);
                }
            if (!registered)
            {
                log.Note("服务连接第 " + k.ToString(CultureInfo.InvariantCulture)
                    + " 趟已投过结果或号下已有 Slot, 连上的管道当场关掉不投");
                _ = CloseQuietlyAsync(connected.Channel);
                return;
            }
        }
        else if (!won)
        {
            log.Note("服务连接第 " + k.ToString(CultureInfo.InvariantCulture)
                + " 趟已投过结果, 后到的 " + result.GetType().Name + " 丢掉");
            return;
        }

        // A gate rejection gets its own event; every other result goes in as LinkResult.
        Post(result is ServiceConnectResult.GateRejected g
            ? new HostSupervisorMachine.Event.GateRejected(k, g.Reason)
            : new HostSupervisorMachine.Event.LinkResult(k, result));
    }

    private void GuardFired(LinkRun run)
    {
        // Losing the claim means HandOver already posted a result.
        if (!run.TryClaim()) return;
        // Cancelling makes a late connector return through the cancelled branch, and its result is
        // dropped.
        _ = run.Cts.CancelAsync();
        log.Note("服务连接第 " + run.Instance.ToString(CultureInfo.InvariantCulture)
            + " 趟到外壳兜底时限还没交回, 取消并按起不来投回");
        Post(new HostSupervisorMachine.Event.LinkResult(run.Instance,
            new ServiceConnectResult.CannotStart("外壳兜底看门到点, 连接器没交回")));
    }

    private async Task CloseQuietlyAsync(IHostChannel channel)
    {
        try { await channel.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Note("关掉不登记的服务管道出错: " + ex.GetType().Name);
        }
    }

    private async Task WriteLoopAsync(Slot slot)
    {
        try
        {
            // Ends when the write queue is completed and drained, or when the slot's Cts is
            // cancelled.
            await foreach (var line in slot.Writes.Reader.ReadAllAsync(slot.Cts.Token).ConfigureAwait(false))
            {
                if (!await slot.Channel.TryWriteLineAsync(line, slot.Cts.Token).ConfigureAwait(false))
                {
                    // A failed write stops the loop without closing input; the machine decides
                    // what follows.
                    Post(new HostSupervisorMachine.Event.ChannelBroken(slot.Instance, "TryWriteLineAsync 回 false"));
                    return;
                }
            }

            // 写端完成后关掉输入
            await slot.Channel.CloseInputAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* 被停或被弃 */ }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Post(new HostSupervisorMachine.Event.ChannelBroken(slot.Instance, ex.GetType().Name));
        }
    }

    private async Task ReadLoopAsync(Slot slot)
    {
        try
        {
            await foreach (var bytes in slot.Channel.ReadLinesAsync(slot.Cts.Token).ConfigureAwait(false))
            {
                var decoded = PipeCodec.DecodeHostLine(bytes.Span);
                switch (decoded.Status)
                {
                    case PipeCodec.LineStatus.Ok:
                        // HelloOk gets its own event; GateRejected is special only in service form
                        // and is otherwise passed on as an ordinary message.
                        if (decoded.Message is HostHelloOk hello)
                            Post(new HostSupervisorMachine.Event.HelloOk(slot.Instance, hello));
                        else if (serviceForm is not null && decoded.Message is HostGateRejected rej)
                            Post(new HostSupervisorMachine.Event.GateRejected(slot.Instance, rej.Reason));
                        else
                            Post(new HostSupervisorMachine.Event.Message(slot.Instance, decoded.Message!));
                        break;
                    case PipeCodec.LineStatus.Unknown:
                        // Unknown message types are counted and dropped without logging.
                        Stats.CountUnknown(decoded.Type);
                        break;
                    default:
                        Stats.CountInvalid();
                        log.Note("宿主实例 " + slot.Instance.ToString(CultureInfo.InvariantCulture)
                            + " 的一行不合格丢掉: type=" + PipeCodec.SanitizeType(decoded.Type) + " " + decoded.Reason);
                        break;
                }
            }
        }
        catch (OperationCanceledException) { /* 被停或被弃 */ }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Note("宿主实例 " + slot.Instance.ToString(CultureInfo.InvariantCulture)
                + " 读 stdout 出错: " + ex.GetType().Name);
        }
        // StdoutEnded is posted on every exit path, including cancellation and read errors.
        Post(new HostSupervisorMachine.Event.StdoutEnded(slot.Instance));
    }

    private async Task WatchExitAsync(Slot slot)
    {
        int code;
        try { code = await slot.Channel.Exited.ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // 取退出码报错时退出码作 -1 继续
            log.Note("宿主实例 " + slot.Instance.ToString(CultureInfo.InvariantCulture)
                + " 取退出码出错: " + ex.GetType().Name);
            // Example: a throwing exit task still yields ProcessExited with code -1, so the
            // machine always learns of the exit.
            code = -1;
        }
        Post(new HostSupervisorMachine.Event.ProcessExited(slot.Instance, code));
    }

    // 把 waiter 从在飞里取走再交结果; 已被到点或取消取走的落「不在在飞里」分支
    private void CompleteDiag(HostDiagResult result)
    {
        // Runs under gate from Run, and so is serialized with registration and the finally in
        // QueryDiagnosticsAsync.
        if (diagWaiters.Remove(result.ReqId, out var waiter)) waiter.Done.TrySetResult(result);
        else log.Note("diag_result 的 req_id 不在在飞里: " + result.ReqId);
    }

    // 宿主失联或关停: 把对应实例 (或全部) 的诊断等待方以 null 结案
    private void FailDiag(long? instance = null)
    {
        // 遍历时不能改字典: 先收集再移除
        List<string>? ours = null;
        foreach (var (reqId, waiter) in diagWaiters)
            if (instance is not { } k || waiter.Instance == k) (ours ??= []).Add(reqId);
        foreach (var reqId in ours ?? [])
            if (diagWaiters.Remove(reqId, out var waiter)) waiter.Done.TrySetResult(null);
    }

    /// <summary>
    /// Instance ties a waiter to the host it was sent to, so FailDiag can end only that host's
    /// waiters.
    /// </summary>
    private sealed record DiagWaiter(long Instance, TaskCompletionSource<HostDiagResult?> Done);

    // 一个宿主实例的管道与读写循环
    private sealed class Slot(long instance, IHostChannel channel, IHostProcessControl control)
        : IAsyncDisposable
    {
        public long Instance { get; } = instance;
        public IHostChannel Channel { get; } = channel;
        public IHostProcessControl Control { get; } = control;
        /// <summary>
        /// Many writers (commands, queries, hello) feed it; only WriteLoop reads it.
        /// </summary>
        public Channel<byte[]> Writes { get; } = System.Threading.Channels.Channel.CreateUnbounded<byte[]>(
            new UnboundedChannelOptions { SingleReader = true });
        /// <summary>
        /// Cancelling it stops both loops; the exit watch is not tied to it.
        /// </summary>
        public CancellationTokenSource Cts { get; } = new();
        public Task? WriteLoop { get; set; }
        public Task? ReadLoop { get; set; }
        public Task? ExitWatch { get; set; }

        public async ValueTask DisposeAsync()
        {
            // Completing writes first makes further TrySend or query calls on this slot fail
            // straight away.
            Writes.Writer.TryComplete();
            await Cts.CancelAsync().ConfigureAwait(false);
            try { await Channel.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* 进程与管道里抛过则吃掉 */ }
        }
    }

    private sealed class LinkRun
    {
        /// <summary>
        /// 0 until the first TryClaim, then 1 for good.
        /// </summary>
        private int claimed;
        private IDisposable? guard;

        public LinkRun(long instance) => Instance = instance;

        public long Instance { get; }

        // 两条线的仲裁: 谁先到谁投结果, 输家掉头
        public bool TryClaim() => Interlocked.Exchange(ref claimed, 1) == 0;

        public void ArmGuard(IDisposable handle) => Volatile.Write(ref guard, handle);

        /// <summary>
        /// Exchange hands the handle to only one caller, so the guard is disposed at most once even
        /// when LinkAsync and AbandonLink both disarm.
        /// </summary>
        public void DisarmGuard() => Interlocked.Exchange(ref guard, null)?.Dispose();

        public CancellationTokenSource Cts { get; } = new();
    }
}
