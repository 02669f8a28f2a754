using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Services;

/// <summary>
/// The shell of the external pay flow: feeds <see cref="PayFlowCore"/> its events (pay taps,
/// window activation, replies, timers, sign-out, a local redeem) and carries out the actions it
/// returns — the paylink request, the browser, subscription refreshes, timers and telemetry.
/// Runs on the UI thread.
/// </summary>
internal sealed class PayFlow
{
    private static readonly Lazy<PayFlow> _instance = new(() => new PayFlow());
    public static PayFlow Instance => _instance.Value;

    private readonly PayFlowCore _core = new();
    // One timer per kind; arming a kind again replaces its timer.
    private readonly Dictionary<PayTimerKind, DispatcherQueueTimer> _timers = new();
    private DispatcherQueue? _ui;
    // Screenshot mode shows a canned display and never runs the flow.
    private PayDisplay? _smoke;

    private PayFlow()
    {
        SubscriptionStore.Instance.RedeemedLocally += () => Run(_core.OnLocalRedeem());
    }

    public PayDisplay Display => _smoke ?? _core.Display;

    public event Action? DisplayChanged;

    /// <summary>Whether a browser pay for <paramref name="plan"/> is still awaited now.</summary>
    public bool IsAwaiting(string plan) =>
        _smoke?.IsAwaiting(plan) ?? _core.Tracker.IsAwaiting(plan, DateTime.UtcNow);

    /// <summary>Screenshot mode: show the screen's canned pay state.</summary>
    public void SmokeShow(SmokeScreen screen)
    {
        _smoke = SmokeScreenData.PayDisplayFor(screen);
        DisplayChanged?.Invoke();
    }

    /// <summary>The pay button: ask for a paylink for <paramref name="plan"/> and open it.</summary>
    public void StartPay(string plan, int secs, int selects)
    {
        if (_smoke is not null) return;
        // Signed out there is no session to pay for.
        if (AuthStore.Instance.GetCurrentToken() is not { } token) return;
        Run(_core.OnTap(plan, Localization.Tag(Localization.Instance.Current), token,
            new PayTapInfo(secs, selects), DateTime.UtcNow));
    }

    /// <summary>The main window gained or lost the foreground: the return from the browser.</summary>
    public void OnWindowActivation(bool active)
    {
        if (_smoke is not null) return;
        Run(active ? _core.OnActivated(View(), DateTime.UtcNow) : _core.OnDeactivated());
    }

    /// <summary>The session ended: the pending pay and its timers are dropped.</summary>
    public void OnSignedOut() => Run(_core.OnSignedOut());

    /// <summary>The store as the flow reads it, in one piece.</summary>
    private static PayStoreView View()
    {
        var store = SubscriptionStore.Instance;
        return new PayStoreView(
            new PayState(store.Info, store.Subscription, store.HasSubscription, store.IsFree,
                store.RefreshIssuedSeq, store.RefreshAppliedSeq, AuthStore.Instance.AccountId),
            store.LastErrorTransport,
            store.IsRefreshing);
    }

    private void Run(IReadOnlyList<PayAction> actions)
    {
        foreach (var action in actions)
        {
            switch (action)
            {
                case PayTelemetry t:
                    Telemetry.Instance.Log(t.Type, metadata: new Dictionary<string, object>(t.Metadata));
                    break;
                case PayDisplayChanged:
                    DisplayChanged?.Invoke();
                    break;
                case SendPaylink s:
                    _ = SendPaylinkAsync(s);
                    break;
                case OpenBrowser o:
                    var opened = ExternalLinks.Open(o.Url);
                    Run(_core.OnBrowserResult(o.Gen, opened, View(), DateTime.UtcNow));
                    break;
                case StartFullRefresh:
                    _ = FullRefreshAsync();
                    break;
                case StartLightCheck:
                    _ = LightCheckAsync();
                    break;
                case ArmPayTimer a:
                    Arm(a);
                    break;
                case CancelPayTimer c:
                    if (_timers.Remove(c.Kind, out var timer)) timer.Stop();
                    break;
                case CallRefreshIfNeeded:
                    if (AuthStore.Instance.IsSignedIn) _ = SubscriptionStore.Instance.RefreshIfNeededAsync();
                    break;
            }
        }
    }

    private async Task SendPaylinkAsync(SendPaylink s)
    {
        PaylinkResult result;
        try
        {
            var reply = await APIClient.Instance.PaylinkAsync(s.Plan, s.Lang);
            result = PaylinkResult.Success(reply.Url, ExternalLinks.IsAllowed(reply.Url));
        }
        catch (APIException ex)
        {
            AppLog.Warn($"pay: paylink failed ({(ex.ServerCode.Length > 0 ? ex.ServerCode : ex.ErrorKey)}, HTTP {ex.StatusCode})");
            result = ex.StatusCode switch
            {
                401 => PaylinkResult.Failed(PaylinkFailure.Unauthorized),
                429 => PaylinkResult.Failed(PaylinkFailure.RateLimited),
                0 => PaylinkResult.Failed(PaylinkFailure.Network),
                _ => PaylinkResult.Failed(PaylinkFailure.Other, ex.ServerCode.Length > 0 ? ex.ServerCode : null),
            };
        }
        catch (Exception ex)
        {
            AppLog.Warn("pay: paylink failed (" + ex.GetType().Name + ")");
            result = PaylinkResult.Failed(PaylinkFailure.Other);
        }
        // The reply counts only for the session that asked, and not once sign-out or exit began.
        var auth = AuthStore.Instance;
        var facts = new PaySessionFacts(auth.IsCurrentSession(s.SessionToken), auth.IsSigningOut, SessionCleanup.IsExiting);
        Run(_core.OnPaylinkReply(s.Gen, facts, result));
    }

    private async Task FullRefreshAsync()
    {
        await SubscriptionStore.Instance.RefreshAsync("refresh");
        Run(_core.OnRefreshDone(View(), DateTime.UtcNow));
    }

    /// <summary>One cheap /me; the flow decides whether it warrants a full refresh.</summary>
    private async Task LightCheckAsync()
    {
        SubscriptionInfo? info = null;
        var reached = false;
        try
        {
            info = (await APIClient.Instance.MeAsync()).Subscription;
            reached = true;
        }
        catch (Exception ex)
        {
            AppLog.Info("pay: light check failed (" + ex.GetType().Name + ")");
        }
        // Info is only read when the check reached the server.
        Run(_core.OnLightCheckDone(new LightCheckResult(reached, info!), View(), DateTime.UtcNow));
    }

    private void Arm(ArmPayTimer a)
    {
        if (_timers.Remove(a.Kind, out var old)) old.Stop();
        _ui ??= DispatcherQueue.GetForCurrentThread();
        var timer = _ui.CreateTimer();
        timer.Interval = a.Delay;
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            // A timer replaced or cancelled after it fired is not the current one any more.
            if (!_timers.TryGetValue(a.Kind, out var current) || current != timer) return;
            _timers.Remove(a.Kind);
            Run(_core.OnTimer(a.Kind, a.Token, View(), DateTime.UtcNow));
        };
        _timers[a.Kind] = timer;
        timer.Start();
    }
}
