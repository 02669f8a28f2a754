/*
 * Groups the collaborators for connect orchestration into one immutable record: service
 * interfaces, plus delegates that return the server list, the current selection and readiness
 * flags when invoked. Probes is a factory that builds a probe scheduler from a scheduler and a
 * host-query formatter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyveZa.Core;

public sealed record ConnectOrchestratorDeps(
    IDialPlanner Planner,
    IRecoveryPolicy Recovery,
    IEngineConfigBuilder ConfigBuilder,
    IConnectExtras Extras,
    ICredentialRefresher CredentialRefresher,
    IHostLink Host,
    IClock Clock,
    IScheduler Scheduler,
    ITelemetrySink Telemetry,
    Func<IScheduler, Func<HostQuery, string>, IProbeScheduler> Probes,
    IRoutingReportSink Routing,
    Func<IReadOnlyList<PlanServer>> Servers,
    Func<ServerSelection> Selection,
    Func<bool> HasCredentials,
    Func<bool> AdapterReadySeen,
    Func<string, IReadOnlyList<PlanServer>, PlanServer, PlanServer> Retarget,
    Func<Task> RefreshSubscription,
    Action<string> Log)
{
    /// <summary>
    /// Optional and init-only, so it is null unless set and must be checked before it is invoked.
    /// </summary>
    public Func<ConnectTelemetryEnv>? TelemetryEnv { get; init; }
    /// <summary>
    /// False unless set in an object initializer.
    /// </summary>
    public bool ServiceHostForm { get; init; }
}
