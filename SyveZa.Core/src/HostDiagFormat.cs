/*
 * Renders a host diagnostic reply as two line lists for the diagnostic report: a short summary and
 * a per-interface detail. Lines parses the raw JSON reply and formats every value through small
 * helpers: Num for non-negative integers, Flag for booleans, Rank for nullable numbers, and Word
 * for vocabulary strings checked against WordRe. A missing reply, a not-ok reply and an unreadable
 * reply each collapse to a single identical line in both lists. ProxyLine formats system-proxy
 * state that the caller reads itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SyveZa.Core;

/// <summary>把隔离宿主的诊断结果折成诊断报告的文本分节（冻结契约，铁律 1/2）：
/// 文本来源仅两处——宿主回包里的数值/布尔与受 Word() 允许集约束的取值、UI 自身常量；
/// 回包里的任何自由文本一律不入诊断报告。</summary>
public static partial class HostDiagFormat
{
    /// <summary>折叠节（概要）与详细节（每接口一条 + 其余 VPN + 耗时）；没有结果时两节等价。
    /// 契约：host/diag/request；win_detect.rs::DiagReport。</summary>
    public static (IReadOnlyList<string> Summary, IReadOnlyList<string> Detail) Lines(
        HostDiagResult? result, bool hostRunning)
    {
        if (result == null)
        {
            // With no result, hostRunning only decides which of two fixed markers is reported:
            // host_no_reply or host_not_running.
            var text = "host: " + (hostRunning ? "host_no_reply" : "host_not_running");
            return (new[] { text }, new[] { text });
        }
        try
        {
            // Required properties are read with GetProperty and EnumerateArray. A missing one
            // throws KeyNotFoundException and a wrong JSON kind throws InvalidOperationException,
            // and both land in the unreadable branch below.
            using var doc = JsonDocument.Parse(result.RawLine);
            var root = doc.RootElement;
            // 宿主不认本协议时回 bare unknown——它实际没检测，自动节绝不能把一个探测
            // 都没做过的空接口表当成"用户没启用 VPN"的结论（铁律 4：不谎报）。
            if (!result.Ok)
            {
                // A missing or non-string reason renders as none, and a reason outside the
                // vocabulary renders as <text>.
                var text = "ok: false reason=" + Word(Opt(root, "reason"));
                return (new[] { text }, new[] { text });
            }
            var detail = new List<string> { "ifaces_total: " + Num(root.GetProperty("ifaces_total")) };
            // 其余 VPN 适配器的类型：去重、有序，取值仍过 Word() 允许集。
            var otherVpns = new SortedSet<string>(StringComparer.Ordinal);
            // 本隧道接口上是否有 DNS。
            var dnsViaTunnel = false;
            // Each iface needs mtu and dns present. Optional fields fall back to none, ? or -
            // through the helpers.
            foreach (var i in root.GetProperty("ifaces").EnumerateArray())
            {
                var vpnKind = Opt(i, "vpn");
                // 没有 vpn 字段时不输出 vpn=（诊断事实，铁律 4）。
                var line = "iface kind=" + Word(Opt(i, "kind"));
                if (vpnKind != null) line += " vpn=" + Word(vpnKind);
                line += " up=" + Flag(i, "up")
                    + " mtu=" + Num(i.GetProperty("mtu"))
                    + " ipv4=" + Flag(i, "v4")
                    + " ipv6=" + Flag(i, "v6")
                    + " dns=" + Num(i.GetProperty("dns"))
                    + " default_v4=" + Rank(i, "def_v4")
                    + " default_v6=" + Rank(i, "def_v6")
                    + " half_routes=" + Flag(i, "half");
                detail.Add(line);
                // 本隧道（own）只看 DNS；其余 VPN 枚举出来。
                if (string.Equals(vpnKind, "own", StringComparison.Ordinal))
                {
                    // Count reads dns as a number, so dns_via_tunnel becomes true if any own
                    // interface reports a positive count. A non-numeric dns counts as zero.
                    dnsViaTunnel |= Count(i, "dns") > 0;
                }
                else if (vpnKind != null)
                {
                    // A vpn value outside the vocabulary is stored as <text>, so several such
                    // adapters collapse into one sorted entry.
                    otherVpns.Add(Word(vpnKind));
                }
            }
            detail.Add("dns_via_tunnel: " + (dnsViaTunnel ? "true" : "false"));
            detail.Add("other_vpn_adapters: "
                + (otherVpns.Count == 0 ? "none" : string.Join(",", otherVpns)));
            detail.Add("elapsed_ms: " + Num(root.GetProperty("elapsed_ms")));

            // Count treats missing or non-numeric values as 0, so this is true only when a numeric
            // count exceeds 1; for example, defaults_v4 of 2 gives true. The usable_defaults lines
            // below still throw if the property is missing.
            var multi = Count(root, "defaults_v4") > 1 || Count(root, "defaults_v6") > 1;
            var summary = new List<string>
            {
                "winner_v4: " + Word(Opt(root, "win_v4")),
                "winner_v6: " + Word(Opt(root, "win_v6")),
                "usable_defaults_v4: " + Num(root.GetProperty("defaults_v4")),
                "usable_defaults_v6: " + Num(root.GetProperty("defaults_v6")),
                "multiple_defaults: " + (multi ? "true" : "false"),
                "other_half_routes: " + Flag(root, "half_other"),
            };
            return (summary, detail);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException)
        {
            // 回包存在但不可读：两节都只给一条不可读标记。
            return (new[] { "diag_result: unreadable" }, new[] { "diag_result: unreadable" });
        }
    }

    /// <summary>系统代理节一行（铁律 8：诊断 DTO 禁止访问 UI/RasClient；取值由 UI 自己读）。
    /// 两项都取不到时为 not_available。</summary>
    public static string ProxyLine(bool? enabled, bool? pac)
    {
        // Only two unknowns yield not_available. A single known value prints with ? for the other,
        // for example (true, null) gives enabled=true pac=?.
        if (enabled == null && pac == null) return "system_proxy: not_available";
        return "system_proxy: enabled=" + Tri(enabled) + " pac=" + Tri(pac);
    }

    private static string Tri(bool? v) => v == null ? "?" : (v.Value ? "true" : "false");

    /// <summary>
    /// Returns null for a missing or non-string property, which Word then renders as none.
    /// </summary>
    private static string? Opt(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>非数值/负数/溢出一律归一为 "?"，绝不直接渲染
    /// （恶意或畸形宿主不能把坏数字带进诊断）。</summary>
    private static string Num(JsonElement v)
        => v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n >= 0
            ? n.ToString(CultureInfo.InvariantCulture) : "?";

    /// <summary>
    /// Unlike Num, this does not reject negatives. A missing, non-numeric or fractional value
    /// counts as 0.
    /// </summary>
    private static long Count(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// A missing property or an explicit JSON null renders as -, and any other value goes through
    /// Num, so a string becomes ?.
    /// </summary>
    private static string Rank(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? Num(v) : "-";

    /// <summary>
    /// Prints true or false only for JSON booleans. A missing or non-boolean property renders as ?.
    /// </summary>
    private static string Flag(JsonElement e, string name)
        => e.TryGetProperty(name, out var v)
           && v.ValueKind is JsonValueKind.True or JsonValueKind.False
           && v.GetBoolean() ? "true" : (v.ValueKind is JsonValueKind.True or JsonValueKind.False
               ? "false" : "?");

    /// <summary>只给受宿主词表控制的取值字段用（小写字母、数字、下划线，可带一个冒号分段，至多 32 字符），
    /// 白名单之外的取值折成 "&lt;text&gt;"，绝不回显进自由文本通道。</summary>
    private static string Word(string? s)
        => s == null ? "none"
            : (WordRe().IsMatch(s) ? s : "<text>");

    /// <summary>
    /// The lookahead caps the whole value at 32 characters from the allowed set. The body then
    /// permits one optional colon between two non-empty segments, so a:b passes while a:, :a, a:b:c
    /// and uppercase letters fall to &lt;text&gt;.
    /// </summary>
    [GeneratedRegex("^(?=[a-z0-9_:]{1,32}\\z)[a-z0-9_]+(?::[a-z0-9_]+)?\\z", RegexOptions.CultureInvariant)]
    private static partial Regex WordRe();
}
