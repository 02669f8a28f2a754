/*
 * Sets up the app's main window: sizes and places it for the current display, puts localized
 * labels on the navigation items, and answers events from shared stores, the update checker,
 * sign-in and sign-out by changing the UI through the window's DispatcherQueue. Navigation goes
 * through ShowTab, which picks the nav item and calls NavigateTo. NavigateTo loads the page type
 * into ContentFrame and clears the back stack, so the frame keeps no history. Signing in hides the
 * login overlay and opens the connect page. Signing out closes open dialogs and brings the overlay
 * back.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SyveZa.Core;
using SyveZa.Models;
using SyveZa.Services;
using SyveZa.Views;

namespace SyveZa;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // If the close hook cannot be installed, only the exception type name is logged and the
        // window still opens.
        try { WindowCloseHook.Install(WinRT.Interop.WindowNative.GetWindowHandle(this)); }
        catch (Exception ex) { AppLog.Warn("app: close hook unavailable (" + ex.GetType().Name + ")"); }
        Localization.ApplyTextLanguage(RootGrid);
        Title = "Nono VPN";
        // Placement runs once here; later moves and resizes only re-check the minimum size through
        // the Changed handler below.
        ApplyDefaultPlacement();
        ApplyMinimumSize();
        AppWindow.Changed += (_, a) =>
        {
            // ApplyMinimumSize returns early unless DPI or work-area size changed, so dragging
            // within one monitor costs only a key comparison.
            if (a.DidPositionChange || a.DidSizeChange) ApplyMinimumSize();
        };
        NavConnect.Content = Localization.T("nav.connect");
        NavPlans.Content = Localization.T("nav.plans");
        NavSettings.Content = Localization.T("nav.settings");
        UpdateDownloadBtn.Content = Localization.T("update.install");

        AppWindow.Closing += async (_, e) =>
        {
            // Trigger and setting are fixed, so only SessionCleanup.IsExiting varies the result.
            // AllowClose lets the close proceed; any other action cancels it. Only SlowExit then
            // awaits cleanup, ignoring its exceptions, and calls Close again, which re-enters this
            // handler.
            var action = CloseRequestPolicy.Decide(CloseTrigger.UserClose, CloseWindowSetting.Exit, SessionCleanup.IsExiting);
            if (action == CloseAction.AllowClose) return;
            e.Cancel = true;
            if (action != CloseAction.SlowExit) return;
            try { await SessionCleanup.ExitAsync(); }
            catch { }
            Close();
        };

        Activated += (_, a) =>
        {
            // Any state other than Deactivated counts as foreground for the telemetry flush.
            if (a.WindowActivationState != WindowActivationState.Deactivated)
                Telemetry.Instance.FlushOnForeground();
        };

        // Unlike the handler above, this one also forwards deactivation, passing false.
        Activated += (_, a) =>
            PayFlow.Instance.OnWindowActivation(a.WindowActivationState != WindowActivationState.Deactivated);

        SessionCleanup.SignOutFinished += ShowSignedOut;

        // Keep the footer account/plan cells live.
        SubscriptionStore.Instance.PropertyChanged += (_, args) =>
        {
            // The footer refreshes on a Subscription change, or on a LastErrorCode change to a
            // non-null value. A LastErrorCode set back to null, or any other property, returns
            // without refreshing.
            if (args.PropertyName != nameof(SubscriptionStore.Subscription) &&
                (args.PropertyName != nameof(SubscriptionStore.LastErrorCode) || SubscriptionStore.Instance.LastErrorCode == null))
                return;
            // The refresh is queued so that footer controls are only touched on the window's UI
            // thread.
            DispatcherQueue.TryEnqueue(UpdateAccountFooter);
        };

        UpdateChecker.Instance.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(UpdateChecker.Info)) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                var info = UpdateChecker.Instance.Info;
                // Null Info hides the bar, including one that was already shown.
                if (info == null)
                {
                    UpdateBar.IsOpen = false;
                    return;
                }
                UpdateBar.Title = Localization.T("update.title");
                // ForceUpdate picks which localized format string to use, and LatestVersion is
                // passed as its only argument.
                UpdateBar.Message = string.Format(
                    info.ForceUpdate ? Localization.T("update.required") : Localization.T("update.available"),
                    info.LatestVersion);
                // A forced update gets no close button. Otherwise closing the bar reaches
                // UpdateChecker.Dismiss through UpdateBar_CloseClick.
                UpdateBar.IsClosable = !info.ForceUpdate;
                UpdateBar.IsOpen = true;
            });
        };

        // The first state comes from App.LegacyAtStart; each later probe result updates the bar on
        // the UI thread.
        ShowLegacyBar(App.LegacyAtStart);
        TunnelManager.Instance.LegacyProbed += running => DispatcherQueue.TryEnqueue(() => ShowLegacyBar(running));

        AppNav.SettingsRequested += () => DispatcherQueue.TryEnqueue(() =>
        {
            // When SettingsPage is already showing, a forced navigation loads a new instance.
            // ShowTab alone would skip it, because the page type already matches.
            if (ContentFrame.CurrentSourcePageType == typeof(SettingsPage))
                NavigateTo("settings", force: true);
            ShowTab("settings");
        });

        LoginPage.SignedIn += EnterMain;
        // The handler is attached before the check, so a sign-in that happens later still enters
        // the main view.
        if (AuthStore.Instance.IsSignedIn) EnterMain();

        HomeRoutes.Requested += OnHomeRoute;

        // The update check and the warm-up start without being awaited. The warm-up runs only when
        // nobody is signed in at load time.
        RootGrid.Loaded += (_, _) =>
        {
            AppLog.Info($"main window loaded, signed_in {AuthStore.Instance.IsSignedIn}");
            ShowSmokeScreen();
            UpdateChecker.Instance.CheckAsync();
            if (!AuthStore.Instance.IsSignedIn)
                APIClient.Instance.WarmUpControlPlaneAsync();
        };
    }

    private void ShowLegacyBar(bool running)
    {
        if (!running)
        {
            LegacyBar.IsOpen = false;
            return;
        }
        LegacyBar.Title = Localization.T("windows.legacy.title");
        LegacyBar.Message = Localization.T("windows.legacy.body");
        LegacyBar.IsClosable = true;
        LegacyBar.IsOpen = true;
    }

    /// <summary>
    /// Raw window DPI. Placement uses it directly, while ApplyMinimumSize first passes it through
    /// WindowMinimum.EffectiveDpi.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    private void ApplyDefaultPlacement()
    {
        try
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var dpi = GetDpiForWindow(hwnd);
            var display = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest);
            // Even with the Nearest fallback a null display is handled, and the window is left
            // where the system put it.
            if (display is null)
            {
                AppLog.Warn("window: no display area found, left at the system default");
                return;
            }
            var work = display.WorkArea;
            var workRect = new WindowSizing.Rect(work.X, work.Y, work.Width, work.Height);
            var target = WindowSizing.Compute(dpi, workRect, defaultWidth: WindowSizing.DefaultWidth, defaultHeight: WindowSizing.DefaultHeight);
            // A null target leaves the window unmoved, yet the log line still records the target
            // next to the actual position and size.
            if (target is { } t)
                AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(t.X, t.Y, t.Width, t.Height));
            var p = AppWindow.Position;
            var s = AppWindow.Size;
            AppLog.Info(WindowSizing.LogLine(dpi, workRect, target, new WindowSizing.Rect(p.X, p.Y, s.Width, s.Height)));
        }
        catch (Exception ex)
        {
            AppLog.Warn("window: default placement not applied (" + ex.GetType().Name + ")");
        }
    }

    private void UpdateDownload_Click(object sender, RoutedEventArgs e)
    {
        UpdateChecker.Instance.StartDownload();
    }

    private void UpdateBar_CloseClick(InfoBar sender, object args)
    {
        UpdateChecker.Instance.Dismiss();
    }

    private void UpdateAccountFooter()
    {
        var auth = AuthStore.Instance;
        var account = SidebarFooter.Account(auth.IsSignedIn, auth.Email);
        // A localization key wins over raw text, and raw text wins over an empty string. The
        // person glyph shows only when there is no initial.
        AccountEmail.Text = account.Key is { } k ? Localization.T(k) : (account.Text ?? "");
        AccountInitial.Text = account.Initial ?? "";
        AccountGlyph.Visibility = account.Initial == null ? Visibility.Visible : Visibility.Collapsed;
        var sub = SubscriptionStore.Instance;
        var snap = sub.Subscription;
        var planKey = SidebarFooter.PlanKey(snap != null, snap?.PlanType, sub.LastErrorCode);
        var planText = planKey == null ? null : Localization.T(planKey);
        AccountPlan.Text = SidebarFooter.SecondLine(
            planText, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3));
        // The screen-reader name and help text mirror the two visible footer lines.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(AccountFooterBtn, AccountEmail.Text);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(AccountFooterBtn, AccountPlan.Text);
    }

    private void AccountFooter_Click(object sender, RoutedEventArgs e)
    {
        ShowTab("settings");
    }

    private void ShowSignedOut()
    {
        UpdateAccountFooter();
        // A visible overlay means sign-out was already handled. Returning after the footer refresh
        // keeps repeated events from resetting the login page.
        if (LoginOverlay.Visibility == Visibility.Visible) return;
        CloseOpenDialogs();
        NavView.Visibility = Visibility.Collapsed;
        LoginOverlay.Visibility = Visibility.Visible;
        LoginPage.ResetForSignedOut();
    }

    // A dialog left open at sign-out would float over the login screen. Close anything open first.
    private void CloseOpenDialogs()
    {
        try
        {
            var xamlRoot = RootGrid.XamlRoot;
            if (xamlRoot is null) return;
            foreach (var popup in Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
            {
                // Only ContentDialog popups are hidden; other open popups stay as they are.
                if (popup.Child is ContentDialog dialog)
                {
                    dialog.Hide();
                    AppLog.Info("app: sign-out closed " + dialog.GetType().Name);
                }
            }
        }
        catch (Exception ex) { AppLog.Warn("app: sign-out could not close open dialogs (" + ex.GetType().Name + ")"); }
    }

    private void EnterMain()
    {
        LoginOverlay.Visibility = Visibility.Collapsed;
        NavView.Visibility = Visibility.Visible;
        UpdateAccountFooter();
        // Forced, so ConnectPage reloads even if it was the current page before sign-out.
        NavigateTo("connect", force: true);
        // When selection later reaches NavView_SelectionChanged, its non-forced NavigateTo returns
        // early because the page type already matches.
        NavView.SelectedItem = NavConnect;
    }

    internal void ShowTab(string tag)
    {
        NavigationViewItem? item = tag switch
        {
            "connect" => NavConnect,
            "plans" => NavPlans,
            "settings" => NavSettings,
            _ => null,
        };
        // An unknown tag changes neither the selection nor the page.
        if (item is null) return;
        // Not forced, so reselecting the current tab keeps the existing page instance.
        NavigateTo(tag, force: false);
        NavView.SelectedItem = item;
    }

    // Test-only launch: a requested smoke screen opens through the ordinary tab path.
    private void ShowSmokeScreen()
    {
        // Smoke modes not listed here leave the start page unchanged.
        switch (SmokeScreenMode.Active)
        {
            case Core.SmokeScreen.Settings: ShowTab("settings"); break;
            case Core.SmokeScreen.SettingsDevices: AppNav.OpenSettings("devices"); break;
            case Core.SmokeScreen.Plans or Core.SmokeScreen.PlansOpened or Core.SmokeScreen.PlansPaid or Core.SmokeScreen.PlansUnavailable: ShowTab("plans"); break;
        }
    }

    private void OnHomeRoute(HomeRoute route)
    {
        // Plans is the only route this window acts on.
        if (route == HomeRoute.Plans) ShowTab("plans");
    }

    private void NavigateTo(string tag, bool force = false)
    {
        Type? pageType = tag switch
        {
            "connect" => typeof(ConnectPage),
            "plans" => typeof(PlansPage),
            "settings" => typeof(SettingsPage),
            _ => null,
        };
        // A tag that is null or not a string falls through to the default arm and does nothing.
        if (pageType is null) return;
        if (!force && ContentFrame.CurrentSourcePageType == pageType) return;
        ContentFrame.Navigate(pageType);
        // The stack is cleared after every navigation, so the pages never build up back history.
        ContentFrame.BackStack.Clear();
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is NavigationViewItem item)
            NavigateTo(item.Tag as string, force: false);
    }

    // Minimum window size derives from DPI and the work area; re-evaluated on move and
    // resize, so monitor moves / DPI changes follow.
    private (uint, int, int) _minSizeKey;
    /// <summary>
    /// Limits the failure warning to the first exception, so repeated move events don't flood the
    /// log.
    /// </summary>
    private bool _minSizeWarned;

    private void ApplyMinimumSize()
    {
        try
        {
            // Without an OverlappedPresenter there are no minimum-size properties to set.
            if (AppWindow.Presenter is not Microsoft.UI.Windowing.OverlappedPresenter presenter) return;
            // Only a change of DPI or work area applies and logs.
            var raw = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
            var dpi = Core.WindowMinimum.EffectiveDpi(raw);
            var display = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest);
            // Window position is not part of the key. A move between displays with equal DPI and
            // work-area size reapplies nothing, and a missing display counts as 0 by 0.
            var key = (dpi, display?.WorkArea.Width ?? 0, display?.WorkArea.Height ?? 0);
            if (key == _minSizeKey) return;
            // The key is stored before Compute runs, so if Compute or the presenter throws, the
            // same key is not retried until DPI or work area changes.
            _minSizeKey = key;
            var size = Core.WindowMinimum.Compute(dpi, key.Item2, key.Item3);
            presenter.PreferredMinimumWidth = size.Width;
            presenter.PreferredMinimumHeight = size.Height;
            AppLog.Info(Core.WindowMinimum.LogLine(dpi, size));
        }
        catch (Exception ex)
        {
            if (_minSizeWarned) return;
            _minSizeWarned = true;
            AppLog.Warn("window: minimum size not applied (" + ex.GetType().Name + ")");
        }
    }
}
