/*
 * Reads and writes the stored routing mode and country strings. Parsing is exact and
 * case-sensitive and falls back to Smart and Auto. Every Wire output parses back to the same
 * value.
 */
using System;

namespace SyveZa.Core;

/// <summary>
/// 路由模式 / 国家设置的存储键与线格式。
/// 非法值 → 默认:
/// <c>ParseMode</c> × 智慧 | <c>ParseCountry</c> × 自动。
/// </summary>
public static class RoutingSettings {
    public const string ModeKey = "ns.routingMode";
    public const string CountryKey = "ns.routingCountry";
    /// <summary>
    /// Only the exact string global selects Global. Null, Global or smart all give Smart.
    /// </summary>
    public static RoutingModeSetting ParseMode(string? raw) => string.Equals(raw, "global", StringComparison.Ordinal) ? RoutingModeSetting.Global : RoutingModeSetting.Smart;

    /// <summary>
    /// cn, ru, ir and other map directly. Null, CN or auto all give Auto.
    /// </summary>
    public static RoutingCountrySetting ParseCountry(string? raw) => raw switch {
        "cn" => RoutingCountrySetting.Cn,
        "ru" => RoutingCountrySetting.Ru,
        "ir" => RoutingCountrySetting.Ir,
        "other" => RoutingCountrySetting.Other,
        _ => RoutingCountrySetting.Auto,
    };

    /// <summary>
    /// An undefined enum value throws instead of being written.
    /// </summary>
    public static string Wire(RoutingModeSetting mode) => mode switch {
        RoutingModeSetting.Smart => "smart",
        RoutingModeSetting.Global => "global",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    public static string Wire(RoutingCountrySetting country) => country switch {
        RoutingCountrySetting.Auto => "auto",
        RoutingCountrySetting.Cn => "cn",
        RoutingCountrySetting.Ru => "ru",
        RoutingCountrySetting.Ir => "ir",
        RoutingCountrySetting.Other => "other",
        _ => throw new ArgumentOutOfRangeException(nameof(country)),
    };
}
