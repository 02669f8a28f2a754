using System;

namespace SyveZa.Core;

// Presentation rules: pure decisions over the read-models, free of any UI toolkit.
// ThemeToken is a meaning, not a colour; the platform maps it to a brush through BrushKey.

/// <summary>The facts the home line is decided from.</summary>
public sealed record HomeLineInput(
    bool HasServers, bool Refreshing, bool HasSubscription, bool HasError,
    string? ErrorCode, bool Transport, bool UsingCachedConfig, bool Connected,
    bool Claiming = false);

/// <summary>The home screen's pure rules, shared by the platforms.</summary>
public static class HomeLines
{
    // Error codes and localization keys shared with the platforms.
    public const string NoSubscriptionCode = "no_subscription";
    /// <summary>
    /// Only sets ShowManageDevices on error lines; it never changes which line is chosen.
    /// </summary>
    public const string DeviceLimitCode = "device_limit_exceeded";
    public const string NoSubscriptionKey = "connect.no_subscription";
    public const string SubscribeHintKey = "connect.subscribe_hint";
    public const string PreparingFreeKey = "connect.preparing_free";
    public const string CachedConfigKey = "connect.using_cached_config";
    // Key for the line shown when there are no nodes.
    public const string NoNodesKey = "windows.connect.no_nodes";

    /// <summary>Decides the line shown on the home screen.</summary>
    public static HomeLine Decide(HomeLineInput i)
    {
        ArgumentNullException.ThrowIfNull(i);
        // Matched case-sensitively and only when HasError is set, so a leftover code with no error
        // gives false.
        var limit = i.HasError && string.Equals(i.ErrorCode, DeviceLimitCode, StringComparison.Ordinal);

        // A claim in progress while not connected outranks every other line.
        if (i.Claiming && !i.Connected)
        {
            // Even a device-limit error is hidden here, and no retry is offered while claiming.
            return new HomeLine(HomeLineKind.PreparingFree, false, false);
        }
        // Once servers exist, Refreshing and HasSubscription no longer affect the result.
        if (i.HasServers)
        {
            // With the tunnel up there is nothing to say.
            if (i.Connected) return Nothing;
            // Transport errors and no-subscription errors are not shown as stale; they fall
            // through to the cached-config check.
            if (i.HasError && !i.Transport && !IsNoSubscription(i.ErrorCode))
                return new HomeLine(HomeLineKind.StaleError, ShowRetry: true, ShowManageDevices: limit);

            return i.UsingCachedConfig ? new HomeLine(HomeLineKind.CachedConfig, ShowRetry: true, false) : Nothing;
        }
        // Without servers, a refresh in progress hides any error until it finishes.
        if (i.Refreshing)
        {
            return new HomeLine(HomeLineKind.Loading, ShowRetry: false, ShowManageDevices: false);
        }
        // Unlike the servers branch, transport errors count here. A no-subscription error is left
        // to the subscription check below.
        if (i.HasError && !IsNoSubscription(i.ErrorCode))
        {
            return new HomeLine(HomeLineKind.LoadError, ShowRetry: true, ShowManageDevices: limit);
        }
        // With a subscription present, a no-subscription error code alone shows nothing.
        if (!i.HasSubscription)
        {
            return new HomeLine(HomeLineKind.NoSubscription, ShowRetry: false, ShowManageDevices: false);
        }
        // Subscribed with no servers, no refresh and no error gives an empty line, while an idle
        // Gate answers NoNodes for the same facts.
        return Nothing;
    }

    /// <summary>
    /// Decides what a tap on the power button does. A claim in progress holds a new
    /// attempt back; otherwise a usable or active tunnel taps through.
    /// </summary>
    public static TapGate Gate(
        bool idle, bool hasServers, bool hasCredentials, bool hasSubscription,
        bool refreshing, bool hasError, string? errorCode, bool claiming = false)
    {
        // Checked before the tap-through rule, so a claim blocks even when servers and credentials
        // are ready. When not idle, the tap still goes through.
        if (idle && claiming) return TapGate.Wait;
        // Not idle always taps through, whatever the error or refresh state.
        if (!idle || (hasServers && hasCredentials)) return TapGate.Tap;
        if (refreshing) return TapGate.Wait;
        // Transport errors also ask for a refresh here, unlike in Decide.
        if (hasError && !IsNoSubscription(errorCode)) return TapGate.Refresh;
        if (!hasSubscription) return TapGate.GoPlans;
        // Servers without credentials ask for a refresh; no servers means NoNodes.
        return hasServers ? TapGate.Refresh : TapGate.NoNodes;
    }

    /// <summary>
    /// Exact ordinal match, so a null code never matches.
    /// </summary>
    private static bool IsNoSubscription(string? code) => string.Equals(code, NoSubscriptionCode, StringComparison.Ordinal);

    private static readonly HomeLine Nothing = new(HomeLineKind.None, false, false);
}

/// <summary>
/// The power-button visual for one <see cref="NSStatus"/>: fill, icon, stroke, stroke width and status dot.
/// </summary>
public sealed record PowerVisual(ThemeToken Fill, ThemeToken Icon, ThemeToken Stroke, int StrokeWidth, ThemeToken Dot);

/// <summary>
/// Power button visual language: the meaning lives here, the platform supplies the brushes.
/// </summary>
public static class HomeVisuals
{
    /// <summary>The visual for each status; an unknown status throws.</summary>
    public static PowerVisual For(NSStatus status) => status switch
    {
        NSStatus.Idle => new PowerVisual(ThemeToken.Panel, ThemeToken.Text, ThemeToken.Muted, 3, ThemeToken.Muted),
        NSStatus.Connecting => new PowerVisual(ThemeToken.Panel, ThemeToken.Text, ThemeToken.Muted, 3, ThemeToken.Warning),
        NSStatus.Connected => new PowerVisual(ThemeToken.Connected, ThemeToken.OnConnected, ThemeToken.None, 0, ThemeToken.Connected),
        // Green power circle AND a warning stroke: one truth ("connected") and one question ("is it usable").
        NSStatus.Degraded => new PowerVisual(ThemeToken.Connected, ThemeToken.OnConnected, ThemeToken.Warning, 3, ThemeToken.Warning),
        NSStatus.Failed => new PowerVisual(ThemeToken.Panel, ThemeToken.Text, ThemeToken.Muted, 3, ThemeToken.Error),
        NSStatus.LocalOffline => new PowerVisual(ThemeToken.Connected, ThemeToken.OnConnected, ThemeToken.Error, 3, ThemeToken.Error),
        NSStatus.CaptivePortal => new PowerVisual(ThemeToken.Panel, ThemeToken.Text, ThemeToken.Warning, 3, ThemeToken.Warning),
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    /// <summary>A name for each distinct visual state.</summary>
    public static string StateName(NSStatus status) => status switch
    {
        NSStatus.Idle => "VisIdle",
        NSStatus.Connecting => "VisConnecting",
        NSStatus.Connected => "VisConnected",
        NSStatus.Degraded => "VisDegraded",
        NSStatus.Failed => "VisFailed",
        NSStatus.LocalOffline => "VisLocalOffline",
        NSStatus.CaptivePortal => "VisCaptivePortal",
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    /// <summary>The brush resource key for each token; <see cref="ThemeToken.None"/> has none.</summary>
    public static string? BrushKey(ThemeToken token) => token switch
    {
        ThemeToken.None => null,
        ThemeToken.Panel => "NsPanelBrush",
        ThemeToken.Text => "NsTextBrush",
        ThemeToken.Muted => "NsMutedBrush",
        ThemeToken.Connected => "NsConnectedBrush",
        ThemeToken.OnConnected => "NsOnConnectedBrush",
        ThemeToken.Warning => "NsWarningBrush",
        ThemeToken.Error => "NsErrorBrush",
        _ => throw new ArgumentOutOfRangeException(nameof(token)),
    };

    /// <summary>States in which a tap on the button disconnects.</summary>
    public static bool IsOnState(NSStatus status) =>
        status is NSStatus.Connected or NSStatus.Connecting or NSStatus.Degraded or NSStatus.LocalOffline;

    /// <summary>The accessibility hint key for the power button, naming what a tap will do.</summary>
    public static string A11yHintKey(NSStatus status) =>
        IsOnState(status) ? "connect.a11y.tap_disconnect" : "connect.a11y.tap_connect";
}

/// <summary>
/// Rules for clearing and showing the stall and local-network-suspect flags.
/// </summary>
public static class NoticeFlagPolicy
{
    /// <summary>
    /// Entering Connected or Disconnected clears the local-network suspect; the other
    /// known states keep it.
    /// </summary>
    public static bool ClearsLocalNetworkSuspect(TunnelStatus entering) => entering switch
    {
        TunnelStatus.Connected or TunnelStatus.Disconnected => true,
        TunnelStatus.Connecting or TunnelStatus.Disconnecting or TunnelStatus.Error or TunnelStatus.Degraded => false,
        _ => throw new ArgumentOutOfRangeException(nameof(entering)),
    };

    /// <summary>
    /// The stall flags clear when an awaited attempt is no longer awaited or is replaced
    /// by another attempt.
    /// </summary>
    public static bool ClearsStallFlags(ConnectAttemptGate old, ConnectAttemptGate next)
    {
        ArgumentNullException.ThrowIfNull(old);
        ArgumentNullException.ThrowIfNull(next);
        // An old gate that was not awaiting never clears, whatever the next gate holds.
        return old.Awaiting
            && (!next.Awaiting      // no longer awaited
                || next.Attempt != old.Attempt); // a different attempt
    }

    /// <summary>The local-network suspect is shown only while degraded.</summary>
    public static bool ShowsLocalNetworkSuspect(bool suspect, TunnelStatus status) =>
        suspect && status is TunnelStatus.Degraded;
}
