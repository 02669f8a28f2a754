/*
 * Maps a failed connection start to a Decision: the Landing the display moves to, whether the
 * notice is cleared, and whether the failure was surfaced to the user. Key and KindName turn
 * Message and Kind values into fixed strings and throw on values outside the enums. The
 * five-argument Decide returns Untouched unless owned is true; otherwise it hands off to the
 * four-argument overload.
 */
namespace SyveZa.Core;

/// 连接启动失败时的收尾判定：按失败种类、当前隧道状态与是否用户发起，决定落到哪种展示态、是否清通知、是否已向用户展示。
public static class SyncFailExit
{
    /// 收尾态：
    /// - Keep：不动展示
    /// - Disconnected：退到断开
    /// - Error：带失败文案的错误态
    public abstract record Landing
    {
        /// <summary>
        /// The private constructor leaves the three nested records as the only Landing subtypes.
        /// </summary>
        private Landing()
        {
        }

        public sealed record Keep : Landing;

        public sealed record Disconnected : Landing;

        public sealed record Error(Message Message) : Landing;
    }

    /// 失败文案。
    public enum Message
    {
        FailHint,
        VpnService,
        NeedVpnPermission,
    }

    /// 失败种类。
    public enum Kind
    {
        ManagerNotReady,
        EngineConfig,
        StartFailed,
        PermissionDenied,
    }

    public static string Key(Message message) => message switch
    {
        Message.FailHint => "connect.fail.hint",
        Message.VpnService => "connect.fail.local.vpn_service",
        Message.NeedVpnPermission => "connect.need_vpn_permission",
        _ => throw new ArgumentOutOfRangeException(nameof(message)),
    };

    public static string KindName(Kind kind) => kind switch
    {
        Kind.ManagerNotReady => "manager_not_ready",
        Kind.EngineConfig => "engine_config",
        Kind.StartFailed => "start_failed",
        Kind.PermissionDenied => "permission_denied",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// 未持有（owned=false）一律不动展示。
    public static Decision Decide(Kind kind, TunnelStatus status, bool gateAwaiting, bool chainUserInitiated,
        bool owned)
    {
        ArgumentNullException.ThrowIfNull(status);
        return owned ? Decide(kind, status, gateAwaiting, chainUserInitiated) : Decision.Untouched;
    }

    public sealed record Decision(
        Landing Landing,
        bool ClearsNotice,
        bool Surfaced)
    {
        /// <summary>
        /// Keep with both flags false, held as one shared instance.
        /// </summary>
        public static Decision Untouched { get; } = new(new SyncFailExit.Landing.Keep(), false, false);
    }

    public static Decision Decide(Kind kind, TunnelStatus status, bool gateAwaiting, bool chainUserInitiated)
    {
        ArgumentNullException.ThrowIfNull(status);
        bool chain = chainUserInitiated;
        switch (kind)
        {
            case Kind.ManagerNotReady:
                // An awaiting gate takes priority over the status, so even Connecting stays
                // untouched.
                if (gateAwaiting)
                {
                    return Decision.Untouched;
                }
                switch (status)
                {
                    case TunnelStatus.Connecting:
                        return new(chain ? new Landing.Error(Message.FailHint) : new Landing.Disconnected(), true, chain);
                    case TunnelStatus.Disconnected or TunnelStatus.Error:
                        // The tunnel is already down: only a user-initiated chain shows the VPN
                        // service error, and an automatic one changes nothing, not even the
                        // notice.
                        return chain ? new(new Landing.Error(Message.VpnService), true, true) : Decision.Untouched;
                    case TunnelStatus.Connected or TunnelStatus.Degraded or TunnelStatus.Disconnecting:
                        // A tunnel that is up, degraded or stopping is not disturbed by this
                        // failure.
                        return Decision.Untouched;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(status));
                }
            // Example: chain true gives Error(FailHint), ClearsNotice true and Surfaced true.
            // Chain false gives Disconnected, ClearsNotice true and Surfaced false. Gate and
            // status are ignored here.
            case var k when k is Kind.EngineConfig or Kind.StartFailed:
                return new(chain ? new Landing.Error(Message.FailHint) : new Landing.Disconnected(), true, chain);
            case Kind.PermissionDenied:
                // Same shape, but the user-initiated case asks for VPN permission.
                return new(chain ? new Landing.Error(Message.NeedVpnPermission) : new Landing.Disconnected(), true, chain);
            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }
}
