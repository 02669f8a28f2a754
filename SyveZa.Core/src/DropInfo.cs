namespace SyveZa.Core;

/// <summary>Details of a dropped tunnel, stored for the eventual failed/ended presentation.</summary>
public sealed record DropInfo(string Cause, long UptimeS, string? Id = null, int? Code = null,
    int? EngineReason = null, string? Detail = null,
    HostLossKind? LossKind = null,
    int? ExitCode = null);
