namespace SyveZa.Core;

/// <summary>
/// Platform-neutral connect decision: the target, its rail, the handshake budget, whether the
/// candidates are raced, and the tag naming which branch decided.
/// </summary>
public sealed record DialPlan(
    string Target,
    string Rail,
    int HandshakeBudgetMs,
    bool Race,
    bool ProbeLine,
    bool Hy2First,
    bool ProofGate,
    int? ProofBudgetMs,
    string DecidedBy,
    int TeardownCapMs,
    IReadOnlyList<DialCandidate> Candidates,
    string? RegionHeld = null);
