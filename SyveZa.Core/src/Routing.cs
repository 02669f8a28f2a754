/*
 * Holds the engine's routing settings and a decider that hands out one fixed decision: global
 * mode, proxy fallback, no rules path, no public key and no domestic DNS servers.
 */
namespace SyveZa.Core;

public sealed record EngineRouting(
    EngineRoutingMode Mode,
    string? RulesPath,
    string? PubkeyHex,
    EngineRoutingFallback Fallback,
    IReadOnlyList<string> DomesticDns)
{
    public static EngineRouting GlobalMode { get; } = new(
        EngineRoutingMode.Global,
        RulesPath: null,
        PubkeyHex: null,
        EngineRoutingFallback.Proxy,
        DomesticDns: Array.Empty<string>());
}

public sealed record RoutingDecision(
    EngineRouting? Routing,
    string? Degrade,
    RoutingSelection Selection);

public sealed class GlobalOnlyRouting : IRoutingDecider
{
    public const string CountryTag = "other";

    public const string Source = "none";

    public const string Mode = "global";

    /// <summary>
    /// Built once and returned by every Decide call. The selection reports Smart and Auto settings,
    /// with no generation time and no degrade.
    /// </summary>
    private static readonly RoutingDecision Decision = new(
        EngineRouting.GlobalMode,
        Degrade: null,
        new RoutingSelection(
            RoutingModeSetting.Smart,
            RoutingCountrySetting.Auto,
            CountryTag,
            Source,
            Mode,
            GeneratedAt: null,
            Degrade: null));

    public RoutingDecision Decide() => Decision;
}
