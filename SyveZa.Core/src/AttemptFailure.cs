namespace SyveZa.Core;

/// <summary>One recognized host-instance failure, normalized once.
/// <para>A synthesized record (<see cref="Synthesized"/> true) carries no <c>Id</c>.</para></summary>
public sealed record AttemptFailure(
    string? Id,
    int Code,
    string Locus,
    int EngineReason,
    string? Detail,
    string? Stage = null,
    string? ChosenServer = null,
    string? Transport = null,
    string? ErrorCode = null,
    string? MessageKey = null,
    bool Synthesized = false);
