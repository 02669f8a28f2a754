namespace SyveZa.Core;

/// <summary>Details of a dropped tunnel, stored for the eventual failed/ended presentation.</summary>
public sealed record DropInfo(string Cause, long UptimeS, string? Id, int? Code,
    int? EngineReason, string? Detail,
    HostLossKind? LossKind = null,
    int? ExitCode = null);
