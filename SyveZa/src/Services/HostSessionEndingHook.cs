using Microsoft.Win32;
using SyveZa.Core;

namespace SyveZa.Services;

/// Teardown at Windows sign-out, shutdown and restart, driven by `SystemEvents`.
///
/// `SessionEnding` starts the quick teardown path without waiting for it. `SessionEnded` runs the
/// path and waits for it up to the session-ending timeout. Both leave the work to the main
/// window's close hook when that hook owns closing.
public sealed class HostSessionEndingHook
{
    private readonly object _gate = new();
    private Func<SystemCloseKind, Task>? _onSessionEnding;
    private bool _attached;

    public void Attach(Func<SystemCloseKind, Task> onSessionEnding)
    {
        ArgumentNullException.ThrowIfNull(onSessionEnding);
        lock (_gate)
        {
            // Each Attach replaces the callback, but the events are subscribed only once.
            _onSessionEnding = onSessionEnding;
            if (_attached)
            {
                return;
            }

            Subscribe(() =>
            {
                SystemEvents.SessionEnding += OnSessionEnding;
                SystemEvents.SessionEnded += OnSessionEnded;
            });
            _attached = true;
        }
    }

    /// Runs the subscription with no ambient `SynchronizationContext`, so `SystemEvents` does not
    /// bind its callbacks to the caller's context; the previous context is restored afterwards.
    internal static void Subscribe(Action subscribe)
    {
        var previous = SynchronizationContext.Current;
        // SystemEvents picks its callback context at subscription time. Clearing the context here
        // must happen before subscribing.
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            subscribe();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    public void Detach()
    {
        lock (_gate)
        {
            if (_attached)
            {
                SystemEvents.SessionEnding -= OnSessionEnding;
                SystemEvents.SessionEnded -= OnSessionEnded;
                _attached = false;
            }
            // Once cleared, handlers already running get null from Callback and return early.
            _onSessionEnding = null;
        }
    }

    private Func<SystemCloseKind, Task>? Callback()
    {
        lock (_gate) return _onSessionEnding;
    }

    /// <summary>
    /// Every reason other than Logoff, such as SystemShutdown, maps to Shutdown.
    /// </summary>
    private static SystemCloseKind KindOf(SessionEndReasons reason) =>
        reason == SessionEndReasons.Logoff ? SystemCloseKind.Logoff : SystemCloseKind.Shutdown;

    private void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        var callback = Callback();
        if (callback is null)
        {
            return;
        }
        // The main window's close hook owns closing here.
        if (WindowCloseHook.Installed)
        {
            AppLog.Info($"session-ending: {e.Reason}, 交给主窗口的关窗钩子");
            return;
        }
        var kind = KindOf(e.Reason);
        AppLog.Info($"session-ending: {e.Reason}, 起快路断开并关到服务的管道(子进程形态是关宿主 stdin), 不在询问里等");
        try
        {
            // Fire-and-forget, so the handler returns at once. The try only covers scheduling; a
            // failing callback is not observed here.
            _ = Task.Run(() => callback(kind));
        }
        catch (Exception ex)
        {
            AppLog.Warn("session-ending: 起快路出错: " + AppLog.Describe(ex, false));
        }
    }

    private void OnSessionEnded(object sender, SessionEndedEventArgs e)
    {
        var callback = Callback();
        if (callback is null)
        {
            return;
        }
        // The main window's exit path already owns the teardown here.
        if (WindowCloseHook.Installed && SessionCleanup.IsExiting)
        {
            AppLog.Info($"session-ended: {e.Reason}, 交给主窗口的关窗钩子");
            return;
        }
        var kind = KindOf(e.Reason);
        try
        {
            // This blocks the SystemEvents thread for at most HostTimeouts.SessionEndingWait. On
            // timeout the task keeps running. A faulted callback surfaces as an exception from
            // Wait and is caught below.
            if (!Task.Run(() => callback(kind)).Wait(HostTimeouts.SessionEndingWait))
            {
                AppLog.Warn("session-ended: 3 秒内没关完到服务的管道, 服务读到管道断会自己拆");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("session-ended: 等快路出错: " + AppLog.Describe(ex, false));
        }
    }
}
