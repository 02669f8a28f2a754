namespace SyveZa.Core;

/// <summary>
/// An immutable snapshot of the installed routing selection.
/// </summary>
public sealed record RoutingSelection(
    RoutingModeSetting ModeSetting,
    RoutingCountrySetting CountrySetting,
    string CountryTag,
    string Source,
    string? Mode,
    ulong? GeneratedAt,
    string? Degrade);
