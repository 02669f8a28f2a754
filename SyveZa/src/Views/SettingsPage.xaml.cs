/*
 * Builds the settings screen in code. The constructor sets every label from localization keys,
 * lists the region choices and puts each control into the state held in stored settings and the
 * theme, language and diagnostics preferences. Loaded subscribes once to the subscription, tunnel
 * and device singletons and renders account, routing and devices. Their change events are posted
 * back through the dispatcher captured at construction, and Unloaded removes the subscriptions
 * again. Buttons that start work disable themselves until it ends, and every confirmation goes
 * through ConfirmAsync, NewDialog and ShowAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SyveZa.Core;
using SyveZa.Models;
using SyveZa.Services;

namespace SyveZa.Views;

/// <summary>
/// Settings: the account (plan line, sign out, delete), its devices, a redeem code, routing mode
/// and region, the theme, the language, diagnostics sharing with the logs and the diagnostics
/// export, and the about links. Each row calls the service that owns it.
/// </summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Captured in the field initializer, on the thread that creates the page. The change handlers
    /// below never touch controls directly; they post renders through this queue, which keeps every
    /// update on the page's thread whatever thread raised the event.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// Loaded can run again after Unloaded; this flag keeps exactly one subscription to each
    /// singleton.
    /// </summary>
    private bool _subscribed;

    public SettingsPage()
    {
        InitializeComponent();
        TitleText.Text = Localization.T("settings.title");
        AccountHeader.Text = Localization.T("settings.section.account");
        EmailLabel.Text = Localization.T("settings.email");
        PlanLabel.Text = Localization.T("settings.plan");
        SignOutBtn.Content = Localization.T("settings.signout");
        DeleteBtn.Content = Localization.T("settings.delete_account");
        DeleteNotice.Text = Localization.T("settings.delete.sub_notice.windows");
        DevicesHeader.Text = Localization.T("settings.section.devices");
        DevicesRefreshBtn.Content = Localization.T("settings.devices.refresh.windows");
        ResetDevicesBtn.Content = Localization.T("settings.devices.reset");
        RedeemHeader.Text = Localization.T("settings.section.redeem");
        RedeemBtn.Content = Localization.T("settings.redeem.btn");
        RedeemOkText.Text = Localization.T("settings.redeem.ok");
        RoutingHeader.Text = Localization.T("settings.section.routing");
        SmartRadio.Content = Localization.T("settings.routing.smart");
        GlobalRadio.Content = Localization.T("settings.routing.global");
        RegionHeader.Text = Localization.T("settings.section.region");
        RegionCombo.Header = Localization.T("settings.region");
        RegionNote.Text = Localization.T("settings.region.note");
        ReconnectText.Text = Localization.T("settings.routing.needs_reconnect");
        ReconnectBtn.Content = Localization.T("settings.routing.reconnect_now");
        ThemeHeader.Text = Localization.T("settings.section.theme");
        ThemeSystemRadio.Content = Localization.T("settings.theme.system");
        ThemeLightRadio.Content = Localization.T("settings.theme.light");
        ThemeDarkRadio.Content = Localization.T("settings.theme.dark");
        LanguageHeader.Text = Localization.T("settings.section.language");
        LanguageSystemRadio.Content = Localization.T("settings.theme.system");
        LanguageNote.Text = Localization.T("settings.restart_required");
        AdvancedHeader.Text = Localization.T("settings.section.advanced");
        DiagnosticsToggle.Header = Localization.T("settings.diagnostics");
        DiagnosticsToggle.OnContent = Localization.T("settings.diagnostics.on");
        DiagnosticsToggle.OffContent = Localization.T("settings.diagnostics.off");
        DiagnosticsSub.Text = Localization.T("settings.diagnostics.sub");
        LogsBtn.Content = Localization.T("settings.logs.open");
        LogsHint.Text = Localization.T("settings.logs.hint");
        ExportBtn.Content = Localization.T("settings.diag_export.windows");
        ExportNever.Text = Localization.T("support.diag.never");
        AboutHeader.Text = Localization.T("settings.section.about");
        VersionLabel.Text = Localization.T("settings.version");
        VersionText.Text = Telemetry.AppVersion;
        PrivacyLink.Content = Localization.T("settings.privacy");
        TermsLink.Content = Localization.T("settings.terms");

        // Each item carries its RoutingCountrySetting in Tag, which SelectedCountry reads back.
        // The label key is built from the wire form, so a region whose Wire value is x shows the
        // text for settings.region.x.
        foreach (var region in new[] { RoutingCountrySetting.Auto, RoutingCountrySetting.Cn,
                     RoutingCountrySetting.Ru, RoutingCountrySetting.Ir, RoutingCountrySetting.Other })
            RegionCombo.Items.Add(new ComboBoxItem
            {
                Content = Localization.T("settings.region." + RoutingSettings.Wire(region)),
                Tag = region,
            });

        // Filled from the stored settings. The change events this raises find the value already
        // stored and write nothing back.
        (StoredMode() == RoutingModeSetting.Global ? GlobalRadio : SmartRadio).IsChecked = true;
        // When no item's Tag equals the stored country, nothing gets selected, and SelectedCountry
        // then reads as Auto.
        var country = StoredCountry();
        foreach (ComboBoxItem item in RegionCombo.Items)
            if (item.Tag is RoutingCountrySetting c && c == country) RegionCombo.SelectedItem = item;
        (ThemePrefs.Instance.Current switch
        {
            ThemePrefs.AppTheme.Light => ThemeLightRadio,
            ThemePrefs.AppTheme.Dark => ThemeDarkRadio,
            _ => ThemeSystemRadio,
        }).IsChecked = true;
        (Localization.StoredChoice switch
        {
            Localization.AppLanguage.En => LanguageEnRadio,
            Localization.AppLanguage.ZhHans => LanguageZhRadio,
            _ => LanguageSystemRadio,
        }).IsChecked = true;
        // Runs after the language radio is set, so the restart note shows only when the stored
        // choice differs from the one this run uses.
        RenderLanguage();
        DiagnosticsToggle.IsOn = DiagnosticsPreference.Enabled;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            _subscribed = true;
            SubscriptionStore.Instance.PropertyChanged += OnSubscriptionChanged;
            TunnelManager.Instance.PropertyChanged += OnTunnelChanged;
            DeviceStore.Instance.Changed += OnDevicesChanged;
        }
        // Rendered on every load, not only the first, because changes made while the page was
        // unloaded raised events it no longer heard.
        RenderAccount();
        RenderRouting();
        RenderDevices();

        // A jump to the devices section (the home page's manage-devices link) scrolls it in.
        if (AppNav.TakeSection() == "devices")
            _ui.TryEnqueue(DispatcherQueuePriority.Low, () => DevicesSection.StartBringIntoView());
        if (SmokeScreenMode.Active is SmokeScreen.Settings or SmokeScreen.SettingsDevices)
            SmokeScreenMode.QueueReady(_ui, SmokeScreenMode.Active.Value, PageScroll);

        // Awaited last, so the three renders above first show whatever state the singletons
        // already hold. The loaded list then reaches the page through DeviceStore.Changed and
        // OnDevicesChanged, not through this await.
        await DeviceStore.Instance.LoadAsync(force: false);
    }

    /// <summary>
    /// Removing the handlers stops the singletons from calling into a page that is no longer shown.
    /// The flag makes a second Unloaded a no-op.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed) return;
        _subscribed = false;
        SubscriptionStore.Instance.PropertyChanged -= OnSubscriptionChanged;
        TunnelManager.Instance.PropertyChanged -= OnTunnelChanged;
        DeviceStore.Instance.Changed -= OnDevicesChanged;
    }

    /// <summary>
    /// Devices re-render as well, because the maximum in the device count and the section's
    /// visibility both read the subscription.
    /// </summary>
    private void OnSubscriptionChanged(object? sender, PropertyChangedEventArgs e) => _ui.TryEnqueue(() =>
    {
        RenderAccount();
        RenderDevices();
    });

    /// <summary>
    /// RenderRouting reads the tunnel's active routing and resolved country, so any tunnel property
    /// change redraws the whole routing block.
    /// </summary>
    private void OnTunnelChanged(object? sender, PropertyChangedEventArgs e) => _ui.TryEnqueue(RenderRouting);

    private void OnDevicesChanged() => _ui.TryEnqueue(RenderDevices);

    // ================================================================ account
    private void RenderAccount()
    {
        EmailText.Text = AuthStore.Instance.Email ?? DeviceText.Placeholder;
        // With no subscription the line reads settings.plan.none. Otherwise PlanRowText builds it
        // from the plan type, expiry, grace flag and current language.
        PlanText.Text = SubscriptionStore.Instance.Subscription is { } sub
            ? PlanRowText.Line(sub.PlanType, sub.ExpiresDate, sub.IsGrace, Localization.Instance.Current)
            : Localization.T("settings.plan.none");
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmAsync("dialog.signout.title", "dialog.signout.body", "dialog.signout.confirm")) return;
        // The button stays disabled while the sign-out runs, so a second click cannot start
        // another. A failure is only logged; the page shows nothing.
        SignOutBtn.IsEnabled = false;
        try { await SessionCleanup.SignOutAsync(); }
        catch (Exception ex) { AppLog.Warn("settings: sign-out failed (" + ex.GetType().Name + ")"); }
        finally { SignOutBtn.IsEnabled = true; }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmAsync("dialog.delete.title", "dialog.delete.body", "dialog.delete.confirm")) return;
        // Hidden first, so an error from an earlier attempt does not stay on screen during this
        // one.
        AccountErrorText.Visibility = Visibility.Collapsed;
        DeleteBtn.IsEnabled = false;
        // Sign-out is disabled too, so it cannot run while the delete is in flight.
        SignOutBtn.IsEnabled = false;
        DeleteBtn.Content = Localization.T("dialog.delete.in_progress");
        try
        {
            await SessionCleanup.DeleteAccountAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("settings: account delete failed (" + ex.GetType().Name + ")");
            // An APIException supplies its own user message; any other exception shows the generic
            // unexpected-error text.
            AccountErrorText.Text = ex is APIException api ? api.UserMessage() : Localization.T("error.unexpected");
            AccountErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // The in-progress label set above is put back whether the delete succeeded or threw.
            DeleteBtn.Content = Localization.T("settings.delete_account");
            DeleteBtn.IsEnabled = true;
            SignOutBtn.IsEnabled = true;
        }
    }

    // ================================================================ devices
    private void RenderDevices()
    {
        var devices = DeviceStore.Instance;
        var list = devices.Devices;
        // Without a subscription the maximum passes as 0. The count is null until the store
        // reports a known list, so CountValue can tell "not loaded yet" from an empty list.
        var maxDevices = SubscriptionStore.Instance.Subscription?.MaxDevices ?? 0;
        DeviceCountText.Text = DeviceText.CountValue(devices.Known ? list.Count : null, maxDevices,
            Localization.T("settings.devices.of"));
        // The spinner, its visibility and the refresh button all follow Loading, so a refresh
        // cannot be started while a load runs.
        DevicesRing.IsActive = devices.Loading;
        DevicesRing.Visibility = devices.Loading ? Visibility.Visible : Visibility.Collapsed;
        DevicesRefreshBtn.IsEnabled = !devices.Loading;
        DevicesErrorText.Text = devices.Error ?? "";
        DevicesErrorText.Visibility = devices.Error is null ? Visibility.Collapsed : Visibility.Visible;
        ResetDevicesBtn.Visibility = DeviceRules.ShowResetAll(list.Count) ? Visibility.Visible : Visibility.Collapsed;
        // The section's visibility is left to DeviceRules, which weighs sign-in, the free plan and
        // the list size.
        DevicesSection.Visibility = DeviceRules.ShowSection(AuthStore.Instance.IsSignedIn, SubscriptionStore.Instance.IsFree, list.Count)
            ? Visibility.Visible : Visibility.Collapsed;

        var zh = Localization.Instance.Current == Localization.AppLanguage.ZhHans;
        // One instant serves every row, so all the relative last-seen times are measured from the
        // same moment.
        var now = DateTimeOffset.UtcNow;
        var rows = new List<DeviceRowItem>(list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            var d = list[i];
            var title = DeviceTitle(d);
            // This computer is recognised by the device id it sends with every request.
            var current = DeviceRules.IsCurrent(d.Fingerprint, Telemetry.DeviceId);
            // Only the row whose Id equals BusyId dims to half opacity and shows its busy state.
            var busy = devices.BusyId == d.Id;
            // The first row (i = 0) gets no divider. UnbindName joins the unbind label with the
            // row title, so each row's button names the device it removes.
            rows.Add(new DeviceRowItem
            {
                Title = title,
                Subtitle = DeviceText.Subtitle(DeviceText.AppVersion(d.Ua),
                    DeviceText.When(d.LastSeen, now, TimeZoneInfo.Local, zh)),
                Id = d.Id,
                // This computer is not offered for unbinding; the reset covers it.
                ButtonVisibility = current ? Visibility.Collapsed : Visibility.Visible,
                CurrentText = Localization.T("settings.devices.current"),
                CurrentVisibility = current ? Visibility.Visible : Visibility.Collapsed,
                DividerVisibility = i > 0 ? Visibility.Visible : Visibility.Collapsed,
                Busy = busy,
                BusyVisibility = busy ? Visibility.Visible : Visibility.Collapsed,
                UnbindText = Localization.T("settings.devices.unbind"),
                UnbindName = Localization.T("settings.devices.unbind") + " " + title,
                // One unbind at a time: while one runs, every row waits.
                CanUnbind = devices.BusyId is null,
                RowOpacity = busy ? 0.5 : 1,
            });
        }
        // A new list is built on every render and replaces the whole ItemsSource, so rows never
        // keep state from an earlier render.
        DeviceList.ItemsSource = rows;
    }

    /// <summary>The row title: the device's own label, else the kind of client it runs.</summary>
    private static string DeviceTitle(DeviceInfo d)
    {
        // Label and Raw kinds show the model text that Name returned, unchanged. The other known
        // kinds show a localized device type, and any further kind shows the unknown-device text.
        var (kind, model) = DeviceText.Name(d.DeviceLabel, d.Ua);
        return kind switch
        {
            DeviceKind.Label or DeviceKind.Raw => model,
            DeviceKind.Mac => Localization.T("device.type.mac"),
            DeviceKind.Windows => Localization.T("device.type.windows"),
            DeviceKind.Android => Localization.T("device.type.android"),
            DeviceKind.Ios => Localization.T("device.type.ios"),
            _ => Localization.T("device.type.unknown"),
        };
    }

    private async void DevicesRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the load when the page opens, this one passes force: true. Its result reaches the
        // list through the Changed event, like any other load.
        await DeviceStore.Instance.LoadAsync(force: true);
    }

    private async void Unbind_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the DeviceRowItem of its row; a click from any other
        // element is ignored.
        if ((sender as FrameworkElement)?.DataContext is not DeviceRowItem row) return;
        var body = string.Format(Localization.T("dialog.unbind.body"), row.Title);
        // bodyIsText is set because the body is already formatted with the device title and is not
        // a localization key.
        if (!await ConfirmAsync("dialog.unbind.title", body, "dialog.unbind.confirm", bodyIsText: true)) return;
        // A false result from UnbindAsync opens the failure dialog.
        if (!await DeviceStore.Instance.UnbindAsync(row.Id)) await ShowUnbindFailedAsync();
    }

    private async void ResetDevices_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmAsync("dialog.reset_devices.title", "dialog.reset_devices.body", "dialog.reset_devices.confirm")) return;
        // Disabled for the whole reset and re-enabled in finally, even when the reset or the
        // dialog throws.
        ResetDevicesBtn.IsEnabled = false;
        try
        {
            // A reset unbinds devices too, so its failure reads as an unbind failure.
            if (!await DeviceStore.Instance.ResetAllAsync()) await ShowUnbindFailedAsync();
        }
        finally { ResetDevicesBtn.IsEnabled = true; }
    }

    private async Task ShowUnbindFailedAsync()
    {
        var dialog = NewDialog(Localization.T("dialog.unbind.failed"), Localization.T("dialog.unbind.failed.sub"));
        dialog.CloseButtonText = Localization.T("common.done");
        await ShowAsync(dialog);
    }

    // ================================================================ redeem
    /// <summary>The code is normalised as it is typed; only a complete code can be redeemed.</summary>
    private void RedeemBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Writing a changed code back raises TextChanged again. That second pass finds the text
        // already normalised and stops, provided Normalize leaves a normalised code as it is. The
        // caret then moves to the end, so typing continues after the last character.
        var code = RedeemCode.Normalize(RedeemBox.Text);
        if (code != RedeemBox.Text)
        {
            RedeemBox.Text = code;
            RedeemBox.SelectionStart = code.Length;
        }
        // The button is re-evaluated on every keystroke and is enabled only for a code with a
        // valid prefix that is also complete.
        RedeemBtn.IsEnabled = IsRedeemable(code);
    }

    private static bool IsRedeemable(string code) => RedeemCode.HasValidPrefix(code) && RedeemCode.IsComplete(code);

    private async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        // Read before anything is awaited, so the code sent is the one in the box at the moment of
        // the click.
        var code = RedeemBox.Text;
        RedeemBtn.IsEnabled = false;
        RedeemOkText.Visibility = Visibility.Collapsed;
        RedeemErrorText.Visibility = Visibility.Collapsed;
        // The finally re-derives the button from the box. After a success the box is empty, so the
        // button stays off; after a failure the code is still there, so the button comes back.
        try
        {
            await SubscriptionStore.Instance.RedeemAsync(code);
            // Clearing the box raises TextChanged, which disables the button for the now empty
            // code.
            RedeemBox.Text = "";
            RedeemOkText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // The log names the API error key when there is one, otherwise only the exception
            // type; the code itself is never logged.
            AppLog.Warn("settings: redeem failed (" + (ex is APIException api ? api.ErrorKey : ex.GetType().Name) + ")");
            RedeemErrorText.Text = ex is APIException a ? a.UserMessage() : Localization.T("error.unexpected");
            RedeemErrorText.Visibility = Visibility.Visible;
        }
        finally { RedeemBtn.IsEnabled = IsRedeemable(RedeemBox.Text); }
    }

    // ================================================================ routing
    private static RoutingModeSetting StoredMode() =>
        RoutingSettings.ParseMode(AppSettings.GetString(RoutingSettings.ModeKey));

    private static RoutingCountrySetting StoredCountry() =>
        RoutingSettings.ParseCountry(AppSettings.GetString(RoutingSettings.CountryKey));

    /// <summary>
    /// Anything other than a checked Global radio counts as Smart, including the case where neither
    /// radio is checked.
    /// </summary>
    private RoutingModeSetting SelectedMode =>
        GlobalRadio.IsChecked == true ? RoutingModeSetting.Global : RoutingModeSetting.Smart;

    /// <summary>
    /// No selection, or an item whose Tag is not a RoutingCountrySetting, reads as Auto.
    /// </summary>
    private RoutingCountrySetting SelectedCountry =>
        (RegionCombo.SelectedItem as ComboBoxItem)?.Tag is RoutingCountrySetting c ? c : RoutingCountrySetting.Auto;

    /// <summary>The mode's note, the detected country under Auto, and the reconnect offer while
    /// the tunnel runs on older settings.</summary>
    private void RenderRouting()
    {
        RoutingNote.Text = Localization.T(SelectedMode == RoutingModeSetting.Global
            ? "settings.routing.global.note" : "settings.routing.smart.note");
        // The detected-country line is rebuilt and shown only under Auto. The resolved country's
        // tag picks the settings.region key used for its name.
        var auto = SelectedCountry == RoutingCountrySetting.Auto;
        if (auto)
            RegionDetectedText.Text = string.Format(Localization.T("settings.region.detected"), Localization.T(
                "settings.region." + CountryResolver.Tag(TunnelManager.ResolvedCountry().Country)));
        RegionDetectedText.Visibility = auto ? Visibility.Visible : Visibility.Collapsed;
        // The reconnect offer shows when NeedsReconnect finds the tunnel's active routing out of
        // step with the selected mode and region.
        ReconnectPanel.Visibility = RoutingReconnectRule.NeedsReconnect(
            TunnelManager.Instance.ActiveRouting, SelectedMode, SelectedCountry)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Routing_Checked(object sender, RoutedEventArgs e)
    {
        // Only a mode that differs from the stored one is written, logged and re-rendered. It is
        // stored in its wire form, the same form StoredMode parses back.
        if (SelectedMode == StoredMode()) return;
        AppSettings.SetString(RoutingSettings.ModeKey, RoutingSettings.Wire(SelectedMode));
        AppLog.Info("settings: routing mode " + RoutingSettings.Wire(SelectedMode));
        RenderRouting();
    }

    private void Region_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // As with the mode, a region equal to the stored one returns early. The stored string is
        // the same Wire form that keys the region labels.
        if (SelectedCountry == StoredCountry()) return;
        AppSettings.SetString(RoutingSettings.CountryKey, RoutingSettings.Wire(SelectedCountry));
        AppLog.Info("settings: routing region " + RoutingSettings.Wire(SelectedCountry));
        RenderRouting();
    }

    private void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        TunnelManager.Instance.ReconnectForRoutingChange();
        // The panel is hidden at once rather than waiting for the tunnel's next change event to
        // redraw routing.
        ReconnectPanel.Visibility = Visibility.Collapsed;
    }

    // ================================================================ appearance
    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        // The sender decides the theme; any radio other than Light and Dark means System.
        var theme = ReferenceEquals(sender, ThemeLightRadio) ? ThemePrefs.AppTheme.Light
            : ReferenceEquals(sender, ThemeDarkRadio) ? ThemePrefs.AppTheme.Dark
            : ThemePrefs.AppTheme.System;
        if (theme == ThemePrefs.Instance.Current) return;
        // When Application.Current is not App, SetTheme receives a null root element.
        ThemePrefs.Instance.SetTheme(theme, (Application.Current as App)?.RootElement);
    }

    // ================================================================ language
    private void Language_Checked(object sender, RoutedEventArgs e)
    {
        // The system radio maps to null, meaning no language is pinned; the log records that as
        // "system".
        Localization.AppLanguage? choice = ReferenceEquals(sender, LanguageEnRadio) ? Localization.AppLanguage.En
            : ReferenceEquals(sender, LanguageZhRadio) ? Localization.AppLanguage.ZhHans
            : null;
        // Compared with the stored choice, not the running one. Going back to the language this
        // run started with therefore still stores it, and RenderLanguage then hides the restart
        // note again.
        if (choice == Localization.StoredChoice) return;
        Localization.Choose(choice);
        AppLog.Info("settings: language " + (choice is { } c ? Localization.Tag(c) : "system"));
        RenderLanguage();
    }

    /// <summary>A choice other than the one this run started with applies after a restart.</summary>
    private void RenderLanguage() =>
        LanguageNote.Visibility = Localization.StoredChoice != Localization.Instance.Choice
            ? Visibility.Visible : Visibility.Collapsed;

    // ================================================================ diagnostics, logs, export
    private void Diagnostics_Toggled(object sender, RoutedEventArgs e)
    {
        // The constructor sets IsOn from the preference. The Toggled event this may raise finds
        // the two equal and returns without touching crash reporting.
        if (DiagnosticsToggle.IsOn == DiagnosticsPreference.Enabled) return;
        DiagnosticsPreference.Enabled = DiagnosticsToggle.IsOn;
        AppLog.Info("settings: share_diagnostics " + DiagnosticsToggle.IsOn);
        // Crash reporting follows the preference at once rather than at the next launch.
        if (DiagnosticsToggle.IsOn) CrashReporter.Start();
        else CrashReporter.Stop();
    }

    private void Logs_Click(object sender, RoutedEventArgs e)
    {
        LogsErrorText.Visibility = Visibility.Collapsed;
        try
        {
            // Created first, so there is a folder to open even before any log has been written.
            Directory.CreateDirectory(AppPaths.LogsDir);
            // UseShellExecute hands the folder path to the shell, which opens it with its default
            // handler.
            Process.Start(new ProcessStartInfo { FileName = AppPaths.LogsDir, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("settings: log folder not opened (" + ex.GetType().Name + ")");
            // The message includes the display form of the log path, so the user can find the
            // folder by hand.
            LogsErrorText.Text = string.Format(Localization.T("settings.logs.open_failed"), AppPaths.LogsDirDisplay);
            LogsErrorText.Visibility = Visibility.Visible;
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // Disabled until the finally runs, so only one export can be in progress at a time.
        ExportBtn.IsEnabled = false;
        ExportResultText.Visibility = Visibility.Collapsed;
        try
        {
            // The report and its file name carry the same moment.
            var now = DateTimeOffset.Now;
            // The report is built before the picker opens, so a failure to build it skips the
            // picker and lands in the catch.
            var report = await DiagnosticsExport.BuildAsync(now, CancellationToken.None);
            // The suggested name is the report's file name without its extension; .txt is the only
            // type offered.
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedFileName = Path.GetFileNameWithoutExtension(DiagnosticsReport.FileName(now)),
            };
            picker.FileTypeChoices.Add("Text", new List<string> { ".txt" });
            // A desktop app's picker needs its owner window.
            WinRT.Interop.InitializeWithWindow.Initialize(picker,
                Microsoft.UI.Win32Interop.GetWindowFromWindowId(XamlRoot.ContentIslandEnvironment.AppWindowId));
            var file = await picker.PickSaveFileAsync();
            // Cancelling the picker saves nothing and says nothing.
            if (file is null) return;
            // The whole report is written in one call to the path the picker returned.
            await File.WriteAllTextAsync(file.Path, report);
            AppLog.Info("settings: diagnostics exported");
            ExportResultText.Text = string.Format(Localization.T("settings.diag_export.saved.windows"), file.Path);
        }
        catch (Exception ex)
        {
            AppLog.Warn("settings: diagnostics export failed (" + ex.GetType().Name + ")");
            ExportResultText.Text = Localization.T("settings.diag_export.failed.windows");
        }
        finally { ExportBtn.IsEnabled = true; }
        // Reached after a save or a failure. The early return on a cancelled picker skips this
        // line, leaving the result text hidden, while the finally still re-enables the button.
        ExportResultText.Visibility = Visibility.Visible;
    }

    // ================================================================ about
    private void Privacy_Click(object sender, RoutedEventArgs e) => ExternalLinks.Open(ExternalLinks.Privacy);

    private void Terms_Click(object sender, RoutedEventArgs e) => ExternalLinks.Open(ExternalLinks.Terms);

    // ================================================================ dialogs
    /// <summary>A cancel-by-default confirmation; true when the user confirmed.</summary>
    private async Task<bool> ConfirmAsync(string titleKey, string body, string confirmKey, bool bodyIsText = false)
    {
        // Unless bodyIsText is set, body is a localization key and is looked up like the title.
        var dialog = NewDialog(Localization.T(titleKey), bodyIsText ? body : Localization.T(body));
        dialog.PrimaryButtonText = Localization.T(confirmKey);
        dialog.CloseButtonText = Localization.T("common.cancel");
        // Close is the default button, so pressing Enter cancels rather than confirms.
        dialog.DefaultButton = ContentDialogButton.Close;
        // Only Primary counts as consent. Close, dismissal and the None that ShowAsync returns on
        // failure all give false.
        return await ShowAsync(dialog) == ContentDialogResult.Primary;
    }

    private ContentDialog NewDialog(string title, string body)
    {
        // The dialog needs the page's XamlRoot to appear in this window, and it follows the app's
        // own theme preference.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ThemePrefs.Instance.AsElementTheme,
            Title = title,
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
        };
        Localization.ApplyTextLanguage(dialog);
        return dialog;
    }

    /// <summary>Only one dialog can be open at a time; a failure to show counts as cancelled.</summary>
    private static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        // Every exception is caught here, not only the one WinUI raises when another dialog is
        // already open. A click whose confirmation cannot be shown therefore just logs a line and
        // does nothing.
        try { return await dialog.ShowAsync(); }
        catch (Exception ex)
        {
            AppLog.Warn("settings: dialog not shown (" + ex.GetType().Name + ")");
            return ContentDialogResult.None;
        }
    }
}
