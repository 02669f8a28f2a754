/*
 * Answers protocol flag reads for the Windows host from a fixed table of flag rows. Rows is
 * indexed once into ByKey, and IsOff, IsOn and Int on the single Shared instance all read through
 * ValueOf. Only a row whose Use is Set yields its stored Value, so an unknown key, an Absent row
 * and a NotApplicable row all read as null. FlagRead then turns that value into a yes or no:
 * IsOn("udp_relay") sees 1 and is true, and IsOff("spread") sees 0 and is true. IsOn("smart_kill")
 * and IsOff("smart_kill") are both false because that row is Absent and reads as null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Frozen;

namespace SyveZa.Core;

/// <summary>
/// Windows host by-value source for the protocol flag rows.
/// Only rows with Use=Set yield a value; every other row and every unknown
/// key reads as null.
/// </summary>
public sealed class WindowsFlags : IFlagSource
{
    /// <summary>The canonical protocol flag rows.</summary>
    public static IReadOnlyList<FlagRow> Rows { get; } = Array.AsReadOnly(new[]
    {
        new FlagRow("smart_kill", null, FlagUse.Absent, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("race", null, FlagUse.Absent, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("preprobe", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("host_budget_ms", null, FlagUse.NotApplicable, FlagKind.Value, FlagOwner.Mainline),
        new FlagRow("hy2_probe", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("sweep", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("review", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.None),
        new FlagRow("learn_silent", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("load", null, FlagUse.Absent, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("spread", 0, FlagUse.Set, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("proto_score", null, FlagUse.Absent, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("live_monitor", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("probe_line", null, FlagUse.Absent, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("reality_first", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("proof_gate", null, FlagUse.Absent, FlagKind.Off, FlagOwner.Mainline),
        new FlagRow("reswitch", null, FlagUse.Absent, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("udp_reject", null, FlagUse.Absent, FlagKind.Off, FlagOwner.Config),
        new FlagRow("udp_relay", 1, FlagUse.Set, FlagKind.On, FlagOwner.Config),
        new FlagRow("udp_relay_quic", 0, FlagUse.Set, FlagKind.On, FlagOwner.Config),
        new FlagRow("resilience_switch", null, FlagUse.Absent, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("reality_first_peak", null, FlagUse.NotApplicable, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("external_on_unsold", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.None),
        new FlagRow("hy2_first", 1, FlagUse.Set, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("strict_silent", null, FlagUse.NotApplicable, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("escape_back", 1, FlagUse.Set, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("verdict_443_port_aware", null, FlagUse.NotApplicable, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("escape_hop2", null, FlagUse.Absent, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("direct_tcp_timeout_ms", null, FlagUse.Absent, FlagKind.Value, FlagOwner.Config),
        new FlagRow("region_tz", null, FlagUse.Absent, FlagKind.Off, FlagOwner.Config),
        new FlagRow("race_nowait", null, FlagUse.NotApplicable, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("proto_auto_only", 0, FlagUse.Set, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("fail_chain", 1, FlagUse.Set, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("local_first", null, FlagUse.Absent, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("hy2_loss_switch", null, FlagUse.Absent, FlagKind.Level, FlagOwner.Mainline),
        new FlagRow("hy2_stall_switch", null, FlagUse.Absent, FlagKind.Level, FlagOwner.Mainline),
        new FlagRow("cdn_fallback", null, FlagUse.NotApplicable, FlagKind.Level, FlagOwner.None),
        new FlagRow("cdn_measure", null, FlagUse.NotApplicable, FlagKind.Level, FlagOwner.None),
        new FlagRow("cdn_sticky", null, FlagUse.NotApplicable, FlagKind.On, FlagOwner.None),
        new FlagRow("hy2_sweep_judge", null, FlagUse.NotApplicable, FlagKind.Level, FlagOwner.Mainline),
        new FlagRow("tier_data_v2", null, FlagUse.Absent, FlagKind.Level, FlagOwner.Mainline),
        new FlagRow("diag_sentry", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.Ui),
        new FlagRow("boot_v2", null, FlagUse.NotApplicable, FlagKind.Level, FlagOwner.Phase3),
        new FlagRow("boot_nodeprobe", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.Phase3),
        new FlagRow("hy2_stale", null, FlagUse.NotApplicable, FlagKind.Level, FlagOwner.ConfigGate),
        new FlagRow("hy2_obs", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.ConfigGate),
        new FlagRow("hy2_auth_wait", null, FlagUse.NotApplicable, FlagKind.Level, FlagOwner.ConfigGate),
        new FlagRow("aw_trace", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.ConfigGate),
        new FlagRow("proof_trace", null, FlagUse.NotApplicable, FlagKind.Off, FlagOwner.ConfigGate),
        new FlagRow("hy2_ok_pin", null, FlagUse.NotApplicable, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("edge_line_key", null, FlagUse.NotApplicable, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("hy2_auth_hold", null, FlagUse.NotApplicable, FlagKind.Level, FlagOwner.Mainline),
        new FlagRow("once_reality", null, FlagUse.NotApplicable, FlagKind.On, FlagOwner.Mainline),
        new FlagRow("stall_probe", null, FlagUse.NotApplicable, FlagKind.On, FlagOwner.Mainline),
    });

    /// <summary>
    /// Static fields initialize in textual order, so this index must stay declared below Rows,
    /// which it reads. Keys are compared ordinally, so "Spread" does not find the "spread" row. A
    /// repeated key in Rows makes ToFrozenDictionary throw while the type initializes.
    /// </summary>
    private static readonly FrozenDictionary<string, FlagRow> ByKey = Rows.ToFrozenDictionary(
        r => r.Key,
        System.StringComparer.Ordinal);

    /// <summary>
    /// One shared instance holds no state of its own; every read goes through the static ByKey
    /// index.
    /// </summary>
    public static WindowsFlags Shared { get; } = new WindowsFlags();
    /// <summary>
    /// The private constructor keeps Shared as the only way to obtain an instance.
    /// </summary>
    private WindowsFlags() { }

    /// <inheritdoc />
    public bool IsOff(string key) => FlagRead.IsOffValue(ValueOf(key));

    /// <inheritdoc />
    public bool IsOn(string key) => FlagRead.IsOnValue(ValueOf(key));

    /// <inheritdoc />
    public int? Int(string key) => ValueOf(key);

    /// <summary>
    /// This is the lookup behind all three interface members, which differ only in how they read
    /// its result. It never consults a row's Kind or Owner.
    /// </summary>
    private static int? ValueOf(string key)
    {
        // A null key fails here with ArgumentNullException instead of being read as an unknown
        // flag.
        ArgumentNullException.ThrowIfNull(key);
        // An unknown key and any row whose Use is not Set both give null, which FlagRead treats as
        // neither on nor off. For example, "preprobe" is NotApplicable and reads as null, so IsOn
        // and IsOff are both false.
        if (!ByKey.TryGetValue(key, out var flag) || flag.Use != FlagUse.Set)
            return null;
        // A Set row returns its stored value, which can be 0. For example, "udp_relay_quic" yields
        // 0, so Int gives 0, IsOff is true and IsOn is false, even though its Kind is On.
        return flag.Value;
    }
}
