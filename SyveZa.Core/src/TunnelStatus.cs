using System;

namespace SyveZa.Core;

/// <summary>
/// The tunnel state machine as the Desktop UI sees it.
/// </summary>
/// <remarks>
/// <para>
/// Unlike <see cref="NSStatus"/> (a flat enum feeding the presentation indicator), this is a closed sum
/// type; <see cref="ConnectionPresentation.Resolve"/> maps it onto that indicator.
/// </para>
/// </remarks>
public abstract record TunnelStatus
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so the
    /// switches below cover every case.
    /// </summary>
    private TunnelStatus()
    {
    }

    /// <summary>No tunnel up, none coming up.</summary>
    public sealed record Disconnected : TunnelStatus;

    /// <summary>A connect sequence is in flight.</summary>
    public sealed record Connecting : TunnelStatus;

    /// <summary>Tunnel is live.</summary>
    public sealed record Connected(DateTimeOffset Since) : TunnelStatus;

    /// <summary>Coming down, on purpose.</summary>
    public sealed record Disconnecting : TunnelStatus;

    /// <summary>A connect attempt failed; <paramref name="MessageKey"/> indexes the localized message.</summary>
    public sealed record Error(string MessageKey) : TunnelStatus;

    /// <summary>
    /// Tunnel is up but liveness has fallen off since <paramref name="LastGood"/>.
    /// </summary>
    public sealed record Degraded(DateTimeOffset Since, DateTimeOffset LastGood) : TunnelStatus;
}

/// <summary>
/// The Desktop's indicator states.
/// </summary>
public enum NSStatus
{
    Idle,
    Connecting,
    Connected,
    Degraded,
    Failed,
    LocalOffline,
    CaptivePortal
}

/// <summary>
/// Pure mapping from a <see cref="TunnelStatus"/> (engine state) and two independent detections to the
/// one presentation the Desktop renders.
/// </summary>
/// <remarks>
/// <para>
/// A local network outage wins over every active or failed tunnel state. A detected captive portal comes
/// next and wins over the remaining states. An unknown <see cref="TunnelStatus"/> throws.
/// </para>
/// </remarks>
public static class ConnectionPresentation
{
    public static NSStatus Resolve(
        TunnelStatus status,
        bool localNetworkDown,
        bool captivePortalDetected = false)
    {
        // A null status throws before either flag is looked at.
        ArgumentNullException.ThrowIfNull(status);

        if (localNetworkDown)
        {
            switch (status)
            {
                // Connected, Degraded, Connecting and Error all collapse to LocalOffline here, so
                // the Error message key is not surfaced while the local network is down.
                case TunnelStatus.Connected:
                case TunnelStatus.Degraded:
                case TunnelStatus.Connecting:
                case TunnelStatus.Error:
                    return NSStatus.LocalOffline;
                case TunnelStatus.Disconnected:
                case TunnelStatus.Disconnecting:
                    // This leaves the switch rather than returning, so an idle tunnel with the
                    // network down shows CaptivePortal or Idle, never LocalOffline.
                    break; // fall through to the captive/status checks below
                default:
                    // An unlisted status throws even when the network is down, matching the
                    // default arm below.
                    throw new ArgumentOutOfRangeException(nameof(status));
            }
        }

        // A detected portal outranks every tunnel state that reaches this point, so a Connected
        // tunnel behind a portal shows CaptivePortal and IsServing reports false.
        if (captivePortalDetected)
        {
            return NSStatus.CaptivePortal;
        }

        return status switch
        {
            TunnelStatus.Connected => NSStatus.Connected,
            TunnelStatus.Degraded => NSStatus.Degraded,
            TunnelStatus.Connecting => NSStatus.Connecting,
            TunnelStatus.Error => NSStatus.Failed,
            TunnelStatus.Disconnected or TunnelStatus.Disconnecting => NSStatus.Idle,
            _ => throw new ArgumentOutOfRangeException(nameof(status))
        };
    }

    /// <summary>
    /// Localization key of the status word for each <see cref="NSStatus"/>.
    /// </summary>
    public static string LabelKey(this NSStatus status) => status switch
    {
        NSStatus.Idle => "connect.status.disconnected",
        NSStatus.Connecting => "connect.status.connecting",
        NSStatus.Connected => "connect.status.connected",
        NSStatus.Degraded => "connect.status.degraded",
        NSStatus.Failed => "connect.status.failed",
        NSStatus.LocalOffline => "connect.status.local_offline",
        NSStatus.CaptivePortal => "connect.status.captive",
        _ => throw new ArgumentOutOfRangeException(nameof(status))
    };

    /// <summary>
    /// True for the states in which the tunnel may be carrying the user's traffic.
    /// </summary>
    public static bool IsServing(this NSStatus status) => status is
        NSStatus.Connected or NSStatus.Degraded;
}
