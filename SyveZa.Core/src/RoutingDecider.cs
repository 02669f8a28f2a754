/*
 * Produces the current routing decision. It pulls a fresh input snapshot, resolves the country,
 * locates the rule pack and passes everything to RoutingPlanner. The last cacheable decision is
 * held in a single-entry cache keyed by mode word, country tag and source word, and one lock
 * guards it. Repeated calls that resolve the same way skip the pack lookup and the header read.
 */
using System;

namespace SyveZa.Core;

/// <summary>
/// 路由判定面 —— 纯计算;进程内。
/// 同一输入缓存结果(仅缓存无降级或用户全局模式的结果);
/// 决策缺省文案不入本类,UI 层据 <see cref="RoutingDecision.Degrade"/> 映射。
/// </summary>
public sealed class RoutingDecider : IRoutingDecider {
    private readonly Func<RoutingInputs> inputs;
    private readonly Func<PackCountry, string?> packPath;
    private readonly IFlagSource flags;
    private readonly IClock clock;

    public RoutingDecider(Func<RoutingInputs> inputs, Func<PackCountry, string?> packPath, IFlagSource flags, IClock clock) {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(packPath);
        ArgumentNullException.ThrowIfNull(flags);
        ArgumentNullException.ThrowIfNull(clock);
        this.inputs = inputs;
        this.packPath = packPath;
        this.flags = flags;
        this.clock = clock;
    }

    /// <summary>
    /// 解析链。外部量(Geo/Node/now/时区映射)在此取齐。
    /// 时区开关未关闭时,把 Windows 时区映射为 IANA 后交 <see cref="CountryResolver.Resolve"/>。
    /// </summary>
    public static CountryResolution Resolve(RoutingInputs input, IFlagSource flags, DateTimeOffset now) {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(flags);

        string? iana = null;
        // Turning off the region_tz flag, or having no Windows id, leaves iana null so the
        // resolver skips the time-zone step. A null result from the mapping has the same effect.
        if (!flags.IsOff("region_tz") && input.WindowsTimeZoneId is { } win) iana = WindowsTimeZoneMap.ToIana(win, input.Territory);

        return CountryResolver.Resolve(input.Country, input.Geo, input.Language, iana, input.Node, now);
    }

    public RoutingDecision Decide() {
        // The delegate runs on every call, so each decision sees current settings and
        // observations. A null snapshot is an error.
        var input = inputs() ?? throw new InvalidOperationException("RoutingDecider 的 inputs 回了 null");
        var resolution = Resolve(input, flags, clock.UtcNow);
        // Example key: smart|cn|geo. Resolution happens outside the lock; only the cache check,
        // the pack lookup and planning are serialized.
        var key = $"{RoutingSettings.Wire(input.Mode)}|{CountryResolver.Tag(resolution.Country)}|{CountryResolver.Wire(resolution.Source)}";
        lock (gate) {
            if (cacheValue is not null && string.Equals(cacheKey, key, StringComparison.Ordinal)) return cacheValue;
            string? resolvedPack = null;
            ulong? resolvedGeneratedAt = null;
            // The pack is looked up only in Smart mode with a resolved country. Otherwise the
            // planner receives null pack and null timestamp.
            if (input.Mode == RoutingModeSetting.Smart && resolution.Country is { } c) {
                resolvedPack = packPath(c);
                if (resolvedPack is not null) resolvedGeneratedAt = RulePackHeader.TryReadGeneratedAt(resolvedPack);
            }

            var d = RoutingPlanner.Plan(input.Mode, input.Country, resolution, resolvedPack, resolvedGeneratedAt);
            // A decision degraded for a missing pack is not stored, so a later call looks for the
            // pack again. Undegraded and user_global decisions replace any earlier entry.
            if (d.Degrade is null || string.Equals(d.Degrade, RoutingPlanner.UserGlobalDegrade, StringComparison.Ordinal)) {
                cacheKey = key;
                cacheValue = d;
            }
            return d;
        }
    }

    /// <summary>
    /// The lock keeps cacheKey and cacheValue consistent as a pair. A null cacheValue means nothing
    /// has been cached yet.
    /// </summary>
    private readonly object gate = new();
    private string? cacheKey;
    private RoutingDecision? cacheValue;
}
