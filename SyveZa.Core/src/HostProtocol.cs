namespace SyveZa.Core;

/// <summary>The answer to a baseline check query, correlated by `ReqId`.</summary>
public sealed record HostBaselineResult(
    string ReqId,
    bool? Ok,
    int Ms,
    string? Detail,
    string? Reason) : HostMessage;

/// <summary>A decoded host watchdog event.</summary>
public sealed record HostEvent(HostEventKind Kind, ulong? NetEpoch) : HostMessage;
