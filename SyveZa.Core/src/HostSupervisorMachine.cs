/*
 * Runs the supervisor as a pure state machine: the shell feeds it Events and performs the Effects
 * it returns. In stdio form a start first runs a cleanup pass, which the cleanup policy may repeat
 * or precede with a stale kill, up to MaxCleanupRuns passes. It then spawns a host, sends hello
 * and waits for a hello_ok with the right version to reach Ready. An instance is finished once
 * both its exit and the end of its stdout are seen, or when a drain timer expires after the exit.
 * Finish then asks HostExitPolicy whether to restart, clean up first, go Down or complete. When
 * serviceForm is set, every event goes to HandleService instead.
 */
namespace SyveZa.Core;

using System.Globalization;
using System.Linq;

/// <summary>
/// 宿主子进程的状态机, 有两种形态:
/// stdio 形态自己起宿主进程(先跑 --cleanup, 再起 --stdio);
/// 服务形态经连接器连上服务的管道(见 HostSupervisor.Service.cs)。
/// 事件带实例号(晚到的条目由这个挡掉), 副作用经 Effect 交回壳层。时限全在
/// 这里, 壳层只会转发 Timer。
/// </summary>
public sealed partial class HostSupervisorMachine
{
    /// <summary>
    /// The limit is checked before each extra pass and counts reruns after a stale kill too; for
    /// example, after pass 3 any further RunAgain verdict is ignored.
    /// </summary>
    private const int MaxCleanupRuns = 3;
    /// <summary>
    /// The only hello_ok version either form accepts; any other version leads to Incompatible.
    /// </summary>
    internal const int ProtocolVersion = 1;

    /// <summary>
    /// Only the service form uses Linking; only the stdio form uses Cleaning, Recycling and
    /// ShuttingDown.
    /// </summary>
    public enum State { NotStarted, Cleaning, Spawning, Ready, Recycling, Backoff, Down, Incompatible, ShuttingDown, Exited, Linking }

    public abstract record Event
    {
        /// <summary>
        /// The private constructor closes the hierarchy, so only the nested records are events, and
        /// the switches treat any other subtype as an error.
        /// </summary>
        private Event() { }
        public sealed record Start : Event;
        public sealed record ManualStart : Event;
        public sealed record LinkResult(long Instance, ServiceConnectResult Result) : Event;
        public sealed record GateRejected(long Instance, string Reason) : Event;
        public sealed record CleanupExited(int ExitCode, bool TimedOut, CleanupReport Report) : Event;
        public sealed record StaleKilled : Event;
        public sealed record LaunchFailed(string Error, int? NativeErrorCode = null) : Event;
        public sealed record Spawned(long Instance) : Event;
        public sealed record HelloOk(long Instance, HostHelloOk Body) : Event;
        public sealed record Message(long Instance, HostMessage Body) : Event;
        public sealed record StdoutEnded(long Instance) : Event;
        public sealed record ChannelBroken(long Instance, string Why) : Event;
        public sealed record ProcessExited(long Instance, int ExitCode) : Event;
        /// <summary>所有时限都走这个事件, Token 用来分辨是哪一处。</summary>
        public sealed record Timer(long Token) : Event;
        /// <summary>运行中的回收; 不等于关机, 会重拉。</summary>
        public sealed record Recycle(string Reason) : Event;
        public sealed record Shutdown(bool SessionEnding) : Event;
    }

    public abstract record Effect
    {
        /// <summary>
        /// The private constructor limits effects to the nested records, which the shell can match
        /// exhaustively.
        /// </summary>
        private Effect() { }
        /// <summary>交壳层去连。</summary>
        public sealed record Link(long Instance, bool MayStartService) : Effect;
        public sealed record CancelLink(long Instance) : Effect;
        public sealed record RunCleanup : Effect;
        public sealed record KillStale : Effect;
        public sealed record StartStdio(long Instance) : Effect;
        public sealed record SendHello(long Instance) : Effect;
        public sealed record Schedule(long Token, TimeSpan Delay) : Effect;
        public sealed record CloseInput(long Instance) : Effect;
        public sealed record Kill(long Instance) : Effect;
        public sealed record Deliver(HostInbound Item) : Effect;
        public sealed record DropEarly(long Instance) : Effect;
        public sealed record Lose(long Instance, int ExitCode, HostLossKind Kind) : Effect;
        public sealed record Release(long Instance) : Effect;
        public sealed record MarkAdapterSeen : Effect;
        public sealed record Incident(HostIncidentKind Kind, string Detail) : Effect;
        public sealed record Log(string Text) : Effect;
        public sealed record RunDetachedCleanup : Effect;
        public sealed record Completed : Effect;
    }

    /// <summary>
    /// Readiness is what callers observe: it starts as Preparing and becomes Ready only after a
    /// hello_ok with the accepted version.
    /// </summary>
    public State Current { get; private set; } = State.NotStarted;
    public HostReadiness Readiness { get; private set; } = new HostReadiness.NotReady(HostNotReadyReason.Preparing);
    public long Instance => instance;
    public int CleanupRuns => cleanupRuns;
    /// <summary>只有宿主握手成功(Ready)、链路还在且没在停写时才发得出。</summary>
    public bool CanSend => Current == State.Ready && alive && !exitSeen && !brokenWait;

    /// <summary>
    /// Unlike HandleService, the stdio path may return an empty list for an event it ignores.
    /// </summary>
    public IReadOnlyList<Effect> Handle(Event e)
    {
        ArgumentNullException.ThrowIfNull(e);
        if (serviceForm)
        {
            return HandleService(e);
        }
        var fx = new List<Effect>();
        switch (e)
        {
            case Event.Start:
                // Start acts only once, from NotStarted, and begins with a fresh cleanup count.
                if (Current != State.NotStarted) break;
                cleanupRuns = 0;
                restartAfterCleanup = false;
                BeginCleanup(fx);
                break;

            case Event.CleanupExited c:
                OnCleanupExited(c, fx);
                break;

            case Event.StaleKilled:
                // Only a stale kill this machine requested resumes cleanup; the kill costs no
                // pass, but the cleanup it triggers does.
                if (Current != State.Cleaning || !killingStale) break;
                killingStale = false;
                BeginCleanup(fx);
                break;

            case Event.LaunchFailed f:
                OnLaunchFailed(f, fx);
                break;

            case Event.Spawned s:
                // The hello deadline starts only for the live current instance, and its length
                // depends on whether the adapter was seen.
                if (s.Instance != instance || Current != State.Spawning || !alive) break;
                fx.Add(new Effect.SendHello(instance));
                helloToken = Schedule(HostTimeouts.HelloDeadline(adapterSeen), fx);
                break;

            case Event.HelloOk h:
                OnHelloOk(h, fx);
                break;

            case Event.Message m:
                // Messages are delivered from a good hello_ok until the instance finishes,
                // including while recycling or shutting down; earlier ones are reported through
                // DropEarly.
                if (m.Instance == instance && alive && announced)
                {
                    fx.Add(new Effect.Deliver(new HostInbound.Message(instance, m.Body)));
                    break;
                }
                fx.Add(new Effect.DropEarly(m.Instance));
                break;

            case Event.StdoutEnded se:
                OnStdoutEnded(se, fx);
                break;

            case Event.ChannelBroken cb:
                // For the exit policy, a failed stdin write counts as a recycle; it is ignored
                // after the exit is seen or outside Spawning and Ready.
                if (cb.Instance != instance || !alive || exitSeen
                    || Current is not (State.Spawning or State.Ready) || brokenWait) break;
                origin = StdioOrigin.Recycle;
                BeginBrokenWait("写宿主 stdin 失败: " + cb.Why, fx);
                break;

            case Event.ProcessExited x:
                OnProcessExited(x, fx);
                break;

            case Event.Timer t:
                OnTimer(t.Token, fx);
                break;

            case Event.Recycle r:
                // A recycle request is honoured only for a live Ready host that isn't already
                // waiting on a broken channel; any other request is only logged.
                if (Current == State.Ready && alive && !brokenWait)
                {
                    BeginRecycle("回收: " + r.Reason, fx);
                    break;
                }
                fx.Add(Log("回收请求在 " + Current + " 里不理: " + r.Reason));
                break;

            case Event.ManualStart:
                // A manual start works only from Down; it clears the restart budget and the
                // cleanup count, but missingReported stays set.
                if (Current != State.Down) break;
                restart.Reset();
                cleanupRuns = 0;
                restartAfterCleanup = false;
                fx.Add(Log("手动重拉: 清零重拉计数, 从 --cleanup 起"));
                BeginCleanup(fx);
                break;

            case Event.Shutdown sd:
                OnShutdown(sd.SessionEnding, fx);
                break;

            default:
                throw new ArgumentException("不认得的事件 " + e.GetType().Name, nameof(e));
        }
        return fx;
    }

    private void OnCleanupExited(Event.CleanupExited c, List<Effect> fx)
    {
        // Results are ignored outside Cleaning, or while a stale kill is pending, because the
        // kill's completion starts another pass.
        if (Current != State.Cleaning || killingStale)
        {
            fx.Add(Log("--cleanup 的结果在 " + Current + " 里到, 不理"));
            return;
        }
        CleanupVerdict verdict = HostExitPolicy.ForCleanup(c.ExitCode, c.TimedOut);
        fx.Add(Log(HostLogText.Cleanup(cleanupRuns, c.ExitCode, c.TimedOut, c.Report)));
        if (verdict.LogFailedItems && c.Report is { } report && report.Failed is { Count: > 0 })
        {
            fx.Add(Log("--cleanup 失败项: " + string.Join(",", report.Failed)));
        }
        if (verdict.Incident is { } incident)
        {
            fx.Add(new Effect.Incident(incident, "--cleanup 退出 " + HostExitPolicy.Hex(c.ExitCode)));
        }
        // Another pass is allowed only while cleanupRuns is below MaxCleanupRuns; after the third
        // pass cleanupRuns is 3, both verdicts fall through and AfterCleanup proceeds anyway.
        switch (verdict.Next)
        {
            case CleanupNext.RunAgain when cleanupRuns < MaxCleanupRuns:
                BeginCleanup(fx);
                return;
            case CleanupNext.KillStaleThenRunAgain when cleanupRuns < MaxCleanupRuns:
                killingStale = true;
                fx.Add(new Effect.KillStale());
                return;
        }
        AfterCleanup(fx);
    }

    private void OnLaunchFailed(Event.LaunchFailed f, List<Effect> fx)
    {
        // A launch failure counts only while cleaning or spawning, and it goes straight to
        // Down(HostMissing) without a restart attempt.
        if (Current is not (State.Cleaning or State.Spawning)) return;
        alive = false;
        // Example: Error "x" with NativeErrorCode 2 yields "x win_err=2".
        string error = f.NativeErrorCode is { } code
            ? string.Create(CultureInfo.InvariantCulture, $"{f.Error} win_err={code}")
            : f.Error;
        fx.Add(Log("宿主起不来: " + error));
        if (!missingReported)
        {
            missingReported = true;
            fx.Add(new Effect.Incident(HostIncidentKind.HostMissing, error));
        }
        Current = State.Down;
        Readiness = new HostReadiness.NotReady(HostNotReadyReason.HostMissing, error);
    }

    private void OnHelloOk(Event.HelloOk h, List<Effect> fx)
    {
        // Only one hello_ok per instance is accepted, while Spawning and for the live current
        // instance; a late or second one is logged and dropped.
        if (h.Instance != instance || !alive || Current != State.Spawning)
        {
            fx.Add(Log(string.Create(CultureInfo.InvariantCulture,
                $"实例 {h.Instance} 的 hello_ok 在 {Current} 里到(迟到或第二条), 丢掉")));
            return;
        }
        helloToken = 0;
        HostHelloOk body = h.Body;
        // On a wrong version the process is closed off rather than killed: stdin is closed and the
        // kill timer armed, and the later Finish in Incompatible just releases it.
        if (body.V != ProtocolVersion)
        {
            string detail = string.Create(CultureInfo.InvariantCulture,
                $"hello_ok v={body.V}, 界面是 {ProtocolVersion}");
            Current = State.Incompatible;
            Readiness = new HostReadiness.NotReady(HostNotReadyReason.Incompatible, detail);
            fx.Add(new Effect.Incident(HostIncidentKind.ProtocolMismatch, detail));
            fx.Add(new Effect.CloseInput(instance));
            killToken = Schedule(HostTimeouts.CloseInputWait, fx);
            return;
        }
        // helloOkSeen goes to the exit policy, and announced makes Finish emit Lose.
        helloOkSeen = true;
        announced = true;
        Current = State.Ready;
        if (string.Equals(body.Adapter, "ready", StringComparison.Ordinal) && !adapterSeen)
        {
            adapterSeen = true;
            fx.Add(new Effect.MarkAdapterSeen());
        }
        var info = new HostInfo(body.V, body.HostVersion, body.EngineBuildId, body.OsArch, body.ProcessArch,
            body.WintunVersion, body.Adapter, body.Cleaned, instance);
        Readiness = new HostReadiness.Ready(info);
        fx.Add(Log(HostLogText.Ready(info)));
    }

    private void OnStdoutEnded(Event.StdoutEnded se, List<Effect> fx)
    {
        // End of stdout is recorded only once per live instance.
        if (se.Instance != instance || !alive || stdoutEnded) return;
        stdoutEnded = true;
        if (exitSeen)
        {
            Finish(fx);
            return;
        }
        // If the process is still running in Spawning or Ready, closing stdin and arming the kill
        // timer forces an exit; in the other live states stdin has already been closed.
        if (Current is State.Spawning or State.Ready)
        {
            BeginBrokenWait("宿主 stdout 读到头, 进程还在", fx);
        }
    }

    private void OnProcessExited(Event.ProcessExited x, List<Effect> fx)
    {
        // The exit voids the hello and kill timers; if stdout has already ended Finish runs now,
        // otherwise the drain timer gives the remaining output time to arrive.
        if (x.Instance != instance || !alive || exitSeen) return;
        exitSeen = true;
        exitCode = x.ExitCode;
        helloToken = 0;
        killToken = 0;
        if (stdoutEnded)
        {
            Finish(fx);
            return;
        }
        drainToken = Schedule(HostTimeouts.StdoutDrainAfterExit, fx);
    }

    private void OnTimer(long token, List<Effect> fx)
    {
        // Checks run in the order hello, kill, drain, backoff, and each token is cleared before
        // acting so it cannot fire twice.
        if (token == 0) return;
        if (token == helloToken && Current == State.Spawning && alive)
        {
            helloToken = 0;
            BeginRecycle(string.Create(CultureInfo.InvariantCulture,
                $"hello_ok 等了 {HostTimeouts.HelloDeadline(adapterSeen).TotalSeconds} 秒没来"), fx);
            return;
        }
        // The kill timer only issues Kill; the machine still waits for ProcessExited and then the
        // end of stdout.
        if (token == killToken && alive && !exitSeen)
        {
            killToken = 0;
            fx.Add(Log(string.Create(CultureInfo.InvariantCulture,
                $"宿主实例 {instance} 关 stdin 后没按时退, 结束进程")));
            fx.Add(new Effect.Kill(instance));
            return;
        }
        // When the drain timer expires, the instance is finished even though its stdout never
        // ended.
        if (token == drainToken && alive && exitSeen)
        {
            drainToken = 0;
            fx.Add(Log(string.Create(CultureInfo.InvariantCulture,
                $"宿主实例 {instance} 退出后 1 秒 stdout 还没到头, 照样收尾")));
            Finish(fx);
            return;
        }
        // After a backoff the host is spawned directly, without a cleanup pass.
        if (token == backoffToken && Current == State.Backoff)
        {
            backoffToken = 0;
            Spawn(fx);
        }
    }

    private void OnShutdown(bool forSessionEnding, List<Effect> fx)
    {
        // A second shutdown is ignored; sessionEnding is kept for Finish.
        if (Current is State.ShuttingDown or State.Exited) return;
        sessionEnding = forSessionEnding;
        if (alive)
        {
            Current = State.ShuttingDown;
            Readiness = new HostReadiness.NotReady(HostNotReadyReason.ShuttingDown, null);
            // If the process already exited, nothing more is sent; Finish runs when stdout ends or
            // the drain timer fires.
            if (!exitSeen)
            {
                fx.Add(new Effect.CloseInput(instance));
                killToken = Schedule(forSessionEnding ? HostTimeouts.SessionEndingWait : HostTimeouts.CloseInputWait, fx);
            }
            return;
        }
        // With no live host the machine completes immediately, from any state, including Backoff
        // or Down.
        Complete(fx);
    }

    private void BeginCleanup(List<Effect> fx)
    {
        // The count goes up before the pass runs, so cleanupRuns is the number of the pass in
        // progress.
        cleanupRuns++;
        killingStale = false;
        Current = State.Cleaning;
        SetPreparing();
        fx.Add(new Effect.RunCleanup());
    }

    private void AfterCleanup(List<Effect> fx)
    {
        // After a cleanup that followed a host exit the restart budget is consulted; otherwise the
        // host is spawned at once.
        if (restartAfterCleanup)
        {
            restartAfterCleanup = false;
            RestartOrGiveUp(fx);
            return;
        }
        Spawn(fx);
    }

    private void RestartOrGiveUp(List<Effect> fx)
    {
        // When the budget is spent, Down(CrashLoop) can only be left through ManualStart.
        if (restart.Next(monotonicMs()) is RestartDecision.After after)
        {
            Current = State.Backoff;
            SetPreparing();
            backoffToken = Schedule(after.Delay, fx);
            return;
        }
        fx.Add(Log("10 分钟里自动重拉已满 3 次, 进 Down(CrashLoop)"));
        Current = State.Down;
        Readiness = new HostReadiness.NotReady(HostNotReadyReason.CrashLoop, null);
    }

    private void Spawn(List<Effect> fx)
    {
        // A new instance number plus a full reset of the per-instance flags and tokens; origin
        // starts as Unrequested, so an exit nobody asked for is judged as one.
        instance++;
        alive = true;
        helloOkSeen = false;
        announced = false;
        exitSeen = false;
        exitCode = 0;
        stdoutEnded = false;
        brokenWait = false;
        origin = StdioOrigin.Unrequested;
        helloToken = 0;
        killToken = 0;
        drainToken = 0;
        Current = State.Spawning;
        SetPreparing();
        fx.Add(new Effect.StartStdio(instance));
    }

    private void BeginRecycle(string why, List<Effect> fx)
    {
        // Marks the coming exit as requested, so the exit policy judges it as a recycle.
        origin = StdioOrigin.Recycle;
        Current = State.Recycling;
        SetPreparing();
        fx.Add(Log(string.Create(CultureInfo.InvariantCulture,
            $"宿主实例 {instance} {why}, 关 stdin 等它退")));
        fx.Add(new Effect.CloseInput(instance));
        killToken = Schedule(HostTimeouts.CloseInputWait, fx);
    }

    private void BeginBrokenWait(string why, List<Effect> fx)
    {
        // Unlike BeginRecycle, origin is left as it is: after end of stdout it stays Unrequested,
        // and after a write failure the caller has already set Recycle.
        if (brokenWait) return;
        brokenWait = true;
        Current = State.Recycling;
        SetPreparing();
        fx.Add(Log(string.Create(CultureInfo.InvariantCulture,
            $"宿主实例 {instance} {why}, 等它退")));
        fx.Add(new Effect.CloseInput(instance));
        killToken = Schedule(HostTimeouts.CloseInputWait, fx);
    }

    private void Finish(List<Effect> fx)
    {
        // Liveness and the tokens are cleared first; the instance and exit code are captured for
        // the effects that follow.
        alive = false;
        drainToken = 0;
        killToken = 0;
        long finished = instance;
        int code = exitCode;
        // In Exited the slot is only released; in Incompatible it is released without any restart.
        if (Current == State.Exited)
        {
            fx.Add(new Effect.Release(finished));
            return;
        }
        if (Current == State.Incompatible)
        {
            fx.Add(Log(string.Create(CultureInfo.InvariantCulture,
                $"宿主实例 {finished} 退出 {HostExitPolicy.Hex(code)}, 版本不符, 不再拉")));
            fx.Add(new Effect.Release(finished));
            return;
        }
        if (Current == State.ShuttingDown)
        {
            // During shutdown the origin passed on is SessionEnding or Shutdown, whatever caused
            // the exit; a detached cleanup may be requested, and the machine always completes.
            StdioVerdict closing = HostExitPolicy.ForStdio(code,
                sessionEnding ? StdioOrigin.SessionEnding : StdioOrigin.Shutdown, helloOkSeen);
            fx.Add(Log(string.Create(CultureInfo.InvariantCulture,
                $"关停: 宿主实例 {finished} 退出 {HostExitPolicy.Hex(code)}")));
            if (closing.Incident is { } closingIncident)
            {
                fx.Add(new Effect.Incident(closingIncident, "关停中 --stdio 退出 " + HostExitPolicy.Hex(code)));
            }
            if (announced)
            {
                fx.Add(new Effect.Lose(finished, code, closing.Loss));
            }
            fx.Add(new Effect.Release(finished));
            if (closing.CleanupFirst)
            {
                fx.Add(new Effect.RunDetachedCleanup());
            }
            Complete(fx);
            return;
        }
        // Otherwise the verdict from the exit code, origin and handshake decides the follow-up;
        // Lose is emitted only for announced hosts and Release always, before the next state is
        // entered.
        StdioVerdict verdict = HostExitPolicy.ForStdio(code, origin, helloOkSeen);
        fx.Add(Log(string.Create(CultureInfo.InvariantCulture,
            $"宿主实例 {finished} 退出 {HostExitPolicy.Hex(code)}, 起因 {origin}, 下一步 {verdict.FollowUp}, 先补跑 {verdict.CleanupFirst}, restarts={restart.CountInWindow(monotonicMs())}")));
        if (verdict.Incident is { } incident)
        {
            fx.Add(new Effect.Incident(incident, "--stdio 退出 " + HostExitPolicy.Hex(code)));
        }
        if (announced)
        {
            fx.Add(new Effect.Lose(finished, code, verdict.Loss));
        }
        fx.Add(new Effect.Release(finished));
        switch (verdict.FollowUp)
        {
            case StdioFollowUp.Down:
                Current = State.Down;
                Readiness = new HostReadiness.NotReady(HostNotReadyReason.TakenOver, null);
                return;
            case StdioFollowUp.Incompatible:
                Current = State.Incompatible;
                Readiness = new HostReadiness.NotReady(HostNotReadyReason.Incompatible,
                    "--stdio 退出 " + HostExitPolicy.Hex(code));
                return;
            // The stale kill runs first with killingStale set; StaleKilled then starts a fresh
            // cleanup sequence, and because restartAfterCleanup is set, AfterCleanup consults the
            // restart budget.
            case StdioFollowUp.KillStaleThenRestart:
                cleanupRuns = 0;
                restartAfterCleanup = true;
                killingStale = true;
                Current = State.Cleaning;
                SetPreparing();
                fx.Add(new Effect.KillStale());
                return;
            case StdioFollowUp.Restart:
                // With CleanupFirst a new cleanup sequence runs before the budget check; without
                // it the budget is checked directly. Either way the next Spawn waits for the
                // backoff.
                if (verdict.CleanupFirst)
                {
                    cleanupRuns = 0;
                    restartAfterCleanup = true;
                    BeginCleanup(fx);
                    return;
                }
                RestartOrGiveUp(fx);
                return;
            // Any other follow-up ends the machine.
            default:
                Complete(fx);
                return;
        }
    }

    private void Complete(List<Effect> fx)
    {
        // No event handler moves the machine out of Exited, because every guard needs another
        // state or a live instance, and alive is false by the time this runs.
        Current = State.Exited;
        Readiness = new HostReadiness.NotReady(HostNotReadyReason.ShuttingDown, null);
        fx.Add(new Effect.Completed());
    }

    private void SetPreparing()
    {
        // Readiness becomes Preparing on every transition into a transient state, so callers never
        // see Ready while the host is not usable.
        Readiness = new HostReadiness.NotReady(HostNotReadyReason.Preparing, null);
    }
}
