/*
 * Declares immutable message records that all derive from HostMessage and carry host health,
 * session stability, per-round engine counters and probe results; being records, they compare by
 * value.
 */
using System.Collections.Generic;

namespace SyveZa.Core
{
    public sealed record HostHealth(string AttemptId, string State, string Cause, int DegradedForS) : HostMessage;

    public sealed record HostStableSession(string AttemptId, long UptimeS, int Streak) : HostMessage;

    /// <summary>
    /// The nullable counters let a sample leave out figures it lacks, so null stays distinct from
    /// zero.
    /// </summary>
    public sealed record HostEngineSample(
        string AttemptId,
        string Server,
        string Proto,
        bool RoundOk,
        int Streak,
        long UptimeS,
        bool Throttled,
        long? StreamRx,
        long? RttUs,
        long? Sent,
        long? Lost,
        long? BlackHoles,
        long? TcpTx,
        long? TcpRetx,
        long? TcpRttUs, 
        long? TcpStreamsOk, 
        long? TcpStreamsFail
    ) : HostMessage;

    public sealed record ProbeSample(int Ms, int LossPct);

    /// <summary>
    /// Results maps each string key to one ProbeSample.
    /// </summary>
    public sealed record HostProbeResult(
    string ReqId,
    bool Bound,
    string Reason,
    int ElapsedMs,
    IReadOnlyDictionary<string, ProbeSample> Results
    ) : HostMessage;
}
