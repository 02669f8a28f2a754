namespace SyveZa.Core;

/// <summary>
/// How the engine reached its route pick.
/// </summary>
public sealed record PickTrace(
    string Pick,
    int? Load,
    int? HintAgeS,
    string ServerId);
