/*
 * Maps mode, country setting, resolution and the located pack onto a RoutingDecision. Each
 * decision pairs engine routing, a degrade word and a detail record that repeats the country tag
 * and source words.
 */
using System;

namespace SyveZa.Core;

/// <summary>
/// 路由判定链 —— 纯函数组,无 I/O、无全局时钟。
/// </summary>
public static class RoutingPlanner {
    public const string SeedMissingDegrade = "seed_missing_in_bundle"; // 无规则包(捆绑缺失)
    public const string UserGlobalDegrade = "user_global"; // 用户全局模式
    /// <summary>
    /// These mode words fill the detail record: global for rules (1) and (2), off for (3), and
    /// rules for (4).
    /// </summary>
    public const string ModeGlobal = "global";
    public const string ModeRules = "rules";
    public const string ModeOff = "off";

    /// <summary>
    /// 规则:
    /// (1) 用户全局模式 → 全局路由,降级词 <see cref="UserGlobalDegrade"/>;
    /// (2) 未解析出国家 → 全局路由,无降级;
    /// (3) 无规则包 → 无引擎路由,降级词 <see cref="SeedMissingDegrade"/>;
    /// (4) 否则规则模式,兜底走 proxy。
    /// </summary>
    public static RoutingDecision Plan(RoutingModeSetting mode, RoutingCountrySetting countrySetting, CountryResolution resolution, string? packPath, ulong? generatedAt) {
        ArgumentNullException.ThrowIfNull(resolution);
        var countryTag = CountryResolver.Tag(resolution.Country);
        var countrySource = CountryResolver.Wire(resolution.Source);
        // Global mode is checked before the country, so even a resolved country with a pack gets
        // global routing.
        if (mode == RoutingModeSetting.Global) return new(EngineRouting.GlobalMode, UserGlobalDegrade, new(mode, countrySetting, countryTag, countrySource, ModeGlobal, null, UserGlobalDegrade));

        PackCountry country;
        switch (resolution.Country) {
            case { } c:
                country = c;
                break;
            default:
                return new(EngineRouting.GlobalMode, null, new(mode, countrySetting, countryTag, countrySource, ModeGlobal, null, null));
        }

        // With no pack, engine routing is null and the detail records off. The pack timestamp is
        // dropped here.
        if (packPath is null) return new(null, SeedMissingDegrade, new(mode, countrySetting, countryTag, countrySource, ModeOff, null, SeedMissingDegrade));
        var pkey = RulePackCatalog.RulesPubkeyHex;
        var fb = EngineRoutingFallback.Proxy; // 规则模式兜底走 proxy
        // Domestic DNS is chosen for the resolved country. The generatedAt value reaches the
        // detail record only on this path.
        var ddns = RulePackCatalog.DomesticDns(country);
        return new(new(EngineRoutingMode.Rules, packPath, pkey, fb, ddns), null, new(mode, countrySetting, countryTag, countrySource, ModeRules, generatedAt, null)); // 规则模式
    }
}
