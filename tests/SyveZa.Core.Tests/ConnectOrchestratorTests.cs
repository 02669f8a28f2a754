/*
 * Runs a real ConnectOrchestrator against a scripted host and a manual clock, then asserts on the
 * snapshots it publishes. A test triggers an action such as Tap or SwitchTo and waits for the
 * command sent to the host. It then pushes the host's reply and polls the snapshot until the
 * expected state appears. Time moves only through ManualTime.Advance, so timers such as the
 * watchdog and the offline delay fire exactly when a test says. The run loop lasts from
 * construction until DisposeAsync cancels it.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Core.Tests;

/// <summary>
/// Drives a real orchestrator (real planner, recovery, config builder, probes, history) over a
/// host link the test answers, and checks the snapshots it publishes.
/// </summary>
public sealed class ConnectOrchestratorTests : IAsyncDisposable
{
    /// <summary>
    /// Sets the upper bound on every real-time wait in the harness: snapshot polling, timer arming
    /// and taking sent commands.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    // ConnectOrchestrator.LocalOfflineShowDelayMs is internal.
    private const int LocalOfflineDelayMs = 2_000;

    private readonly string dir = Directory.CreateTempSubdirectory("orchestrator").FullName;
    private readonly ManualTime time = new();
    private readonly FakeHost host = new();
    private readonly CancellationTokenSource stop = new();
    private readonly ConnectOrchestrator orchestrator;
    private readonly Task run;
    /// <summary>
    /// This field is read through a lambda on each use, so a test changes it before calling
    /// SwitchTo or SwitchToAuto and the orchestrator sees the new choice.
    /// </summary>
    private ServerSelection selection = new ServerSelection.Auto();

    // Two lines of one region (hy2 and reality share the base name Tokyo) and one hy2 line elsewhere.
    private static readonly ServerInfo[] Infos =
    [
        Info("Tokyo-HY2", "hysteria2", "tokyo-h.test"),
        Info("Tokyo", null, "tokyo-r.test"),
        Info("Seoul-HY2", "hysteria2", "seoul-h.test"),
    ];

    private static readonly PlanServer[] Servers = Infos.Select(ServerHintMap.ToPlanServer).ToArray();

    public ConnectOrchestratorTests()
    {
        var flags = WindowsFlags.Shared;
        var store = new SelectionStore(time);
        var history = new ConnectHistory(new NullTelemetry(), time);
        var credentials = new CredentialStore(new MemoryVault(), () => time.UtcNow);
        credentials.SignIn("session", 7, "user@test");
        credentials.TryStoreCredentials("session", "11111111-2222-3333-4444-555555555555", null);
        var clock = new ClockSync(time, new ClockStateFile(Path.Combine(dir, "clock.json")), new HttpDateProbe(new NoNetwork(), "test/1"));
        var recovery = new RecoveryPolicy(flags, time, history, new NoExtras(), new EscapePicker(flags, store, time),
            () => Servers, () => null);
        // The arguments are positional, so their order must match the ConnectOrchestratorDeps
        // constructor; the same ManualTime goes in twice, once as clock and once as scheduler.
        var deps = new ConnectOrchestratorDeps(
            new DialPlanner(flags, store, time),
            recovery,
            new EngineConfigService(() => Infos, credentials, clock, flags, new GlobalOnlyRouting(), history, _ => { }),
            new NoExtras(),
            new NoRefresh(),
            host,
            time,
            time,
            history,
            (scheduler, send) => new ProbeScheduler(send, scheduler, time, store),
            new RoutingReportSink(history, _ => { }),
            () => Servers,
            () => selection,
            () => true,
            () => true,
            ConnectRetargetPolicy.Resolve,
            () => Task.CompletedTask,
            _ => { });
        orchestrator = new ConnectOrchestrator(deps);
        // The run loop starts here, so every test begins with the orchestrator already running.
        run = orchestrator.RunAsync(stop.Token);
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the inbound channel as well as cancelling ends the stream the orchestrator
        // reads. Awaiting run surfaces any exception the loop threw, and only after that is the
        // temp folder deleted.
        stop.Cancel();
        host.Complete();
        await run;
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task SecondTapDisconnects()
    {
        var connect = await TapAndConnect();
        // A tap right after the first is absorbed; one outside the window stops the tunnel.
        time.Advance(TimeSpan.FromSeconds(1));
        orchestrator.Tap();

        var disconnect = await host.Next<HostDisconnect>();
        Assert.Equal("user", disconnect.Reason);
        await Until(s => s.Status is TunnelStatus.Disconnecting);
        // The stop reply carries the attempt id of the served connect, and only after it is pushed
        // does the test expect Disconnected, no server and the Idle phase.
        host.Push(new HostStopped(connect.AttemptId, "user", true, 5));
        var snap = await Until(s => s.Status is TunnelStatus.Disconnected);
        Assert.Null(snap.ConnectedServer);
        Assert.Equal(ConnectOrchestrator.Phase.Idle, snap.Phase);
    }

    [Fact]
    public async Task ErasedSubscriptionDisconnectsAConnectedTunnel()
    {
        await TapAndConnect();
        orchestrator.SubscriptionErased();

        var disconnect = await host.Next<HostDisconnect>();
        Assert.Equal(SubscriptionErasePolicy.DisconnectReason, disconnect.Reason);
        await Until(s => s.Status is TunnelStatus.Disconnecting);
    }

    [Fact]
    public async Task SwitchWhileConnectedRedialsAndSwitchBackToAutoRedialsAgain()
    {
        var first = await TapAndConnect();

        selection = new ServerSelection.Manual("Seoul-HY2");
        orchestrator.SwitchTo("Seoul-HY2");
        var seoul = await SwitchOver(first);
        Assert.Equal("Seoul-HY2", seoul.ServerName);

        selection = new ServerSelection.Auto();
        orchestrator.SwitchToAuto();
        // Switching back to Auto from a manual line also tears down the session and redials, even
        // though no server name is given.
        await SwitchOver(seoul);
    }

    [Fact]
    public async Task HandshakeFailureOnHy2EscapesToTheRegionsOtherLine()
    {
        selection = new ServerSelection.Manual("Tokyo-HY2");
        orchestrator.Tap();
        var connect = await host.Next<HostConnect>();
        Assert.Equal("Tokyo-HY2", connect.ServerName);

        // The host reports a handshake failure on the hy2 rail for Tokyo-HY2, and the next connect
        // is expected to go to Tokyo, the same region's other line, not to Seoul-HY2.
        host.Push(new HostFailed(connect.AttemptId, "handshake_failed", -60, "remote", 3, "refused", "handshake", null, "hy2"));

        var escape = await host.Next<HostConnect>();
        Assert.Equal("Tokyo", escape.ServerName);
        var snap = orchestrator.Snapshot;
        Assert.IsType<TunnelStatus.Connecting>(snap.Status);
        Assert.Equal("connect.escaping", snap.NoticeKey);
    }

    [Fact]
    public async Task WatchdogReportsAnAttemptTheHostNeverAnswers()
    {
        orchestrator.Tap();
        await host.Next<HostConnect>();
        Assert.NotEqual("connect.stalled", orchestrator.Snapshot.NoticeKey);

        // No reply is ever pushed, so advancing by exactly the watchdog threshold is what produces
        // the stalled notice, with a warning tone and no change of status.
        time.Advance(TimeSpan.FromSeconds(ConnectOrchestrator.WatchdogThresholdSeconds));

        var snap = await Until(s => s.NoticeKey is not null);
        Assert.Equal("connect.stalled", snap.NoticeKey);
        Assert.Equal(ConnectOrchestratorSnapshot.NoticeTone.Warning, snap.Tone);
        Assert.IsType<TunnelStatus.Connecting>(snap.Status);
    }

    [Fact]
    public async Task HostOfflineShowsLocalOfflineAfterTheDelayAndOnlineClearsIt()
    {
        await TapAndConnect();

        host.Push(new HostEvent(HostEventKind.Offline, null));
        // Waiting for a timer due two seconds ahead shows the offline event has been handled
        // before time moves; advancing first could pass a timer that was not yet armed.
        await time.ArmedAt(time.MonotonicMs + LocalOfflineDelayMs);
        Assert.Equal(NSStatus.Connected, orchestrator.Snapshot.Presented);

        time.Advance(TimeSpan.FromMilliseconds(LocalOfflineDelayMs));
        await Until(s => s.Presented == NSStatus.LocalOffline);

        host.Push(new HostEvent(HostEventKind.Online, null));
        var snap = await Until(s => s.Presented == NSStatus.Connected);
        Assert.IsType<TunnelStatus.Connected>(snap.Status);
    }

    // ------------------------------------------------------------------
    // Harness
    // ------------------------------------------------------------------

    private async Task<HostConnect> TapAndConnect()
    {
        // Returns the connect command so a test can later reply to, or tear down, that same
        // attempt id.
        orchestrator.Tap();
        var connect = await host.Next<HostConnect>();
        await Until(s => s.Status is TunnelStatus.Connecting);
        host.Push(Connected(connect));
        var snap = await Until(s => s.Status is TunnelStatus.Connected);
        Assert.Equal(NSStatus.Connected, snap.Presented);
        Assert.Equal(connect.ServerName, snap.ConnectedServer);
        Assert.Equal(ConnectOrchestrator.Phase.Serving, snap.Phase);
        Assert.Null(snap.NoticeKey);
        return connect;
    }

    /// <summary>The served session is torn down with reason switch, then the new dial connects.</summary>
    private async Task<HostConnect> SwitchOver(HostConnect serving)
    {
        // Each reply is keyed by attempt id: the stop answers the old attempt and the connected
        // reply answers the new one.
        var teardown = await host.Next<HostDisconnect>();
        Assert.Equal("switch", teardown.Reason);
        Assert.Equal(serving.AttemptId, teardown.AttemptId);
        host.Push(new HostStopped(serving.AttemptId, "switch", true, 5));
        var next = await host.Next<HostConnect>();
        Assert.NotEqual(serving.AttemptId, next.AttemptId);
        host.Push(Connected(next));
        // Waiting on the server name as well as the status keeps the old line's still-Connected
        // snapshot from satisfying the wait.
        await Until(s => s.Status is TunnelStatus.Connected && s.ConnectedServer == next.ServerName);
        return next;
    }

    /// <summary>
    /// Echoes the attempt id, server name and transport of the connect command so the reply belongs
    /// to that attempt; the other values are constants.
    /// </summary>
    private static HostConnected Connected(HostConnect c) =>
        new(c.AttemptId, true, 1080, c.ServerName, c.Transport, "ok", 30, "", 100, 200);

    /// <summary>Waits for a published snapshot that satisfies the condition.</summary>
    private async Task<ConnectOrchestratorSnapshot> Until(Func<ConnectOrchestratorSnapshot, bool> done)
    {
        // Deadlines use the real clock, not ManualTime, because test time stands still unless a
        // test advances it.
        var deadline = DateTime.UtcNow + Wait;
        while (!done(orchestrator.Snapshot))
        {
            Assert.True(DateTime.UtcNow < deadline, "snapshot never reached the expected state: " + orchestrator.Snapshot);
            await Task.Delay(5);
        }
        return orchestrator.Snapshot;
    }

    private static ServerInfo Info(string name, string? protocol, string hostName) => new()
    {
        Name = name, Host = hostName, Port = 443, Protocol = protocol, Sni = hostName,
        PubKey = "pk", ShortId = "ab", Fingerprint = "chrome",
    };

    /// <summary>Clock and scheduler in one: timers fire only when the test moves time forward.</summary>
    private sealed class ManualTime : IClock, IScheduler
    {
        /// <summary>
        /// gate guards timers and seq, while nowMs is read and written through Interlocked, so
        /// UtcNow and MonotonicMs need no lock.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// Seq orders timers that fall due in the same millisecond by the order in which they were
        /// scheduled.
        /// </summary>
        private readonly List<(long Due, long Seq, Action Callback, Timer Handle)> timers = new();
        private long nowMs;
        private long seq;

        /// <summary>
        /// Wall time is a fixed base plus the manual milliseconds, so both clocks move together.
        /// </summary>
        public DateTimeOffset UtcNow => new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero).AddMilliseconds(Interlocked.Read(ref nowMs));
        public long MonotonicMs => Interlocked.Read(ref nowMs);

        public IDisposable Schedule(TimeSpan delay, Action callback)
        {
            var handle = new Timer();
            // The due time comes from the current manual time: a 2,000 ms delay scheduled at 500
            // is due at 2,500. The returned handle only flags the timer as disposed.
            lock (gate) timers.Add((MonotonicMs + (long)delay.TotalMilliseconds, seq++, callback, handle));
            return handle;
        }

        /// <summary>Waits until the pump has armed a timer due at the given time.</summary>
        public async Task ArmedAt(long dueMs)
        {
            var deadline = DateTime.UtcNow + Wait;
            while (true)
            {
                lock (gate)
                    if (timers.Any(t => t.Due == dueMs && !t.Handle.Disposed)) return;
                Assert.True(DateTime.UtcNow < deadline, "no timer armed for " + dueMs + " ms");
                await Task.Delay(5);
            }
        }

        /// <summary>Moves time forward, firing every timer that falls due on the way, in order.</summary>
        public void Advance(TimeSpan by)
        {
            // end is computed once up front, and the due list is rebuilt after every callback, so
            // a timer scheduled by a callback fires in the same call if it falls due by end.
            var end = MonotonicMs + (long)by.TotalMilliseconds;
            while (true)
            {
                (long Due, long Seq, Action Callback, Timer Handle) next;
                lock (gate)
                {
                    timers.RemoveAll(t => t.Handle.Disposed);
                    var due = timers.Where(t => t.Due <= end).OrderBy(t => t.Due).ThenBy(t => t.Seq).ToList();
                    if (due.Count == 0) break;
                    next = due[0];
                    // The timer is removed before its callback runs, so one callback cannot fire
                    // twice.
                    timers.Remove(next);
                }
                // Time jumps to the timer's due time but never moves backwards. Advancing 2,000 ms
                // from 0 with one timer at 2,000 runs that timer at 2,000 and leaves time at
                // 2,000.
                Interlocked.Exchange(ref nowMs, Math.Max(MonotonicMs, next.Due));
                next.Callback();
            }
            Interlocked.Exchange(ref nowMs, end);
        }

        private sealed class Timer : IDisposable
        {
            public volatile bool Disposed;
            /// <summary>
            /// Disposal only sets the flag: ArmedAt then skips the entry, and the next Advance
            /// drops it.
            /// </summary>
            public void Dispose() => Disposed = true;
        }
    }

    /// <summary>The host end of the link: records what the orchestrator sends and feeds it messages.</summary>
    private sealed class FakeHost : IHostLink
    {
        /// <summary>
        /// The same instance number tags the readiness info and every pushed message.
        /// </summary>
        private const long Instance = 1;
        private readonly Channel<HostInbound> inbound = Channel.CreateUnbounded<HostInbound>();
        /// <summary>
        /// Every sent command is queued here in send order for Next to take.
        /// </summary>
        private readonly BlockingCollection<HostCommand> sent = new();

        public HostReadiness Readiness { get; } = new HostReadiness.Ready(
            new HostInfo(1, "1.0.0", "b1", "x64", "x64", "0.14", "SyveZa", [], Instance));
        public ChannelReader<HostInbound> Inbound => inbound.Reader;

        public bool TrySend(HostCommand command)
        {
            sent.Add(command);
            return true;
        }

        public string? TrySendQuery(HostQuery query) => null;
        public void Recycle(string reason) { }
        public void RequestManualStart() { }
        public Task<HostReadiness> WaitReadyAsync(TimeSpan timeout, CancellationToken ct) => Task.FromResult(Readiness);

        /// <summary>
        /// TryWrite on the unbounded channel fails only after Complete.
        /// </summary>
        public void Push(HostMessage message) => inbound.Writer.TryWrite(new HostInbound.Message(Instance, message));
        public void Complete() => inbound.Writer.TryComplete();

        /// <summary>The next command of the given type, skipping any other kind sent before it.</summary>
        public async Task<T> Next<T>() where T : HostCommand
        {
            using var cap = new CancellationTokenSource(Wait);
            while (true)
            {
                // Take blocks, so it runs on the thread pool; once Wait elapses the token cancels
                // it and the resulting exception fails the test.
                var command = await Task.Run(() => sent.Take(cap.Token));
                // Commands of other types are consumed here and are lost to later Next calls.
                if (command is T match) return match;
            }
        }
    }

    private sealed class NoExtras : IConnectExtras
    {
        public IReadOnlyList<string> ProbeAnchors() => [];
        public IReadOnlyList<string> BaselineHosts() => [];
    }
}
