using System;
using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>
/// Host failure catalog: engine-table rows duplicated as Host rows, Host-only
/// rows, and the UI-synthesized host crash entry.
/// </summary>
public static class FailureCatalog
{
    /// <summary>
    /// Rows share these stage arrays. Row wraps each one in a read-only view without copying it, so
    /// every row built from the same array sees any change made to it.
    /// </summary>
    private static readonly string[] Adapter = { "adapter" };
    private static readonly string[] EngineStart = { "engine_start" };
    private static readonly string[] Handshake = { "handshake" };

    /// <summary>
    /// Host taxonomy rows at their wire strings: engine-table duplicates
    /// followed by Host-only rows.
    /// </summary>
    public static IReadOnlyList<FailureEntry> HostIds { get; } = Array.AsReadOnly(new[]
    {
        Row("tun_fd",                  -20, FailureLocus.Local,   FailureOrigin.EngineTable, Adapter,                          "engine.tun_fd"),
        Row("tun_io",                  -21, FailureLocus.Local,   FailureOrigin.EngineTable, Adapter,                          "engine.tun_io"),
        Row("config_parse",            -40, FailureLocus.Local,   FailureOrigin.EngineTable, EngineStart,                         "engine.config_parse"),
        Row("config_unsupported",      -41, FailureLocus.Local,   FailureOrigin.EngineTable, EngineStart,                         "engine.config_unsupported"),
        Row("handshake_failed",        -60, FailureLocus.Remote,  FailureOrigin.EngineTable, Handshake,                          "engine.handshake_failed"),
        Row("handshake_timeout",       -61, FailureLocus.Remote,  FailureOrigin.EngineTable, new[] { "handshake", "proof" }, "engine.handshake_timeout"),
        Row("auth_rejected",           -62, FailureLocus.Remote,  FailureOrigin.EngineTable, Handshake,                          "engine.auth_rejected"),
        Row("unknown",                 -99, FailureLocus.Unknown, FailureOrigin.EngineTable, new[] { "handshake", "engine_start" }, "engine.unknown"),
        Row("adapter_failed",            0, FailureLocus.Local,   FailureOrigin.Host,        Adapter,                          "ne.adapter_failed"),
        Row("route_failed",              0, FailureLocus.Local,   FailureOrigin.Host,        new[] { "takeover" },             "ne.route_failed"),
        Row("host_start_failed",         0, FailureLocus.Local,   FailureOrigin.Host,        EngineStart,                      "ne.host_start_failed"),
    });

    /// <summary>
    /// UI-synthesized host crash entry, resolvable through <see cref="ById"/>.
    /// </summary>
    public static FailureEntry HostCrashed { get; } = Row(
        "host_crashed", 0, FailureLocus.Local, FailureOrigin.Ui, Array.Empty<string>(), "ne.host_crashed");

    /// <summary>Telemetry codes of the failures the UI synthesizes itself.</summary>
    public static IReadOnlyList<string> UiSynthesizedTelemetry { get; } = Array.AsReadOnly(new[]
    {
        "ne.host_not_ready",
        "ne.host_crashed",
        "ne.switch_teardown_timeout",
        "ne.superseded_by_disconnect",
    });

    /// <summary>Resolves any catalog id — engine-table or Host — for terminal
    /// lifecycle policies keyed across both sources. Null for unknown ids.</summary>
    public static FailureEntry? ById(string id)
    {
        // This is a linear ordinal scan and the first match wins, so a later row with a duplicate
        // id could never be reached. A null id matches nothing and falls through to null.
        foreach (var e in HostIds)
            if (string.Equals(e.Id, id, StringComparison.Ordinal))
                return e;
        // HostCrashed is not in HostIds, so it needs its own check after the scan. Without it, the
        // UI-synthesized entry would resolve to null.
        return string.Equals(HostCrashed.Id, id, StringComparison.Ordinal)
            ? HostCrashed
            : null;
    }

    /// <summary>
    /// Stages is stored as a read-only view over the caller's array. Host-only and UI rows pass
    /// code 0, which lands them in the local-system copy, not ourbug.
    /// </summary>
    private static FailureEntry Row(
        string id,
        int code,
        FailureLocus locus,
        FailureOrigin origin,
        string[] stages,
        string telemetry) =>
        new(id, code, locus, origin, Array.AsReadOnly(stages), telemetry);
}
