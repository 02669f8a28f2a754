using System;
using System.Runtime.InteropServices;
using SyveZa.Core;

namespace SyveZa.Services;

/// <summary>
/// Windows shutdown, restart and sign-out as the main window sees them: a subclass of its window
/// procedure answers WM_QUERYENDSESSION and WM_ENDSESSION through <see cref="CloseRequestPolicy"/>.
/// While it is installed, <see cref="HostSessionEndingHook"/> leaves the teardown to it.
/// </summary>
internal static class WindowCloseHook
{
    private delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint refData);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hWnd, SubclassProc proc, nuint id, nuint refData);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint msg, nint wParam, nint lParam);

    // Held for the life of the process: the native side keeps only a pointer to it.
    private static readonly SubclassProc s_proc = WndProc;

    /// <summary>Whether the subclass is in place.</summary>
    public static bool Installed { get; private set; }

    /// <summary>Subclasses the window. A refusal leaves <see cref="Installed"/> false.</summary>
    public static void Install(nint hwnd)
    {
        if (Installed) return;
        Installed = SetWindowSubclass(hwnd, s_proc, 1, 0);
        AppLog.Info($"app: close hook {(Installed ? "installed" : "refused")}");
    }

    private static nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint refData)
    {
        var request = CloseRequestPolicy.Classify(msg, unchecked((ulong)wParam), lParam);
        if (request.Trigger == CloseTrigger.Unrelated) return DefSubclassProc(hWnd, msg, wParam, lParam);

        var action = CloseRequestPolicy.Decide(request.Trigger, CloseWindowSetting.Exit, SessionCleanup.IsExiting);
        AppLog.Info($"app: {request.Trigger} ({request.Kind}), {action}");
        switch (action)
        {
            case CloseAction.FastExitAndAgree:
                // Agree at once; the quick teardown runs meanwhile and queues the app's exit.
                _ = SessionCleanup.SystemExitAsync();
                return 1;
            case CloseAction.AgreeOnly:
                return 1;
            case CloseAction.ExitForSystem:
            case CloseAction.CompleteSystemExit:
                // The process may end as soon as this returns, so the teardown gets its capped wait
                // here. It is the quick teardown, off the UI thread, even during a slow exit.
                try
                {
                    if (!SessionCleanup.SystemExitAsync().Wait(HostTimeouts.SessionEndingWait))
                        AppLog.Warn("app: system exit did not finish in time");
                }
                catch (Exception ex) { AppLog.Warn("app: system exit failed (" + ex.GetType().Name + ")"); }
                return 0;
            case CloseAction.Ignore:
                return 0;
            default:
                return DefSubclassProc(hWnd, msg, wParam, lParam);
        }
    }
}
