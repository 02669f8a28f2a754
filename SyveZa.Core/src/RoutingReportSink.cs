/*
 * Turns each host routing report into one log line and at most two telemetry warnings. A report
 * that fails to parse logs a short line and sends nothing. Otherwise the line lists the attempt
 * id, the phase word, the slot count and every LogKeys counter. The raw phase then decides whether
 * the settled health check or the boot degrade check runs.
 */
using System;
using System.Globalization;
using System.Text;

namespace SyveZa.Core;

/// <summary>
/// 路由报告 sink:
/// 把 <see cref="HostRouting"/>(phase 词 + <see cref="RoutingStatsReport"/> 槽)译成 log 行与遥测事件
/// (<c>vpn.routing.fallback_global</c>、<c>engine.direct.health</c>)。
/// phase 只透出 boot/settled,其他一律 other。
/// </summary>
public sealed class RoutingReportSink : IRoutingReportSink {
    public const string DirectHealthEvent = "engine.direct.health";
    public const string DirectHealthCode = "direct_health";
    public const string EngineDegradedPrefix = "engine_degraded_"; // 后接原因码

    /// <summary>
    /// The order here fixes the order of the key=value pairs on the log line.
    /// </summary>
    public static readonly string[] LogKeys = ["loaded", "degraded", "reason", "mode", "bytes", "dns_domestic", "dns_tunnel", "dns_retry", "dns_fail", "direct_udp_fail", "dns_aaaa_filtered", "direct_v6_via_tunnel", "direct_tcp_connect_fail"];

    public RoutingReportSink(ITelemetrySink telemetry, Action<string> log) {
        ArgumentNullException.ThrowIfNull(telemetry);
        ArgumentNullException.ThrowIfNull(log);
        this.telemetry = telemetry;
        this.log = log;
    }

    public void OnRouting(SessionRef session, HostRouting report) {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(report);
        var phase = PhaseWord(report.Phase);
        switch (RoutingStatsReport.TryParse(report)) {
            case null:
                log($"routing parse_failed phase={phase}");
                return;
            case { } stats: {
                // Invariant culture keeps numbers free of locale formatting. An id that fails
                // HexOrDash is written as attempt=-.
                var line = new StringBuilder("routing attempt=").Append(HexOrDash(stats.AttemptId)).Append(" phase=").Append(phase).Append(" slots_len=").Append(stats.SlotsLen.ToString(CultureInfo.InvariantCulture));
                foreach (var key in LogKeys) line.Append(' ').Append(key).Append('=').Append(stats.Get(key).ToString(CultureInfo.InvariantCulture));
                log(line.ToString());
                // settled:直连健康计数有非零时上报
                if (string.Equals(report.Phase, "settled", StringComparison.Ordinal)) {
                    var dnsRetry = stats.Get("dns_retry");
                    var dnsFail = stats.Get("dns_fail");
                    var udpFail = stats.Get("direct_udp_fail");
                    var aaaa = stats.Get("dns_aaaa_filtered");
                    var v6viaTunnel = stats.Get("direct_v6_via_tunnel");
                    var directTcpFail = stats.Get("direct_tcp_connect_fail");
                    // One warning carries all six counters. For example, dns_fail=2 with the rest
                    // at zero still sends it, while all zeros sends nothing.
                    if (dnsRetry != 0 || dnsFail != 0 || udpFail != 0 || aaaa != 0 || v6viaTunnel != 0 || directTcpFail != 0) telemetry.Log(new TelemetryRecord(DirectHealthEvent, "warn", session.Target, DirectHealthCode, string.Create(CultureInfo.InvariantCulture, $"phase=settled dnsRetry={dnsRetry} dnsFail={dnsFail} udpFail={udpFail} aaaaFiltered={aaaa} v6ViaTunnel={v6viaTunnel} directTcpFail={directTcpFail}"), null, null));
                }

                // boot 降级（degraded≠0）
                if (string.Equals(report.Phase, "boot", StringComparison.Ordinal) && stats.Get("degraded") != 0)
                    telemetry.Log(new TelemetryRecord("vpn.routing.fallback_global", "warn", session.Target, EngineDegradedPrefix + stats.Get("reason").ToString(CultureInfo.InvariantCulture), string.Create(CultureInfo.InvariantCulture, $"loaded={stats.Get("loaded")} bytes={stats.Get("bytes")} mode={stats.Get("mode")}"), null, null));
                break;
            }
        }
    }

    /// <summary>报告的 phase 词 → 受控词：只 <c>boot</c>/<c>settled</c> 透出，其他一律 <c>other</c>。</summary>
    internal static string PhaseWord(string phase) => phase is "boot" or "settled" ? phase : "other";

    /// <summary>attempt id 仅在 1–64 位 ASCII hex 时原样写出,否则固定写成 <c>-</c>。</summary>
    internal static string HexOrDash(string id) {
        // char.IsAsciiHexDigit accepts both cases. Example: ab12 and AB12 are kept; an empty id, a
        // 65-character id, or ab-12 (because of the dash) becomes -.
        if (id.Length == 0 || id.Length > 64) return "-";
        foreach (var ch in id) if (!char.IsAsciiHexDigit(ch)) return "-";
        return id;
    }

    /// <summary>
    /// Both fields are set once in the constructor and are never null.
    /// </summary>
    private readonly ITelemetrySink telemetry;
    private readonly Action<string> log;
}
