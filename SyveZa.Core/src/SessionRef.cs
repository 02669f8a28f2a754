namespace SyveZa.Core;

/// <summary>Identity of the host instance serving a signal.</summary>
public sealed record SessionRef(
    string AttemptId,
    string Target,
    string Transport,
    DateTimeOffset ConnectedAtUtc,
    long HostInstance,
    string? NodeHost);
