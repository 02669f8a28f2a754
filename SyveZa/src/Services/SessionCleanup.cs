using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace SyveZa.Services;

/// <summary>
/// The two ends of a session: sign-out (by the user, by deleting the account, or because the
/// server ended the session) and app exit.
/// </summary>
/// <remarks>
/// Every sign-out, whatever started it, ends in <see cref="AuthStore.SignOut"/>, which clears
/// <see cref="AuthStore.IsSignedIn"/>. That change is watched here, so the local teardown and
/// <see cref="SignOutFinished"/> follow the token-expired path as well as the user's.
/// </remarks>
internal static class SessionCleanup
{
    private static readonly object s_gate = new();
    private static DispatcherQueue? s_ui;
    private static bool s_signedIn;
    private static Task? s_exit;
    private static Task? s_systemExit;

    /// <summary>Raised on the UI thread once a sign-out has cleared the session's local state.</summary>
    public static event Action? SignOutFinished;

    /// <summary>Whether an exit, slow or for the system, has started.</summary>
    public static bool IsExiting
    {
        get { lock (s_gate) return s_exit is not null; }
    }

    /// <summary>Watches the account from the UI thread's queue. Called once, at startup.</summary>
    public static void Attach(DispatcherQueue ui)
    {
        s_ui = ui;
        var auth = AuthStore.Instance;
        s_signedIn = auth.IsSignedIn;
        auth.PropertyChanged += OnAuthChanged;
    }

    private static void OnAuthChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AuthStore.IsSignedIn)) return;
        // The change may come from an API call's continuation; the teardown runs on the UI thread.
        s_ui?.TryEnqueue(AfterAuthChange);
    }

    private static void AfterAuthChange()
    {
        var signedIn = AuthStore.Instance.IsSignedIn;
        // Only a signed-in to signed-out edge tears down; a sign-in just records the state.
        var signedOut = s_signedIn && !signedIn;
        s_signedIn = signedIn;
        if (!signedOut) return;

        var reason = AuthStore.Instance.LastSignOutReason;
        AppLog.Info($"app: signed out ({reason})");
        if (reason == SignOutReason.TokenExpired) Telemetry.Instance.SessionExpired();
        // A user sign-out already dropped the tunnel; this joins that drop, or starts it when the
        // server ended the session.
        _ = TunnelManager.Instance.SignOutAsync();
        SubscriptionStore.Instance.Clear();
        DeviceStore.Instance.Clear();
        PayFlow.Instance.OnSignedOut();
        SignOutFinished?.Invoke();
    }

    /// <summary>
    /// The user's sign-out: drop the tunnel, tell the server (a failure there is only logged),
    /// then forget the credentials.
    /// </summary>
    public static async Task SignOutAsync()
    {
        var auth = AuthStore.Instance;
        auth.BeginSignOut();
        try
        {
            await TunnelManager.Instance.SignOutAsync();
            try { await APIClient.Instance.LogoutAsync(); }
            catch (Exception ex) { AppLog.Warn("app: server sign-out failed (" + ex.GetType().Name + ")"); }
            auth.SignOut(SignOutReason.User);
        }
        finally { auth.EndSignOut(); }
    }

    /// <summary>
    /// Deletes the account on the server, then signs out as <see cref="SignOutAsync"/> does. A
    /// failed delete throws and leaves the session as it was.
    /// </summary>
    public static async Task DeleteAccountAsync()
    {
        var auth = AuthStore.Instance;
        auth.BeginSignOut();
        try
        {
            await APIClient.Instance.DeleteAccountAsync();
            AppLog.Info("app: account deleted");
            await TunnelManager.Instance.SignOutAsync();
            auth.SignOut(SignOutReason.User);
        }
        finally { auth.EndSignOut(); }
    }

    /// <summary>
    /// The window's exit: drop the tunnel and stop the host, flush telemetry (2 s cap), stop crash
    /// reporting. A second call joins the exit already running, of either kind.
    /// </summary>
    public static Task ExitAsync()
    {
        lock (s_gate) return s_exit ??= SlowExitAsync();
    }

    /// <summary>
    /// Windows is ending the session: the quick teardown (disconnect, close the host pipe, queue the
    /// app's exit), run off the UI thread so a caller may wait on it there. It runs even while a
    /// slow exit is under way, whose continuations wait for the UI thread; a second call joins it.
    /// </summary>
    internal static Task SystemExitAsync()
    {
        lock (s_gate)
        {
            // One exit per process: the quick teardown runs at most once, and a slow exit asked for
            // after it joins it.
            s_systemExit ??= Task.Run(() => TunnelManager.Instance.SystemCloseAsync());
            s_exit ??= s_systemExit;
            return s_systemExit;
        }
    }

    private static async Task SlowExitAsync()
    {
        AppLog.Info("app: exiting");
        try { await TunnelManager.Instance.ShutdownAsync(); }
        catch (Exception ex) { AppLog.Warn("app: exit teardown failed (" + ex.GetType().Name + ")"); }
        await Telemetry.Instance.FlushForExitAsync();
        CrashReporter.Stop();
    }
}
