namespace SyveZa.Core;

/// <summary>
/// The single source for teardown-generation decisions: the identity bumps, their reason
/// labels, and the wait points that check the generation.
/// </summary>
public static class GenerationRules
{
    /// <summary>The three supervised identity bumps.</summary>
    public enum Bump { UserDisconnect, PermissionRelease, AccountChange }

    /// <summary>Exactly where a supervisor in-flight operation waits after blocking work.</summary>
    public enum WaitPoint
    {
        /// <summary>
        /// Each new wait point needs an arm in ChecksGeneration, or that method throws
        /// ArgumentOutOfRangeException for it.
        /// </summary>
        SmartDecide,
        ManagerReload,
        Teardown,
        PreferencesSave,
        PreferencesLoad,
        DisconnectReason,
        CredentialRefresh,
        ProvisioningSleep,
        AutoSwitchWait,
        RoutingChangeWait,
    }

    /// <summary>
    /// Wire-stable disconnect reason per bump: disconnect, permission_release or account_change.
    /// </summary>
    public static string Reason(Bump bump) => bump switch
    {
        Bump.UserDisconnect => "disconnect",
        Bump.PermissionRelease => "permission_release",
        Bump.AccountChange => "account_change",
        _ => throw new ArgumentOutOfRangeException(nameof(bump)),
    };

    /// <summary>
    /// Whether the bump advances the live identity while disconnected — true for all three.
    /// </summary>
    public static bool BumpsWhileDisconnected(Bump bump) => bump switch
    {
        Bump.UserDisconnect => true,
        Bump.PermissionRelease => true,
        Bump.AccountChange => true,
        _ => throw new ArgumentOutOfRangeException(nameof(bump)),
    };

    /// <summary>
    /// Whether the wait point checks the generation — true for every wait point.
    /// </summary>
    public static bool ChecksGeneration(WaitPoint point) => point switch
    {
        WaitPoint.SmartDecide => true,
        WaitPoint.ManagerReload => true,
        WaitPoint.Teardown => true,
        WaitPoint.PreferencesSave => true,
        WaitPoint.PreferencesLoad => true,
        WaitPoint.DisconnectReason => true,
        WaitPoint.CredentialRefresh => true,
        WaitPoint.ProvisioningSleep => true,
        WaitPoint.AutoSwitchWait => true,
        WaitPoint.RoutingChangeWait => true,
        _ => throw new ArgumentOutOfRangeException(nameof(point)),
    };

    /// <summary>
    /// Skip-branch reason for a snapshot: an account change after the snapshot reports
    /// account_change; otherwise the last reason stands.
    /// </summary>
    public static string ReasonSince(long snapshot, string lastReason, long? accountChangeGeneration)
    {
        // lastReason must be non-null even when the account-change branch wins.
        ArgumentNullException.ThrowIfNull(lastReason);
        // The comparison is strict. With snapshot 7, an account change at 8 reports
        // account_change, while one at 7 or a null generation returns lastReason.
        if (accountChangeGeneration is { } account && account > snapshot)
            return Reason(Bump.AccountChange);
        return lastReason;
    }

    /// <summary>
    /// Exact-account identity: any account change bumps the epoch, so A→B→A still invalidates an
    /// entry captured as A. The epochs are counters, not wall-clock times.
    /// </summary>
    public static bool AccountChanged(long entryEpoch, long nowEpoch)
        => entryEpoch != nowEpoch;
}
