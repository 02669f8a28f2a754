using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using SyveZa.Core;

namespace SyveZa.Services;

/// <summary>
/// Screenshot mode: under offline smoke, NONOVPN_SMOKE_SCREEN names one screen to show with canned
/// data. Pages report, through the app log, when the screen is drawn and ready to capture.
/// </summary>
public static class SmokeScreenMode
{
    private static int _pickerTaken;

    /// <summary>The requested screen, or null outside screenshot mode. Read once per run.</summary>
    public static SmokeScreen? Active { get; } =
        SmokeScreenSwitch.Parse(AppPaths.OfflineSmoke, Environment.GetEnvironmentVariable(SmokeScreenSwitch.VariableName));

    /// <summary>The active screen when the home page draws it (the picker screen is the dialog's).</summary>
    public static SmokeScreen? HomeScreen => Active is SmokeScreen.Home or SmokeScreen.HomeNoSub ? Active : null;

    /// <summary>The active screen when the plans page draws it.</summary>
    public static SmokeScreen? PlansScreen => Active is { } screen && SmokeScreenData.IsPlans(screen) ? Active : null;

    public static void LogDecision()
    {
        if (Active is { } screen)
            AppLog.Info("smoke: screen " + SmokeScreenSwitch.Name(screen));
        else if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(SmokeScreenSwitch.VariableName)))
            AppLog.Info(AppPaths.OfflineSmoke
                ? "smoke: screen name not recognised, starting normally"
                : "smoke: screen ignored without offline smoke");
    }

    /// <summary>True once, for the picker screen: the home page then opens the picker.</summary>
    public static bool TakePickerRequest() =>
        Active == SmokeScreen.Picker && Interlocked.Exchange(ref _pickerTaken, 1) == 0;

    /// <summary>Reports the page's screen ready once pending layout work has run.</summary>
    public static void QueueReady(DispatcherQueue queue, SmokeScreen screen, FrameworkElement element) =>
        Queue(queue, "screen", screen, element);

    /// <summary>Reports a dialog's screen ready once pending layout work has run.</summary>
    public static void QueueDialogReady(DispatcherQueue queue, SmokeScreen screen, FrameworkElement element) =>
        Queue(queue, "dialog", screen, element);

    private static void Queue(DispatcherQueue queue, string what, SmokeScreen screen, FrameworkElement element) =>
        queue.TryEnqueue(DispatcherQueuePriority.Low, () => AppLog.Info(FormattableString.Invariant(
            $"smoke: {what} {SmokeScreenSwitch.Name(screen)} ready, {element.ActualWidth:0}x{element.ActualHeight:0}")));
}
