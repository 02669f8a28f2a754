/*
 * Mirrors the shared tunnel and subscription singletons into the home page's connect button,
 * status text, hero line, line card, node line and hint row. The page subscribes to their
 * PropertyChanged on load and unsubscribes on unload. Each handler queues work onto the UI
 * dispatcher: SyncState for connection status and SyncSelected for the chosen line, and both end
 * by re-running SyncHeroMeta, SyncNodeLine and SyncHint. The hint row prefers the tunnel's notice
 * over a page-local hint. A connect tap must pass a sign-in check and the HomeLines.Gate decision
 * before it reaches the tunnel.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using SyveZa.Services;
using SyveZa.Core;

namespace SyveZa.Views;

/// 首页:主连接按钮、连接状态、线路卡与提示行。
public sealed partial class ConnectPage : Page
{
    /// <summary>
    /// Captured at construction; property-change handlers queue their UI updates here instead of
    /// touching controls directly.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private DispatcherTimer? _durationTimer;
    // 系统关闭动画时不转圈,改用静态进度环呈现连接中。
    private readonly bool _animations = AnimationsOn();
    /// <summary>
    /// Loaded and Unloaded can pair more than once over the page's life, so this flag keeps exactly
    /// one handler attached to each singleton.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Blocks a second picker dialog while one is awaiting ShowAsync.
    /// </summary>
    private bool _pickerOpen;
    /// <summary>
    /// True when no line is selected but nodes exist, i.e. the card shows the automatic choice;
    /// while true, the connected duration is not written to HeroMeta.
    /// </summary>
    private bool _autoShown = true;
    /// <summary>
    /// Whether SpinStoryboard is running, so ApplyVisual calls Begin or Stop only on a change.
    /// </summary>
    private bool _spinning;
    /// <summary>
    /// Last applied visual-state names per group; GoState and ApplyVisual skip GoToState when the
    /// name is unchanged, and null forces the next call through.
    /// </summary>
    private NSStatus? _visual;
    private string? _hintState;
    private string? _lineState;
    // 页内即时提示:无 VM 来源时复用提示行。
    private string? _localHintKey;
    /// <summary>
    /// Read only while the tunnel has no NoticeKey of its own.
    /// </summary>
    private ConnectOrchestratorSnapshot.NoticeTone _localHintTone;

    public ConnectPage()
    {
        // Localized strings are assigned in code after the XAML tree exists.
        InitializeComponent();
        GraceTitle.Text = Localization.T("connect.grace.title");
        GraceBody.Text = Localization.T("connect.grace.body");
        RetryText.Text = Localization.T("common.retry");
        LoadingText.Text = Localization.T("common.loading");
        ManageDevicesBtn.Content = Localization.T("windows.connect.manage_devices");
        SubscribeHintBtn.Content = Localization.T(PlatformCopy.Key("connect.subscribe_hint"));
        // A theme change re-issues every visual state so theme-dependent setters are applied
        // again.
        ActualThemeChanged += (_, _) => ReapplyStates();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // 截屏模式:每次 HomeScroll 尺寸变化都重新排队 ready。
        if (SmokeScreenMode.HomeScreen is { } home)
        {
            HomeScroll.SizeChanged += (_, _) =>
                SmokeScreenMode.QueueReady(_ui, home, HomeScroll);
        }
    }

    // AnimationsEnabled 读取失败按开启处理。
    private static bool AnimationsOn()
    {
        try { return new UISettings().AnimationsEnabled; }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// The refresh is started before the sync calls and awaited only at the end, so the page
    /// renders the current store state immediately.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            _subscribed = true;
            TunnelManager.Instance.PropertyChanged += OnTunnelChanged;
            SubscriptionStore.Instance.PropertyChanged += OnSubscriptionChanged;
        }

        var refresh = SubscriptionStore.Instance.RefreshIfNeededAsync();
        SyncSelected();
        SyncState();

        // 截屏模式:排队 ready;有线路选择请求时以低优先级打开选择框。
        if (SmokeScreenMode.HomeScreen is { } home)
        {
            SmokeScreenMode.QueueReady(_ui, home, HomeScroll);
        }
        if (SmokeScreenMode.TakePickerRequest())
        {
            // Low priority lets the pending load work run first; the returned task is discarded
            // because OpenPickerAsync logs its own failures.
            _ui.TryEnqueue(DispatcherQueuePriority.Low, () => { _ = OpenPickerAsync(); });
        }

        await refresh;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed)
        {
            _subscribed = false;
            TunnelManager.Instance.PropertyChanged -= OnTunnelChanged;
            SubscriptionStore.Instance.PropertyChanged -= OnSubscriptionChanged;
        }
        // Resetting _spinning lets the next ApplyVisual restart the storyboard if the page is
        // shown again while still connecting.
        _durationTimer?.Stop();
        SpinStoryboard.Stop();
        _spinning = false;
    }

    private void OnTunnelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every tunnel property re-syncs status; only a change of connected server or connect time
        // alters the hero line, so only those also re-run SyncSelected.
        _ui.TryEnqueue(SyncState);
        if (e.PropertyName is nameof(TunnelManager.ConnectedServer) or nameof(TunnelManager.ConnectedSince))
        {
            _ui.TryEnqueue(SyncSelected);
        }
    }

    private void OnSubscriptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        _ui.TryEnqueue(SyncSelected);
    }

    /// 主卡 = 选中的线路;无选择且有节点时显示自动。已连接时主标题优先显示连接中的线路。
    private void SyncSelected()
    {
        var server = SubscriptionStore.Instance.SelectedServer;
        var tunnel = TunnelManager.Instance;
        // All three must hold. Example: the server list is empty but the tunnel is still connected
        // to a server, so noNodes is false, the card stays visible and _autoShown is true.
        var noNodes = server == null
                      && SubscriptionStore.Instance.Servers.Count == 0
                      && tunnel.ConnectedServer == null;
        _autoShown = server == null && !noNodes;

        if (server == null)
        {
            HeroFlag.Text = "\U0001F310";
            HeroName.Text = noNodes ? "—" : Localization.T("connect.auto.title");
            CardFlag.Text = "\U0001F310";
            CardTitle.Text = Localization.T("connect.auto.title");
            CardSub.Text = Localization.T("connect.auto.sub");
        }
        else
        {
            // 已连接时连接线路优先。
            var shown = tunnel.ConnectedSince != null && tunnel.ConnectedServer is { } conn
                        && conn.Id != server.Id
                ? conn
                : server;
            // Example: line B is selected while the tunnel is connected to line A, so the hero
            // shows A and the card below still shows B.
            HeroFlag.Text = shown.FlagEmoji;
            HeroName.Text = HomeText.ServerName(shown);
            CardFlag.Text = server.FlagEmoji;
            CardTitle.Text = HomeText.ServerName(server);
            CardSub.Text = HomeText.ServerCity(server);
        }

        // 无节点:隐藏主卡,主标签显示语言无关的 "—"。
        NodeCard.Visibility = noNodes ? Visibility.Collapsed : Visibility.Visible;
        // The card's accessible name follows its visible title, including the automatic title.
        AutomationProperties.SetName(NodeCard, CardTitle.Text);

        GraceBanner.Visibility = SubscriptionStore.Instance.IsGrace
            ? Visibility.Visible
            : Visibility.Collapsed;

        // 加载完成但订阅下没有节点:页内提示改为无节点。
        var store = SubscriptionStore.Instance;
        // A pending loading hint becomes the no-nodes error once a refresh has finished with no
        // error, zero servers and an existing subscription. Otherwise the local hint is dropped
        // when a usable node exists, or, when not refreshing, if it was a stale loading hint or
        // the store has an error that the node line will show.
        if (_localHintKey == "common.loading"
            && !store.IsRefreshing
            && string.IsNullOrEmpty(store.LastError)
            && store.Servers.Count == 0
            && store.HasSubscription)
        {
            _localHintKey = "windows.connect.no_nodes";
            _localHintTone = ConnectOrchestratorSnapshot.NoticeTone.Error;
        }
        else if (HasUsableNode()
                 || (!store.IsRefreshing
                     && (_localHintKey == "common.loading" || !string.IsNullOrEmpty(store.LastError))))
        {
            _localHintKey = null;
        }
        SyncHeroMeta();
        SyncNodeLine();
        SyncHint();
    }

    /// <summary>
    /// Empty while Connecting or when a specific line is shown, so the hero subtitle only carries
    /// the automatic caption in the idle automatic case.
    /// </summary>
    private string IdleHeroMeta(NSStatus presented)
    {
        if (!_autoShown || presented == NSStatus.Connecting)
            return "";
        return Localization.T("connect.auto.sub");
    }

    private void SyncHeroMeta()
    {
        var tunnel = TunnelManager.Instance;
        // A live duration is shown only when connected with a specific line; connected on
        // automatic shows the automatic caption, and the timer is stopped in every other case.
        if (tunnel.ConnectedSince is { } since && !_autoShown)
        {
            ShowDuration(since);
            StartDurationTimer();
        }
        else
        {
            _durationTimer?.Stop();
            HeroMeta.Text = tunnel.ConnectedSince != null
                ? Localization.T("connect.auto.sub")
                : IdleHeroMeta(tunnel.Presented);
        }
    }

    /// 可用节点 = 有节点且已登录。
    private static bool HasUsableNode() =>
        SubscriptionStore.Instance.Servers.Count > 0
        && !string.IsNullOrEmpty(SubscriptionStore.Instance.UserUUID);

    /// <summary>
    /// Presented is the status the page displays; it drives the label, visual state and
    /// accessibility text together.
    /// </summary>
    private void SyncState()
    {
        var tunnel = TunnelManager.Instance;
        var shown = tunnel.Presented;
        StatusText.Text = Localization.T(ConnectionPresentation.LabelKey(shown));
        ApplyVisual(shown);

        AutomationProperties.SetName(ConnectBtn, StatusText.Text);
        AutomationProperties.SetHelpText(
            ConnectBtn, Localization.T(PlatformCopy.Key(HomeVisuals.A11yHintKey(shown))));

        // While Connecting and not yet connected, HeroLabel keeps whatever label it already had.
        if (tunnel.ConnectedSince != null)
        {
            HeroLabel.Text = Localization.T("connect.label.connected");
        }
        else if (shown != NSStatus.Connecting)
        {
            HeroLabel.Text = Localization.T("connect.label.selected");
        }

        // Once the tunnel is busy or up, a page-local hint such as loading or no nodes no longer
        // applies.
        if (shown is NSStatus.Connecting or NSStatus.Connected or NSStatus.Degraded)
            _localHintKey = null;
        SyncHeroMeta();
        SyncNodeLine();
        SyncHint();
    }

    private void ApplyVisual(NSStatus shown)
    {
        // 状态 / 图标 / 转圈同一拍联动。
        if (_visual != shown)
        {
            VisualStateManager.GoToState(this, HomeVisuals.StateName(shown), false);
            _visual = shown;
        }

        // While connecting, the power icon is hidden; with animations on, a spinner rotates via
        // the storyboard, and with animations off a static progress ring is shown instead.
        var busy = shown == NSStatus.Connecting;
        var spin = busy && _animations;
        PowerIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        PowerSpinner.Visibility = spin ? Visibility.Visible : Visibility.Collapsed;
        PowerRingStatic.IsActive = busy && !_animations;
        PowerRingStatic.Visibility = busy && !_animations ? Visibility.Visible : Visibility.Collapsed;
        // Begin and Stop are only called on a transition, so repeated syncs in the same state do
        // not restart the animation.
        if (spin == _spinning) return;
        _spinning = spin;
        if (spin) SpinStoryboard.Begin();
        else SpinStoryboard.Stop();
    }

    /// 主题切换:先复位各组状态,再显式重提当前值。
    private void ReapplyStates()
    {
        // After resetting each group, the caches are nulled so SyncState's GoToState calls are not
        // skipped by the equality checks; SyncState also runs SyncNodeLine and SyncHint,
        // re-applying all three groups.
        VisualStateManager.GoToState(this, "VisNone", false);
        VisualStateManager.GoToState(this, "HintNone", false);
        VisualStateManager.GoToState(this, "LineNone", false);
        _visual = null;
        _hintState = null;
        _lineState = null;
        SyncState();
    }

    /// <summary>
    /// Takes the cache field by reference so one helper serves both the hint and line groups.
    /// </summary>
    private void GoState(ref string? current, string name)
    {
        if (current == name) return;
        VisualStateManager.GoToState(this, name, false);
        current = name;
    }

    private void SyncHint()
    {
        var tunnel = TunnelManager.Instance;
        // VM 提示优先;无 VM 提示时用页内提示,两者皆无则收起提示行。
        var key = tunnel.NoticeKey ?? _localHintKey;
        // Tone comes from the same source as the key. Example: no tunnel notice and a local
        // "common.loading" hint with Muted tone give HintMuted.
        var tone = tunnel.NoticeKey != null ? tunnel.NoticeTone : _localHintTone;
        var text = key == null ? "" : Localization.T(PlatformCopy.Key(key));
        // Compared before assignment so only a real text change is announced.
        var equal = string.Equals(HintText.Text, text, StringComparison.Ordinal);
        HintText.Text = text;
        HintText.Visibility = key == null ? Visibility.Collapsed : Visibility.Visible;
        // Any other tone, including when no hint is shown, falls back to the muted state.
        switch (tone)
        {
            case ConnectOrchestratorSnapshot.NoticeTone.Warning:
                GoState(ref _hintState, "HintWarning");
                break;
            case ConnectOrchestratorSnapshot.NoticeTone.Error:
                GoState(ref _hintState, "HintError");
                break;
            default:
                GoState(ref _hintState, "HintMuted");
                break;
        }
        // 文本变更时通知读屏,空文本不播报。
        if (!equal && text.Length > 0)
        {
            Announce(HintText);
        }
    }

    /// 以实时区变更事件通知读屏;失败只记日志。
    private static void Announce(UIElement element)
    {
        try
        {
            // CreatePeerForElement can return null, in which case no event is raised.
            FrameworkElementAutomationPeer
                .CreatePeerForElement(element)
                ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (Exception ex)
        {
            AppLog.Warn("connect page: live region not raised (" + ex.GetType().Name + ")");
        }
    }

    /// 无 VM 来源的瞬时提示。
    private void SetLocalHint(string key, ConnectOrchestratorSnapshot.NoticeTone tone)
    {
        _localHintKey = key;
        _localHintTone = tone;
        SyncHint();
    }

    private void SyncNodeLine()
    {
        var store = SubscriptionStore.Instance;
        // HomeLines.Decide maps a snapshot of store and tunnel flags to the line kind and which
        // buttons the line offers.
        var line = HomeLines.Decide(new HomeLineInput(
            HasServers: store.Servers.Count > 0,
            Refreshing: store.IsRefreshing,
            HasSubscription: store.HasSubscription,
            HasError: !string.IsNullOrEmpty(store.LastError),
            ErrorCode: store.LastErrorCode,
            Transport: store.LastErrorTransport,
            UsingCachedConfig: store.UsingCachedConfig,
            Connected: TunnelManager.Instance.Presented == NSStatus.Connected,
            Claiming: store.IsClaiming));
        NodeLinePanel.Visibility = line.Kind == HomeLineKind.None ? Visibility.Collapsed : Visibility.Visible;
        // 加载或领取中显示加载行。
        LoadingRow.Visibility = line.Kind is HomeLineKind.Loading or HomeLineKind.PreparingFree
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The same loading row serves both states; only its text switches between loading and
        // preparing the free plan.
        LoadingText.Text = Localization.T(line.Kind == HomeLineKind.PreparingFree
            ? "connect.preparing_free"
            : "common.loading");

        // Error lines, device limit included, show the store's LastError text as is, not a
        // localized key.
        var headline = line.Kind switch
        {
            HomeLineKind.StaleError or HomeLineKind.LoadError => store.LastError ?? "",
            HomeLineKind.CachedConfig => Localization.T("connect.using_cached_config"),
            HomeLineKind.NoSubscription => Localization.T("connect.no_subscription"),
            _ => ""
        };
        // Computed before the text is replaced so the announcement below fires only on change.
        var changed = !string.Equals(NodeLineText.Text, headline, StringComparison.Ordinal);
        NodeLineText.Text = headline;
        NodeLineText.Visibility = headline.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only error lines get the error tone; the device limit and the rest stay muted.
        GoState(ref _lineState, line.Kind is HomeLineKind.StaleError or HomeLineKind.LoadError && !line.ShowManageDevices
            ? "LineError" : "LineMuted");

        RetryBtn.Visibility = line.ShowRetry ? Visibility.Visible : Visibility.Collapsed;
        // During a refresh the retry button is disabled and its spinner is shown instead of
        // allowing a second request.
        RetryBtn.IsEnabled = !store.IsRefreshing;
        RetrySpin.IsActive = store.IsRefreshing;
        RetrySpin.Visibility = store.IsRefreshing ? Visibility.Visible : Visibility.Collapsed;

        ManageDevicesBtn.Visibility = line.ShowManageDevices ? Visibility.Visible : Visibility.Collapsed;
        SubscribeHintBtn.Visibility = line.Kind == HomeLineKind.NoSubscription
            ? Visibility.Visible
            : Visibility.Collapsed;
        // 行文本变更时通知读屏。
        if (changed && headline.Length > 0)
        {
            Announce(NodeLineText);
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        var store = SubscriptionStore.Instance;
        // Ignores taps while a refresh is already running.
        if (store.IsRefreshing)
        {
            return;
        }
        AppLog.Info("connect page: retry subscription refresh");
        await store.RefreshAsync("refresh");
    }

    private void ManageDevices_Click(object sender, RoutedEventArgs e) => AppNav.OpenSettings("devices");

    private void SubscribeHint_Click(object sender, RoutedEventArgs e)
        => HomeRoutes.Request(HomeRoute.Plans);

    private async void NodeCard_Click(object sender, RoutedEventArgs e)
    {
        await OpenPickerAsync();
    }

    /// 线路选择对话框:同一时刻只开一个,关闭后刷新主卡。
    private async Task OpenPickerAsync()
    {
        if (_pickerOpen)
        {
            return;
        }
        _pickerOpen = true;
        try
        {
            // ContentDialog needs the page's XamlRoot to display; the theme follows the app
            // preference rather than the system.
            var dialog = new ServerPickerDialog { XamlRoot = XamlRoot, RequestedTheme = ThemePrefs.Instance.AsElementTheme };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("connect page: picker not shown (" + ex.GetType().Name + ")");
        }
        finally
        {
            // Runs even if the dialog failed, so the flag is always cleared and the card reflects
            // any selection made in the dialog.
            _pickerOpen = false;
            SyncSelected();
        }
    }

    // MARK: 计时(仅显示)
    private void StartDurationTimer()
    {
        // Created once with a one-second interval; removing then adding the handler keeps exactly
        // one Tick subscription although SyncHeroMeta calls this on every sync while connected.
        _durationTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _durationTimer.Tick -= OnDurationTick;
        _durationTimer.Tick += OnDurationTick;
        // Start is skipped when already running, so repeated calls do not restart the tick
        // cadence.
        if (!_durationTimer.IsEnabled)
        {
            _durationTimer.Start();
        }
    }

    private void OnDurationTick(object? sender, object e)
    {
        if (_autoShown)
            return; // 自动线路下由 SyncHeroMeta 写副标题。
        // If the connection ended before the tick, HeroMeta is left for SyncHeroMeta to rewrite.
        if (TunnelManager.Instance.ConnectedSince is { } since)
        {
            ShowDuration(since);
        }
    }

    private void ShowDuration(DateTimeOffset since)
    {
        // Example: connected at 10:00:00Z and now 10:01:05Z gives a 65-second span to
        // DurationFormat; DateTimeOffset subtraction accounts for offsets.
        HeroMeta.Text = DurationFormat.Format(DateTimeOffset.UtcNow - since);
    }

    // MARK: 首页主 CTA:登录门 + 订阅门 + 无节点闸在页面入口。
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Signed-out or signing-out states only log; no hint is shown and the tunnel is not
        // touched.
        if (!AuthStore.Instance.IsSignedIn || AuthStore.Instance.IsSigningOut)
        {
            AppLog.Info("connect: home tap held (signed out)");
            return;
        }
        var tunnel = TunnelManager.Instance;
        var store = SubscriptionStore.Instance;
        // idle is true only from Disconnected or Error. hasCredentials here checks UserUUID,
        // separate from the AuthStore check above.
        var gate = HomeLines.Gate(
            idle: tunnel.State is TunnelManager.Status.Disconnected or TunnelManager.Status.Error,
            hasServers: store.Servers.Count > 0,
            hasCredentials: !string.IsNullOrEmpty(store.UserUUID),
            hasSubscription: store.HasSubscription,
            refreshing: store.IsRefreshing,
            hasError: !string.IsNullOrEmpty(store.LastError),
            errorCode: store.LastErrorCode,
            claiming: store.IsClaiming);
        // Every held tap is logged with the gate reason, node count and refresh flag.
        if (gate != TapGate.Tap)
        {
            AppLog.Info("connect: home tap held (" + gate + "), nodes " + store.Servers.Count
                        + ", refreshing " + store.IsRefreshing);
        }
        switch (gate)
        {
            case TapGate.Tap:
                // The local hint is cleared before Tap so the tunnel's own notice takes over the
                // hint row.
                _localHintKey = null;
                tunnel.Tap();
                SyncHint();
                break;
            case TapGate.GoPlans:
                HomeRoutes.Request(HomeRoute.Plans);
                break;
            case TapGate.Wait:
                // Wait shows the loading hint without starting another refresh.
                SetLocalHint("common.loading", ConnectOrchestratorSnapshot.NoticeTone.Muted);
                break;
            case TapGate.NoNodes:
                // The no-nodes error shows at once; when the refresh updates the store,
                // SyncSelected either keeps or clears this hint.
                SetLocalHint("windows.connect.no_nodes", ConnectOrchestratorSnapshot.NoticeTone.Error);
                await store.RefreshAsync("refresh");
                break;
            case TapGate.Refresh:
                // Refresh first shows the loading hint, which SyncSelected later replaces with no
                // nodes or clears, depending on the result.
                SetLocalHint("common.loading", ConnectOrchestratorSnapshot.NoticeTone.Muted);
                await store.RefreshAsync("refresh");
                break;
        }
    }
}
