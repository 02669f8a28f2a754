/*
 * Builds the two recovery log records in one place, choosing a severity level from the outcome and
 * passing the caller's server, code and detail text through unchanged.
 */
namespace SyveZa.Core;

/// <summary>
/// 两种恢复日志一处构造：<c>vpn.auto_reconnect</c> 与 <c>vpn.tunnel.health</c>。
/// </summary>
public static class RecoveryTelemetry
{
    public const string AutoReconnectType = "vpn.auto_reconnect";
    public const string TunnelHealthType = "vpn.tunnel.health";
    public const string StateDegraded = "degraded";
    public const string StateRecovered = "recovered";

    public static TelemetryRecord AutoReconnect(string server, bool ok, string code, string detail)
        => new(AutoReconnectType, ok ? "info" : "error", server, code, detail, 0, null);

    public static TelemetryRecord TunnelHealth(string server, string state, string cause, long degradedForSec)
        => new(TunnelHealthType, state == StateDegraded ? "warn" : "info", server, state, cause,
            degradedForSec * 1000, null);
}
