namespace SyveZa.Core;

/// <summary>A message the host sends to the UI; PipeCodec decodes one per line by its "type".</summary>
public abstract record HostMessage
{
    /// <summary>
    /// Only derived records in this assembly can extend it.
    /// </summary>
    private protected HostMessage() { }
}

public sealed record HostConnected(string AttemptId, bool Verified, int Port, string ChosenServer, string? Transport,
    string Proof, int ProofTtfbMs, string ProofFailClass, int EngineStartMs, int ServingMs) : HostMessage;

public sealed record HostFailed(string AttemptId, string Id, int Code, string Locus, int Reason, string Detail,
    string Stage, string? ChosenServer, string? Transport) : HostMessage;

public sealed record HostDropped(string AttemptId, long UptimeS, string Id, int Code, int Reason, string Detail) : HostMessage;
