/*
 * Derives the traffic-rule country from a manual setting and, in Auto, from a ranked chain of
 * signals: a fresh geo lookup, a known IANA time zone, a fresh node country, then the UI language.
 * Resolve tries each signal in that order, and the first one that maps to one of the three
 * countries wins. An unmapped geo or node code therefore falls through to the next signal instead
 * of ending the chain. Tag and Wire turn the result into the short strings used in cache keys,
 * decision details and reports.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using static System.StringComparer;

namespace SyveZa.Core;

/// <summary>
/// 国家解析一条：命中的 <see cref="PackCountry"/>（None 是合法结果）+ 命中来源。
/// 记录类（record）。
/// </summary>
public sealed record CountryResolution(PackCountry? Country, CountrySource Source);

/// <summary>
/// 国家解析 —— 纯函数组,无 I/O、无全局时钟;所有外部量(Geo/Node/now)都显式入参。
/// 实际优先级(Resolve):Manual > Geo(7 天内)> IANA 时区 > Node(7 天内)> Language > None。
/// </summary>
public static class CountryResolver {

    /// <summary>Geo 覆盖国家新鲜窗。</summary>
    public static readonly TimeSpan GeoMaxAge = TimeSpan.FromDays(7);
    /// <summary>Node 覆盖国家新鲜窗。</summary>
    public static readonly TimeSpan NodeMaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Exact IANA names, matched case-sensitively. The three sets share no entry, so the check
    /// order in FromTimeZone never changes the answer. Link names such as PRC sit beside the
    /// canonical names, so either form maps.
    /// </summary>
    private static readonly FrozenSet<string> CnTimeZones = new[] {
        "Asia/Shanghai", "Asia/Urumqi", "Asia/Chongqing", "Asia/Chungking", "Asia/Harbin", "Asia/Kashgar", "PRC",
    }.ToFrozenSet(Ordinal);

    private static readonly FrozenSet<string> IrTimeZones = new[] {
        "Asia/Tehran", "Iran",
    }.ToFrozenSet(Ordinal);

    private static readonly FrozenSet<string> RuTimeZones = new[] {
        "Europe/Kaliningrad", "Europe/Moscow", "W-SU",
        "Europe/Kirov", "Europe/Volgograd", "Europe/Astrakhan", "Europe/Saratov", "Europe/Ulyanovsk", "Europe/Samara",
        "Asia/Yekaterinburg", "Asia/Omsk", "Asia/Novosibirsk", "Asia/Barnaul", "Asia/Tomsk", "Asia/Novokuznetsk", "Asia/Krasnoyarsk", "Asia/Irkutsk", "Asia/Chita", "Asia/Yakutsk", "Asia/Khandyga", "Asia/Vladivostok", "Asia/Ust-Nera", "Asia/Magadan", "Asia/Sakhalin", "Asia/Srednekolymsk", "Asia/Kamchatka", "Asia/Anadyr",
    }.ToFrozenSet(Ordinal);

    /// <summary>(CN, IR, RU) 时区表。</summary>
    public static IReadOnlyList<IReadOnlySet<string>> TimeZoneSets { get; } = [CnTimeZones, IrTimeZones, RuTimeZones];

    /// <summary>
    /// 解析生效有效国家。
    /// </summary>
    /// <param name="manual">国家设置;非 Auto 时直接采用。</param>
    /// <param name="geo">(国家码, geo.pollAt);geo.pollAt 为墙钟 UTC。</param>
    /// <param name="language">UI 语言(如 "zh-CN")。</param>
    /// <param name="timeZoneId">已映射的 IANA 时区;未跑时区映射传 null。</param>
    /// <param name="node">(节点国家码, 节点时间)。</param>
    /// <param name="now">墙钟 UTC。调用方传入时钟,本类不读 DateTime.UtcNow。</param>
    public static CountryResolution Resolve(
        RoutingCountrySetting manual,
        (string Iso, DateTimeOffset At)? geo,
        string language,
        string? timeZoneId,
        (string Iso, DateTimeOffset At)? node,
        DateTimeOffset now) {
        // Language is checked before the manual switch, so a null language throws even when a
        // manual setting would have answered.
        ArgumentNullException.ThrowIfNull(language);
        // Any manual choice short-circuits every other signal. Other yields a null country with
        // source Manual, which Tag writes as other but Wire keeps distinct from None.
        switch (manual) {
            case RoutingCountrySetting.Cn:
                return new(PackCountry.Cn, CountrySource.Manual);
            case RoutingCountrySetting.Ru:
                return new(PackCountry.Ru, CountrySource.Manual);
            case RoutingCountrySetting.Ir:
                return new(PackCountry.Ir, CountrySource.Manual);
            case RoutingCountrySetting.Other:
                return new(null, CountrySource.Manual);
            case RoutingCountrySetting.Auto:
                break;
            default:
                // A value outside the declared enum, such as a cast integer, throws rather than
                // being treated as Auto.
                throw new ArgumentOutOfRangeException(nameof(manual));
        }

        // Age is now minus the poll time. Exactly 7 days old still counts, and a poll time later
        // than now gives a negative age, which also passes. Example: IR polled 6 days ago gives Ir
        // from Geo, while IR polled 8 days ago moves on to the time zone.
        if (geo is { } g && now - g.At <= GeoMaxAge) {
            if (FromIso(g.Iso) is { } gc) return new(gc, CountrySource.Geo);
        }
        // A null id skips this step, and the time zone outranks the node country even when both
        // are known.
        if (timeZoneId is not null && FromTimeZone(timeZoneId) is { } tc) return new(tc, CountrySource.Timezone);
        // Same freshness rule as Geo, with its own 7-day window. It is reached only when neither
        // geo nor time zone produced a country.
        if (node is { } n && now - n.At <= NodeMaxAge) {
            if (FromIso(n.Iso) is { } nc) return new(nc, CountrySource.Node);
        }
        // Last signal. If the language prefix is unknown, the result is a null country with source
        // None.
        if (FromLanguage(language) is { } lc) return new(lc, CountrySource.Language);
        return new(null, CountrySource.None);
    }

    /// <summary>ISO 国家码 → <see cref="PackCountry"/>。</summary>
    public static PackCountry? FromIso(string code) {
        ArgumentNullException.ThrowIfNull(code);
        // Upper-casing makes the match case-insensitive, so cn and Cn both give Cn. Any other
        // code, including three-letter forms, gives null.
        switch (code.ToUpperInvariant()) {
            case "CN":
                return PackCountry.Cn;
            case "RU":
                return PackCountry.Ru;
            case "IR":
                return PackCountry.Ir;
            default:
                return null;
        }
    }

    /// <summary>UI 语言 → <see cref="PackCountry"/>。</summary>
    public static PackCountry? FromLanguage(string language) {
        ArgumentNullException.ThrowIfNull(language);
        var lower = language.ToLowerInvariant();
        // Prefix match on the lower-cased tag: zh-TW, zh-Hans and ZH all give Cn, and fa-IR gives
        // Ir. Any string that begins with these letters matches.
        if (lower.StartsWith("zh", StringComparison.Ordinal)) return PackCountry.Cn;
        if (lower.StartsWith("ru", StringComparison.Ordinal)) return PackCountry.Ru;
        if (lower.StartsWith("fa", StringComparison.Ordinal)) return PackCountry.Ir;
        return null;
    }

    /// <summary>已自行映射到的 IANA 时区 → <see cref="PackCountry"/>。</summary>
    public static PackCountry? FromTimeZone(string ianaId) {
        ArgumentNullException.ThrowIfNull(ianaId);
        // Ordinal lookup with no case folding, so asia/shanghai gives null.
        if (CnTimeZones.Contains(ianaId)) return PackCountry.Cn;
        if (IrTimeZones.Contains(ianaId)) return PackCountry.Ir;
        if (RuTimeZones.Contains(ianaId)) return PackCountry.Ru;
        return null;
    }

    /// <summary>解析结果 → 标签:<see cref="PackCountry.Cn"/>/<see cref="PackCountry.Ru"/>/<see cref="PackCountry.Ir"/> → "cn"/"ru"/"ir";None → "other"。</summary>
    public static string Tag(PackCountry? country) {
        // A null country, whether from None or from a manual Other, is written as other.
        if (country is null) {
            return "other";
        }

        switch (country.Value) {
            case PackCountry.Cn:
                return "cn";
            case PackCountry.Ru:
                return "ru";
            case PackCountry.Ir:
                return "ir";
            default:
                // An enum value outside the three countries throws instead of producing a tag.
                throw new ArgumentOutOfRangeException(nameof(country));
        }
    }

    /// <summary>解析来源 → <c>country.source</c> 的有线词。</summary>
    public static string Wire(CountrySource source) {
        // Each source maps to one lowercase word. An undefined value throws.
        switch (source) {
            case CountrySource.Manual:
                return "manual";
            case CountrySource.Geo:
                return "geo";
            case CountrySource.Timezone:
                return "timezone";
            case CountrySource.Node:
                return "node";
            case CountrySource.Language:
                return "language";
            case CountrySource.None:
                return "none";
            default:
                throw new ArgumentOutOfRangeException(nameof(source));
        }
    }
}
