/*
 * Declares the contracts the core logic works through: time, feature flags, credential storage and
 * refresh, dial planning, engine config building, the host process and its line channel, named
 * pipes, probing, recovery and routing decisions. Every member here is abstract, so the behaviour
 * lives entirely in whatever implements each port. Most async members take a CancellationToken;
 * CloseInputAsync is the exception. The host-facing callbacks of IProbeScheduler pass the long
 * instance they concern next to each result.
 */
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;

namespace SyveZa.Core;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
    long MonotonicMs { get; }
}

public interface IFlagSource
{
    bool IsOff(string key);
    bool IsOn(string key);
    /// <summary>
    /// Int returns a nullable int, so a key with no integer value comes back as null rather than as
    /// a default such as zero.
    /// </summary>
    int? Int(string key);
}

public interface IConnectExtras
{
    IReadOnlyList<string> ProbeAnchors();
    IReadOnlyList<string> BaselineHosts();
}

public interface ICredentialRefresher
{
    Task<bool> RefreshAsync(CancellationToken ct);
}

/// <summary>Null from Read means nothing is stored; failures raise <see cref="CredentialVaultException"/>.</summary>
public interface ICredentialVault
{
    byte[]? Read();
    void Write(byte[] plaintext);
    void Delete();
}

public interface IDialPlanner
{
    Task<DialPlanOutcome> PlanAsync(DialRequest request, CancellationToken ct);
    DialPlan FallbackToSingle(DialPlan raced);
}

public interface IEngineConfigBuilder
{
    Task<EngineConfigResult> BuildAsync(EngineConfigRequest request, CancellationToken ct);
}

/// <summary>
/// Lines travel as raw UTF-8 byte memory in both directions. Exited completes with an int, and a
/// write reports its outcome as a bool that the caller must check.
/// </summary>
public interface IHostChannel : IAsyncDisposable
{
    Task<int> Exited { get; }
    ValueTask<bool> TryWriteLineAsync(ReadOnlyMemory<byte> utf8Json, CancellationToken ct);
    ValueTask CloseInputAsync();
    IAsyncEnumerable<ReadOnlyMemory<byte>> ReadLinesAsync(CancellationToken ct);
}

public interface IHostProcessControl
{
    void Kill();
}

public interface IHostLauncher
{
    Task<CleanupOutcome> RunCleanupAsync(CancellationToken ct);
    HostStartResult StartStdio(long generation);
}

public interface IHostLink
{
    HostReadiness Readiness { get; }
    /// <summary>
    /// Incoming host messages arrive through a single ChannelReader, so they are consumed by
    /// reading the channel rather than by subscribing to events.
    /// </summary>
    ChannelReader<HostInbound> Inbound { get; }
    bool TrySend(HostCommand command);
    /// <summary>
    /// Unlike TrySend's bool, TrySendQuery returns a nullable string, so a caller has to test it
    /// for null.
    /// </summary>
    string? TrySendQuery(HostQuery query);
    void Recycle(string reason);
    void RequestManualStart();
    Task<HostReadiness> WaitReadyAsync(TimeSpan timeout, CancellationToken ct);
}

public interface IHostDiagnostics
{
    Task<HostDiagResult?> QueryDiagnosticsAsync(TimeSpan timeout, CancellationToken ct);
}

public interface IHostLogSink
{
    void Note(string line);
    void HostStderr(long instance, string line);
}

public interface IHostIncidentSink
{
    void Report(HostIncidentKind kind, string detail);
}

public interface IHostSettings
{
    bool AdapterReadySeen { get; }
    void MarkAdapterReadySeen();
}

public interface IPipeNative
{
    ServiceQuery QueryService(string serviceName);
    int StartService(string serviceName);
    PipeOpen OpenPipe(string pipeName, uint desiredAccess);
    int WaitPipe(string pipeName, uint timeoutMs);
    PipeIdentity ReadPipeIdentity(SafePipeHandle pipe);
    Stream WrapPipe(SafePipeHandle pipe);
}

public interface IProbeScheduler
{
    void UpdateServers(IReadOnlyList<PlanServer> servers);
    void OnHostReady(long instance);
    void OnHostLost(long instance);
    void OnProbeResult(HostProbeResult result, long instance);
    void OnProbeUnavailable(string reqId, long instance);
    void OnEngineSample(HostEngineSample sample, long instance);
    void OnHostEvent(HostEvent hostEvent, long instance);
    void OnSessionChanged(bool serving);
    void OnPickerOpened();
}

/// <summary>
/// Most handlers hand back a RecoveryVerdict for the caller to act on. OnConnected, OnDisconnected,
/// OnHostEvent and OnStableSession return nothing, so their calls can only feed the policy's state.
/// </summary>
public interface IRecoveryPolicy
{
    bool LocalNetworkSuspect { get; }
    RecoveryVerdict OnStall(AttemptBirth birth, string? lastPhase);
    void OnConnected(AttemptBirth birth, HostConnected connected);
    void OnDisconnected();
    void OnHostEvent(HostEvent hostEvent);
    RecoveryVerdict OnUnexpectedDrop(SessionRef session, DropInfo drop);
    void OnStableSession(SessionRef session, HostStableSession report);
    RecoveryVerdict OnAttemptFailed(AttemptBirth birth, AttemptFailure failure);
    RecoveryVerdict OnCredentialRefreshed(AttemptBirth birth, bool refreshed);
    RecoveryVerdict OnHealth(SessionRef session, HostHealth health);
    RecoveryVerdict OnWaitElapsed(string waitKey, RecoveryContext context);
    RecoveryVerdict OnBaselineResult(SessionRef session, HostBaselineResult? result, RecoveryContext context);
}

public interface IRoutingDecider
{
    RoutingDecision Decide();
}

public interface IRoutingReportSink
{
    void OnRouting(SessionRef session, HostRouting report);
}
