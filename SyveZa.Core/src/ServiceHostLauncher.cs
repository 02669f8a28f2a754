/*
 * Connects to the host when it runs as a Windows service. ConnectAsync moves the work onto the
 * thread pool, and GuardedAsync turns unexpected errors into an SCM-unavailable result. RunAsync
 * polls the service control manager and may start the service, until the decision table says to
 * open the pipe. ConnectPipeAsync then retries the open while the pipe is missing or busy, and
 * VerifyAsync checks the pipe owner and server process id before handing the stream to a channel.
 * One monotonic start time taken in RunAsync bounds the whole chain, and every wait and timestamp
 * goes through the injected delay and clock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SyveZa.Core;

/// <summary>
/// 服务形态的宿主连接器。
/// 查 SCM、按需 StartService、连管道、核管道属主与服务进程号; 到点或不可用就报"起不来"。
/// </summary>
public sealed partial class ServiceHostLauncher : IServiceHostLauncher
{
    private readonly IPipeNative native;
    private readonly IHostLogSink log;
    private readonly IClock clock;
    /// <summary>
    /// All polling and retry waits go through this, so a caller can replace real sleeping; the
    /// default is Task.Delay, which observes the token.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay;

    public ServiceHostLauncher(IPipeNative native, IHostLogSink log, IClock? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.native = native ?? throw new ArgumentNullException(nameof(native));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.clock = clock ?? new SystemClock();
        this.delay = delay ?? ((span, token) => Task.Delay(span, token));
    }

    /// <inheritdoc />
    public Task<ServiceConnectResult> ConnectAsync(long instance, bool mayStartService, CancellationToken ct)
        => Task.Run(() => GuardedAsync(instance, mayStartService, ct), ct);

    /// <summary>
    /// Cancellation and out-of-memory propagate unchanged; any other exception becomes an
    /// ScmUnavailable result instead of a faulted task.
    /// </summary>
    private async Task<ServiceConnectResult> GuardedAsync(long instance, bool mayStart, CancellationToken ct)
    {
        try
        {
            return await RunAsync(instance, mayStart, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // 出错只记类型名, 按 SCM 不可用报告
            log.Note("服务连接器出错: " + ex.GetType().Name);
            return new ServiceConnectResult.ScmUnavailable("连接器出错 " + ex.GetType().Name);
        }
    }

    /// <summary>轮询 SCM 直到可以连管道; 自最初查询起计整链一个看门</summary>
    private async Task<ServiceConnectResult> RunAsync(long instance, bool mayStart, CancellationToken ct)
    {
        // Taken once and passed on to ConnectPipeAsync, so ServiceLinkWatchdog covers both the SCM
        // polling and the pipe retries, not each phase separately.
        var started = clock.MonotonicMs;
        // scmPending marks that a wait for RUNNING has begun, and pendingSince is when it began;
        // the table also sees startCalled.
        bool startCalled = false, scmPending = false;
        long pendingSince = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var query = native.QueryService("NonoVPNHost");
            var reading = ServiceScmTable.ToReading(query.Error, query.State);
            // Only a StartPending reading is cut short: either the whole-chain watchdog has run
            // out, or this wait has lasted ServiceRunningWait, counted from the first wait or the
            // StartService call.
            if (reading == ScmReading.StartPending &&
                (Since(started) >= HostTimeouts.ServiceLinkWatchdog
                 || (scmPending && Since(pendingSince) >= HostTimeouts.ServiceRunningWait)))
                reading = ScmReading.DeadlineReached;
            switch (ServiceScmTable.Decide(reading, mayStart, scmPending, startCalled))
            {
                case ScmStep.ConnectPipe:
                    return await ConnectPipeAsync(instance, query, started, ct).ConfigureAwait(false);
                case ScmStep.WaitRunning:
                    // pendingSince is set only on the first wait, so repeated polls do not restart
                    // the ServiceRunningWait clock.
                    if (!scmPending)
                    {
                        scmPending = true;
                        pendingSince = clock.MonotonicMs;
                    }
                    await delay(HostTimeouts.ServiceScmPoll, ct).ConfigureAwait(false);
                    break;
                case ScmStep.CallStartService:
                    int start = native.StartService("NonoVPNHost");
                    startCalled = true;
                    // Any StartService return that the table does not map to WaitRunning ends the
                    // attempt with the raw error code in the message.
                    if (ServiceScmTable.AfterStartService(start) != ScmStep.WaitRunning)
                        return new ServiceConnectResult.CannotStart(string.Create(CultureInfo.InvariantCulture,
                            $"StartService 失败 error={start}"));
                    // No delay here: the loop queries the SCM again at once, and the pending clock
                    // restarts from the StartService call.
                    scmPending = true;
                    pendingSince = clock.MonotonicMs;
                    break;
                case ScmStep.NotInstalled:
                    return new ServiceConnectResult.NotInstalled();
                case ScmStep.StoppedNoStart:
                    return new ServiceConnectResult.StoppedNoStart(query.Win32ExitCode);
                case ScmStep.ScmUnavailable:
                    return new ServiceConnectResult.ScmUnavailable(string.Create(CultureInfo.InvariantCulture,
                        $"SCM 读数 {reading} error={query.Error}"));
                // Reached when the table returns no other step, for example for a DeadlineReached
                // reading.
                default:
                    return new ServiceConnectResult.CannotStart(string.Create(CultureInfo.InvariantCulture,
                        $"等服务到 RUNNING 到点 读数 {reading}"));
            }
        }
    }

    /// <summary>开管道: 不存在时按间隔重试到 PipeAppearMax, 忙时最多等 PipeBusyMax</summary>
    private async Task<ServiceConnectResult> ConnectPipeAsync(long instance, ServiceQuery scm,
        long started, CancellationToken ct)
    {
        // Separate clocks for the missing and busy phases; each starts on its first matching error
        // and is never reset, so alternating errors do not extend either limit.
        long? missingSince = null, busySince = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Uses the start time from RunAsync, so time spent in SCM polling counts here too.
            if (Since(started) >= HostTimeouts.ServiceLinkWatchdog)
                return new ServiceConnectResult.CannotStart("看门到点, 管道还没连上");
            var opened = native.OpenPipe("\\\\.\\pipe\\ProtectedPrefix\\Administrators\\NonoVPN\\host", 1180035u);
            // Success needs both a handle and error 0; on this path the handle is passed to
            // VerifyAsync, which owns it from then on.
            if (opened.Handle != null && opened.Error == 0)
            {
                return await VerifyAsync(instance, opened.Handle, scm, ct).ConfigureAwait(false);
            }
            switch (opened.Error)
            {
                case Win32Errors.AccessDenied:
                    return new ServiceConnectResult.OpenDenied();
                case Win32Errors.FileNotFound:
                {
                    // PipeAppearMax counts from the first FileNotFound, not from when the service
                    // reached RUNNING.
                    missingSince ??= clock.MonotonicMs;
                    if (Since(missingSince.Value) >= HostTimeouts.PipeAppearMax)
                        return new ServiceConnectResult.PipeExhausted(false);
                    await delay(HostTimeouts.PipeAppearRetry, ct).ConfigureAwait(false);
                    continue;
                }
                case Win32Errors.PipeBusy:
                {
                    busySince ??= clock.MonotonicMs;
                    var leftBusy = HostTimeouts.PipeBusyMax - Since(busySince.Value);
                    if (leftBusy <= TimeSpan.Zero)
                        return new ServiceConnectResult.PipeExhausted(true);
                    // The wait slice never exceeds the busy time left. For example, with 300 ms
                    // left and a longer slice, the wait is 300 ms.
                    var slice = leftBusy < HostTimeouts.PipeBusyWaitSlice ? leftBusy : HostTimeouts.PipeBusyWaitSlice;
                    // Clamped to at least 1 ms, so a sub-millisecond remainder never passes 0 as
                    // the timeout.
                    int waited = native.WaitPipe("\\\\.\\pipe\\ProtectedPrefix\\Administrators\\NonoVPN\\host",
                        (uint)Math.Max(1L, (long)slice.TotalMilliseconds));
                    // A non-zero return means the wait did not succeed; sleeping up to
                    // PipeAppearRetry, capped by the busy time left, keeps a failing wait from
                    // turning into a tight loop.
                    if (waited != 0)
                    {
                        var leftAfter = HostTimeouts.PipeBusyMax - Since(busySince.Value);
                        if (leftAfter > TimeSpan.Zero)
                            await delay(leftAfter < HostTimeouts.PipeAppearRetry
                                ? leftAfter : HostTimeouts.PipeAppearRetry, ct).ConfigureAwait(false);
                    }
                    continue;
                }
                default:
                    return new ServiceConnectResult.OpenFailed(opened.Error);
            }
        }
    }

    /// <summary>核身份: 读管道属主 SID 与服务进程号, 必要时重查 SCM。
    /// 读错时试收网关拒绝原因, 别把拒绝读成成功</summary>
    private async Task<ServiceConnectResult> VerifyAsync(long instance, Microsoft.Win32.SafeHandles.SafePipeHandle handle,
        ServiceQuery scm, CancellationToken ct)
    {
        // Cleanup happens after the try block, not in finally, because it depends on whether
        // ownership moved to the channel.
        Stream? stream = null;
        bool connected = false;
        Exception? deferred = null;
        ServiceConnectResult? result = null;
        try
        {
            stream = native.WrapPipe(handle);
            var identity = native.ReadPipeIdentity(handle);
            if (identity.Error != 0)
            {
                // 读属主 SID 或服务进程号失败: 记一句后试读缓冲里是不是已有网关拒绝原因
                log.Note(string.Create(CultureInfo.InvariantCulture,
                    $"核验读属主或进程号失败 error={identity.Error} pid_read={identity.ServerProcessId != 0}" +
                    $", 当对端已关, 读缓冲找 gate_rejected"));
                // An identity read error may mean the server already closed the pipe after sending
                // a rejection, so the buffer is checked before reporting a generic failure.
                var reason = await ReadGateReasonAsync(stream, ct).ConfigureAwait(false);
                result = reason != null
                    ? new ServiceConnectResult.GateRejected(reason)
                    : new ServiceConnectResult.ScmUnavailable(string.Create(CultureInfo.InvariantCulture,
                        $"核验读属主或进程号失败 error={identity.Error}, 缓冲里没有 gate_rejected"));
            }
            else
            {
                // 进程号读出来先认一次, 需要时重查 SCM 再认
                var verdict = PipeTrust.Judge(identity.OwnerSid, identity.ServerProcessId, scm.ProcessId, null);
                // The first judgement uses only the process id from the earlier query; a second
                // SCM query is made only when the verdict asks for it.
                if (verdict == PipeTrustVerdict.RecheckScm)
                {
                    var rechecked = native.QueryService("NonoVPNHost");
                    verdict = PipeTrust.Judge(identity.OwnerSid, identity.ServerProcessId, scm.ProcessId,
                        new ScmRecheck(rechecked.Error == 0 && rechecked.State == ServiceScmTable.StateRunning,
                            rechecked.ProcessId));
                }
                if (verdict == PipeTrustVerdict.Trusted)
                {
                    // From here the stream belongs to the returned channel and must not be
                    // disposed below.
                    connected = true;
                    result = new ServiceConnectResult.Connected(
                        new NamedPipeHostChannel(instance, stream),
                        new ServiceControl((int)identity.ServerProcessId, instance, log));
                }
                else
                {
                    result = verdict == PipeTrustVerdict.ScmUnavailable
                        ? new ServiceConnectResult.ScmUnavailable("核验时重查 SCM 已不在 RUNNING")
                        : new ServiceConnectResult.Untrusted("管道属主不是 LocalSystem 或服务进程号与 SCM 报的不符");
                }
            }
        }
        catch (Exception ex)
        {
            // Held until the stream and handle are released, so an exception never leaks either of
            // them.
            deferred = ex;   // 释放后再抛
        }
        // On every result except Connected, both the wrapping stream and the raw handle are
        // disposed.
        if (!connected)
        {
            if (stream != null)
                await stream.DisposeAsync().ConfigureAwait(false);
            handle.Dispose();
        }
        // Rethrows with the original stack trace kept.
        if (deferred != null)
            ExceptionDispatchInfo.Capture(deferred).Throw();
        // Every path without an exception assigns result, so it is not null here.
        return result!;
    }

    /// <summary>
    /// Elapsed time since startMs on the monotonic clock. For example, a clock at 5000 and a start
    /// of 3500 give 1.5 s.
    /// </summary>
    private TimeSpan Since(long startMs) => TimeSpan.FromMilliseconds(clock.MonotonicMs - startMs);

    /// <summary>服务形态的进程控制: Kill 不杀服务, 只记一句</summary>
    private sealed class ServiceControl : IHostProcessControl
    {
        private readonly long instance;
        private readonly IHostLogSink log;

        public ServiceControl(int processId, long instance, IHostLogSink log)
        {
            ProcessId = processId;
            this.instance = instance;
            this.log = log;
        }

        public int ProcessId { get; }

        /// <summary>
        /// Ending the service process is not done from here; the call only records that Kill was
        /// asked for this instance.
        /// </summary>
        public void Kill()
            => log.Note(string.Create(CultureInfo.InvariantCulture,
                $"宿主实例 {instance} 是服务形态, Kill 不杀服务, 只记一句"));
    }
}
