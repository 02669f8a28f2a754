/*
 * Shows the purchasable plans as a fixed-order list of cards with a payment area beneath, and
 * sends page telemetry for each visit. Plans are fetched once per page instance, from the API or
 * from fixed data in screenshot mode. They are filtered to the known ids and cached in _plans.
 * Every later change goes through Redraw, which rebuilds all cards and the payment area from
 * scratch: a theme switch, a subscription update, a payment-flow update or a tap on a card.
 * OnLoaded and OnUnloaded pair event subscriptions with one shown/leave telemetry session. The
 * shared counters between them feed the leave event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using SyveZa.Core;
using SyveZa.Models;
using SyveZa.Services;

namespace SyveZa.Views;

/// <summary>
/// 方案页：Header + 四条方案（年 / 季 / 月 / 周） + 支付区。
///
/// 生命周期：OnLoaded 发 ui.plans.shown、订阅刷新；OnUnloaded 发 ui.plans.leave。
/// </summary>
public sealed partial class PlansPage : Page
{
    // 固定顺序：年 / 季 / 月 / 周。接口里没有的 id 那张卡不显示。
    private static readonly string[] CardOrder = { "year", "quarterly", "month", "week" };

    // ---- 遥测事件名
    public const string EventShown  = "ui.plans.shown";
    public const string EventSelect = "ui.plans.select";
    public const string EventLeave  = "ui.plans.leave";

    private const string MethodWechat = "wechat";
    private const string EntryTab = "tab";

    private readonly DispatcherQueue _ui;

    private List<PlanDTO> _plans = new();
    private string _selected = "";
    private bool _paymentReady;
    private List<string> _methods;
    private bool _subscribed;

    // 页内埋点（shown / select / leave）
    private long _shownTick;
    /// <summary>
    /// Starts true so that SendLeave does nothing until BeginDisplay has opened a session.
    /// </summary>
    private bool _leaveSent = true;
    private int _selects;
    private bool _tappedPay;
    private bool _scrolled;
    private bool _errDismissed;

    public PlansPage()
    {
        InitializeComponent();
        // The queue belongs to the thread that builds the page. Store and payment events are
        // marshalled through it before any element is touched.
        _ui = DispatcherQueue.GetForCurrentThread();
        PlansTitle.Text = Localization.T("plans.title");
        PlansSubtitle.Text = Localization.T("plans.subtitle.onetime");
        PlansFailedText.Text = Localization.T("plans.load_failed");
        PlansRetryBtn.Content = Localization.T("plans.retry");
        CodeHint.Text = Localization.T("plans.code.hint");
        FooterText.Text = Localization.T("plans.wechat.footer");
        AwaitingText.Text = Localization.T("plans.external.opened");
        UnavailableText.Text = Localization.T("windows.plans.unavailable");
        SuccessTitle.Text = Localization.T("plans.purchase.success");

        // Brushes are resolved per theme when elements are built, so the whole page is rebuilt
        // when the theme changes.
        ActualThemeChanged += (_, _) => Redraw();
        PageScroll.ViewChanged += PageScroll_ViewChanged;
        if (SmokeScreenMode.PlansScreen is { } shot)
            PageScroll.SizeChanged += (_, _) =>
            {
                // In screenshot mode each resize signals readiness again, but only once cards
                // exist to be captured.
                if (_plans.Count > 0) SmokeScreenMode.QueueReady(_ui, shot, PageScroll);
            };

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after Unloaded. The flag makes subscriptions and BeginDisplay
        // happen once per load/unload pair, and each pair is a new telemetry session.
        if (!_subscribed)
        {
            _subscribed = true;
            if (SmokeScreenMode.PlansScreen is { } shot) PayFlow.Instance.SmokeShow(shot);
            SubscriptionStore.Instance.PropertyChanged += OnSubscriptionChanged;
            PayFlow.Instance.DisplayChanged += OnPayChanged;
            BeginDisplay();
        }
        // Plans stay cached across reloads of the same page instance, so a return visit only
        // redraws and does not refetch.
        if (_plans.Count == 0) await LoadPlansAsync();
        else Redraw();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Without this guard, an Unloaded with no matching Loaded would unsubscribe twice and
        // could try to send a leave event.
        if (!_subscribed) return;
        _subscribed = false;
        SubscriptionStore.Instance.PropertyChanged -= OnSubscriptionChanged;
        PayFlow.Instance.DisplayChanged -= OnPayChanged;
        SendLeave();
    }

    // 订阅 / 7 天试用刷新：卡片 + 支付区重画。
    private void OnSubscriptionChanged(object sender, PropertyChangedEventArgs e)
    {
        // A null property name means every property changed. Other property names are ignored so
        // that unrelated store updates do not rebuild the cards.
        if (e.PropertyName is null or "Info" or "Subscription" or "Trial7Used")
            _ui.TryEnqueue(Redraw);
    }

    private void OnPayChanged() => _ui.TryEnqueue(OnPayChangedUi);

    private void OnPayChangedUi()
    {
        // A busy flow means a new payment attempt has started, so an error the user dismissed
        // earlier may be shown again.
        if (PayFlow.Instance.Display.Busy) _errDismissed = false;   // 新一轮生命周期
        Redraw();
    }

    private void PageScroll_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        // The page counts as scrolled when it gets within 2 px of the bottom. For example, with
        // ScrollableHeight 500, an offset of 498.5 counts. Content that cannot scroll never sets
        // the flag.
        if (PageScroll.ScrollableHeight > 0
            && PageScroll.VerticalOffset >= PageScroll.ScrollableHeight - 2.0)
            _scrolled = true;
    }

    // ================================================================ 拉方案
    private async Task LoadPlansAsync()
    {
        // A retry hides the failure panel and shows the spinner. The finally block always hides
        // the spinner, whether the load succeeds or fails.
        PlansFailedPanel.Visibility = Visibility.Collapsed;
        PlansLoading.IsActive = true;
        PlansLoading.Visibility = Visibility.Visible;
        try
        {
            PlansResponse reply;
            var shot = SmokeScreenMode.PlansScreen;   // 截图模式用固定数据，不触网
            if (shot is { } smoke) reply = SyveZa.Core.SmokeScreenData.PlansReply(smoke);
            else reply = await APIClient.Instance.PlansAsync();
            // 按固定顺序取档位，接口里没有的 id 那张不显示。
            var filtered = new List<PlanDTO>();
            // The order comes from CardOrder, not from the reply. For example, a reply of [month,
            // day, year] yields [year, month]: "day" is dropped because it is not in CardOrder.
            foreach (var id in CardOrder)
            {
                var p = reply.Plans.Find(x => string.Equals(x.Id, id, StringComparison.Ordinal));
                if (p != null) filtered.Add(p);
            }
            // When no known id is present, the code takes the same failure path as a network
            // error, so the retry panel appears instead of an empty list.
            if (filtered.Count == 0) throw new InvalidOperationException("no usable plans");
            _plans = filtered;
            _paymentReady = reply.PaymentReady;
            _methods = reply.Methods;
            // A selection that survives a reload is kept. It is reset only when its plan is no
            // longer offered.
            if (!_plans.Exists(x => string.Equals(x.Id, _selected, StringComparison.Ordinal)))
                _selected = InitialSelection();
            // The payment area and feature line stay hidden until the first successful load.
            PayArea.Visibility = Visibility.Visible;
            FeaturesText.Visibility = Visibility.Visible;
            Redraw();
            if (shot is { } ss) SmokeScreenMode.QueueReady(_ui, ss, PageScroll);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            AppLog.Info("plans: load failed (" + ex.GetType().Name + ")");
            PlansFailedPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            PlansLoading.IsActive = false;
            PlansLoading.Visibility = Visibility.Collapsed;
        }
    }

    // 重试：重新拉一次方案。
    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        await LoadPlansAsync();
    }

    // 初始选中：付款进行中 / 有支付记录 → 那张；否则年最佳。
    private string InitialSelection()
    {
        // The order of preference is: the plan with a payment in progress, then the plan with a
        // payment record, then "year", then the first card. Each candidate is used only if it is
        // among the loaded plans.
        var d = PayFlow.Instance.Display;
        if (d.Busy && d.BusyPlan is { } busy &&
            _plans.Exists(p => string.Equals(p.Id, busy, StringComparison.Ordinal))) return busy;
        if (d.HasRecord && d.RecordPlan is { } rec &&
            _plans.Exists(p => string.Equals(p.Id, rec, StringComparison.Ordinal))) return rec;
        return _plans.Exists(p => string.Equals(p.Id, "year", StringComparison.Ordinal))
               ? "year" : _plans[0].Id;
    }

    // ================================================================ 埋点
    private void BeginDisplay()
    {
        // All per-visit counters are reset here, so the leave event describes this visit only.
        _shownTick = Environment.TickCount64;
        _leaveSent = false;
        _selects = 0;
        _tappedPay = false;
        _scrolled = false;
        _errDismissed = false;
        Telemetry.Instance.Log(EventShown, metadata: new Dictionary<string, object>
        {
            ["method"] = MethodWechat,
            ["entry"] = EntryTab,
        });
    }

    /// <summary>
    /// Ticks are in milliseconds and the division truncates. For example, 12,750 ms gives 12.
    /// </summary>
    private int SecsSinceShown() => (int)((Environment.TickCount64 - _shownTick) / 1000L);

    // 合并发 ui.plans.leave（selected / switches=0 / tapped_pay / scrolled ... seg=0）。
    private void SendLeave()
    {
        // A leave is sent at most once per BeginDisplay.
        if (_leaveSent) return;
        _leaveSent = true;
        Telemetry.Instance.Log(EventLeave, metadata: new Dictionary<string, object>
        {
            ["entry"] = EntryTab,
            ["secs"] = SecsSinceShown(),
            ["selected"] = _selected.Length > 0 ? _selected : "-",
            ["selects"] = _selects,
            ["switches"] = 0,
            ["tapped_pay"] = _tappedPay ? 1 : 0,
            ["scrolled"] = _scrolled ? 1 : 0,
            ["seg"] = 0,
        });
    }

    // ================================================================ 选择 / 支付
    // 已是当前选中 → 忽略；否则 select 计数 +1、上报、重画。
    private void SelectPlan(string id)
    {
        // Tapping the card that is already selected neither counts as a select nor triggers a
        // redraw.
        if (string.Equals(_selected, id, StringComparison.Ordinal)) return;
        var previous = _selected;
        _selects += 1;
        _selected = id;
        // Choosing another plan while an error is shown hides that error until the next payment
        // attempt.
        if (PayFlow.Instance.Display.ErrorKey != null) _errDismissed = true;
        var ev = new Dictionary<string, object>
        {
            ["plan"] = id,
            ["secs"] = SecsSinceShown(),
        };
        // "from" is left out on the first selection of a visit, when there was no previous plan.
        if (previous.Length > 0) ev["from"] = previous;
        Telemetry.Instance.Log(EventSelect, metadata: ev);
        Redraw();
    }

    private void Pay_Click(object sender, RoutedEventArgs e)
    {
        // These are the same conditions that enable PayButton in RenderPay, so the click handler
        // also refuses when the button state is stale.
        if (!PayAvailable() || _selected.Length == 0 || PayFlow.Instance.Display.Busy) return;
        _tappedPay = true;
        _errDismissed = false;
        PayFlow.Instance.StartPay(_selected, SecsSinceShown(), _selects);
    }

    // 支付就绪，且方法列表（若下发）含微信，才可下单。
    private bool PayAvailable() =>
        _paymentReady && (_methods == null || _methods.Exists(m => string.Equals(m, MethodWechat, StringComparison.Ordinal)));

    // 按钮文案：按档位取下单文案键。
    private static string CtaKey(string planId) => planId switch
    {
        "quarterly" => "plans.cta.quarter",
        "month" => "plans.cta.month",
        "week" => "plans.cta.week",
        _ => "plans.cta.year",
    };

    // ================================================================ 渲染（卡片 + 支付区一起重建）
    private void Redraw()
    {
        // Before the first successful load there is nothing to draw. Theme or store events that
        // arrive early are ignored.
        if (_plans.Count == 0) return;
        RenderFeatures();
        var store = SubscriptionStore.Instance;
        // currentId is the plan the user already holds, or null. It marks a card as current and
        // switches the button to renew text.
        string currentId = CurrentPlanCard.Of(store.Info, store.Subscription, store.HasSubscription);
        PlansList.Children.Clear();
        foreach (var plan in _plans) PlansList.Children.Add(BuildCard(plan, currentId));
        RenderPay(currentId);
    }

    private void RenderFeatures()
    {
        var check = B("NsConnectedBrush");
        FeaturesText.Inlines.Clear();
        AddFeature(check, Localization.T("plans.feat.bw"));
        AddFeature(check, Localization.T("plans.feat.speed"));
        AddFeature(check, Localization.T("plans.feat.devices3"));
    }

    private void AddFeature(Brush check, string text)
    {
        // A spacer run is inserted only between features, never before the first one.
        if (FeaturesText.Inlines.Count > 0)
            FeaturesText.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "    " });
        FeaturesText.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = "✓ ", Foreground = check, FontWeight = FontWeights.SemiBold,
        });
        FeaturesText.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text });
    }

    // 支付区：按钮 / 不可用 / 等待付款 / 成功 / 错误 五态。
    private void RenderPay(string currentId)
    {
        var flow = PayFlow.Instance;
        var d = flow.Display;
        bool available = PayAvailable();
        // When the selected card is the plan already held, the button shows renew text instead of
        // the plan's purchase text.
        bool renewSelected = currentId != null && string.Equals(currentId, _selected, StringComparison.Ordinal);

        PayText.Text = Localization.T(renewSelected ? "plans.renew" : CtaKey(_selected));
        PayRing.IsActive = d.Busy;
        PayRing.Visibility = d.Busy ? Visibility.Visible : Visibility.Collapsed;
        // The button is disabled while a payment is busy, so Pay_Click cannot start a second
        // payment at the same time.
        PayButton.IsEnabled = available && !d.Busy && _selected.Length > 0;

        UnavailableText.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        // The awaiting hint appears only when the display state and the flow both report that this
        // plan is awaiting payment.
        bool awaiting = d.IsAwaiting(_selected) && flow.IsAwaiting(_selected);
        AwaitingText.Visibility = awaiting ? Visibility.Visible : Visibility.Collapsed;

        if (d.Card is { } card)
        {
            string key = WechatCardPrice.PaidNameKeyOf(card.InfoPlanType);
            // Without a name key for the paid plan type, the success line shows only the
            // active-now text.
            SuccessSub.Text = key == null
                ? Localization.T("plans.active_now")
                : Localization.T(key) + " · " + Localization.T("plans.active_now");
            SuccessCard.BorderBrush = Tint("NsConnectedBrush", 0.35);
            SuccessCard.Visibility = Visibility.Visible;
        }
        else SuccessCard.Visibility = Visibility.Collapsed;

        // An error stays hidden after the user dismisses it by selecting another plan. Both
        // Pay_Click and a new busy state clear the dismissal.
        if (d.ErrorKey is { } err && !_errDismissed)
        {
            ErrorText.Text = Localization.T(err);
            ErrorText.Visibility = Visibility.Visible;
        }
        else ErrorText.Visibility = Visibility.Collapsed;
    }

    // ================================================================ 方案卡
    private FrameworkElement BuildCard(PlanDTO plan, string currentId)
    {
        // Chinese UI shows CNY prices. Every other language shows USD prices.
        bool zh = Localization.Instance.Current == Localization.AppLanguage.ZhHans;
        var price = zh ? plan.Cny : plan.Usd;
        var card = WechatCardPrice.Build(plan, _plans, SubscriptionStore.Instance.Trial7Used, zh, Localization.T);
        bool selected = string.Equals(plan.Id, _selected, StringComparison.Ordinal);
        bool current = currentId != null && string.Equals(plan.Id, currentId, StringComparison.Ordinal);

        // If no name key is available, the raw plan id is shown as the card name.
        string nameText = card.NameKey != null ? Localization.T(card.NameKey) : plan.Id;
        // The week card uses a localized period suffix. Other cards use the per-period text from
        // the price data.
        string perText = string.Equals(plan.Id, "week", StringComparison.Ordinal)
            ? Localization.T("plans.per.week") : price.Per;

        // 价格行 =「当前价」一个整体（划掉的原价紧贴其前，一起靠卡片右侧）
        var priceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        priceRow.HorizontalAlignment = HorizontalAlignment.Right;
        // The struck-through original price is drawn as text with a 1 px rectangle centred over it
        // in the same colour.
        if (card.Struck is { } struck)
        {
            // 原价 + 居中一道删除线，删除线用实色文字色
            var stricken = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
            stricken.Children.Add(new TextBlock
            {
                Text = struck,
                FontSize = 16,
                Foreground = B("NsTextMidBrush"),
            });
            stricken.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Height = 1,
                Fill = B("NsTextMidBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            priceRow.Children.Add(stricken);
        }
        priceRow.Children.Add(new TextBlock
        {
            Text = card.Pay, FontSize = 24, FontWeight = FontWeights.SemiBold,
            Foreground = B("NsTextBrush"),
        });
        priceRow.Children.Add(new TextBlock
        {
            Text = perText, FontSize = 13, VerticalAlignment = VerticalAlignment.Bottom,
            Foreground = B("NsMutedBrush"),
        });

        var priceColumn = new StackPanel { Spacing = 3 };
        priceColumn.HorizontalAlignment = HorizontalAlignment.Right;
        priceColumn.VerticalAlignment = VerticalAlignment.Center;
        priceColumn.Children.Add(priceRow);
        if (card.Settle is { } settle)
            priceColumn.Children.Add(new TextBlock
            {
                Text = settle, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = B("NsMutedBrush"),
            });

        // The top margin leaves room for the flag badge and the pill that overlay the card's upper
        // corners.
        var body = new Grid { ColumnSpacing = 12, MinHeight = 34, Margin = new Thickness(14, 26, 14, 10) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = new TextBlock
        {
            Text = nameText, FontSize = 15, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = B("NsTextBrush"),
        };
        Grid.SetColumn(name, 0);
        Grid.SetColumn(priceColumn, 1);
        body.Children.Add(name);
        body.Children.Add(priceColumn);

        var stack = new Grid();
        stack.Children.Add(body);

        // The badge and the pill are added after the body in the same Grid cell, so they draw on
        // top of it.
        if (card.Flag is { } flag)   // 左上角推荐徽章
        {
            stack.Children.Add(new Border
            {
                Background = B("NsConnectedBrush"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(10, 3, 10, 4),
                CornerRadius = new CornerRadius(13, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = flag, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = B("NsOnConnectedBrush"),
                },
            });
        }

        // For the plan the user already holds, the current-plan label replaces any pill from the
        // price data. A null pill means no pill is shown.
        string pillText = current ? Localization.T("plans.current") : card.Pill;   // 当前方案优先
        if (pillText != null)
        {
            stack.Children.Add(new Border
            {
                Background = Tint("NsConnectedBrush", 0.14),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 14, 0),
                Padding = new Thickness(9, 3, 9, 3),
                CornerRadius = new CornerRadius(12),
                Child = new TextBlock
                {
                    Text = pillText, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = B("NsConnectedBrush"),
                },
            });
        }

        var bubble = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Background = B(selected ? "NsElevatedBrush" : "NsBgBrush"),
            BorderBrush = B(selected ? "NsTextBrush" : "NsBorderBrush"),
            Child = stack,
        };
        // Screen readers announce the card as its name followed by its price.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(bubble, nameText + " " + card.Pay);
        // The id is copied into a local variable so the tap handler selects this card's plan.
        string planId = plan.Id;
        bubble.Tapped += (_, _) => SelectPlan(planId);
        return bubble;
    }

    // ================================================================ 主题色（随 ActualTheme 换走 App.xaml 的 NsXxxBrush）
    private Brush B(string key)
    {
        // 遍历 MergedDictionaries 自己按键取，**别用 Application.Current.Resources[key]**
        // —— xaml-only MergedDictionaries 内的 ThemeDictionaries 让 indexer 查找报 ERROR_NOT_FOUND(0x80070490)。
        // App.xaml keys its dark set Default.
        string theme = ActualTheme == ElementTheme.Dark ? "Default" : "Light";
        foreach (var md in Application.Current.Resources.MergedDictionaries)
        {
            if (!md.ThemeDictionaries.TryGetValue(theme, out var td)) continue;
            if (td is not ResourceDictionary rd || !rd.TryGetValue(key, out var v)) continue;
            if (v is Brush b) return b;
        }
        // If no merged dictionary has the key for this theme, a solid fallback colour that depends
        // on the theme is returned, so rendering continues.
        return new SolidColorBrush(ActualTheme == ElementTheme.Dark
            ? Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xEC, 0xEC, 0xEC)   // 兜底
            : Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x0D, 0x0D, 0x0D));
    }

    // 淡色底：以主题色调低不透明度。
    private Brush Tint(string key, double opacity)
    {
        // A solid brush is copied with lowered opacity, so the shared theme brush stays unchanged.
        // Any other brush type is returned without a tint.
        if (B(key) is SolidColorBrush s)
        {
            return new SolidColorBrush(s.Color) { Opacity = opacity };
        }
        return B(key);
    }
}
