namespace SyveZa.Core;

/// <summary>
/// The entire decision layer of the external pay flow, as one pure state machine:
/// <c>(state, event) → (state, actions)</c>. No channel, no clock, no timer,
/// no HTTP, no WebView: the shell feeds it events and executes whatever it
/// returns. That is how the flow is covered without driving a browser or a
/// coordinator — run it with a fake tracker and a fake clock, feed events,
/// and assert on the state and the action sequence.
///
/// A full flow is three events:
/// <code>
/// flow.OnTap(plan, …)            → paylink
/// flow.OnPaylinkReply(gen,facts,r)→ OpenBrowser
/// flow.OnBrowserResult(gen,true)  → arm the background beat, back to idle
/// </code>
/// then <c>OnActivated</c> until the order reaches paid, which raises the
/// paid card exactly once. Both kinds of concurrency are handled by GENERATION
/// COUNTERS rather than cancellation, matching the shell's two channels:
/// <list type="bullet">
/// <item><c>_gen</c> — paylink requests are slow and not guaranteed processed
///   upstream, so each carries its request generation and a reply is applied
///   only when it matches the latest. A new tap or a sign-out advances the
///   generation.</item>
/// <item><c>_tokenSeq</c> — each card or background timer arm allocates a fresh
///   token; a stale disposition (token no longer current) is a no-op.</item>
/// </list>
///
/// Kept private alongside it: <c>_activationPending</c> and
/// <c>_pollPendingToken</c> are successor intents recorded while a refresh is
/// in flight. <see cref="OnTimer"/>'s <c>PollDue</c> and
/// <see cref="OnActivated"/>'s Activation branch must not describe a refresh
/// while the orchestrator is busy, so they record an intent instead; when the
/// flight ends, <see cref="OnRefreshDone"/> first applies the outcome and only
/// then releases the intent (<c>_activationPending</c> takes precedence).
/// </summary>
public sealed class PayFlowCore
{
    public const string TapEvent = "ui.pay.tap";
    public const string OpenedEvent = "ui.pay.external_opened";
    public const string FailEvent = "ui.pay.external_fail";
    public const string ReturnEvent = "ui.pay.external_return";

    public const string MethodWechat = "wechat";

    public const string SrcActivate = "activate";
    public const string SrcFollowup = "followup";
    public const string SrcBackground = "background";

    public const string StagePaylink = "paylink";
    public const string StageBadUrl = "bad_url";
    public const string StageBrowser = "browser";

    public const string KindOther = "other";
    public const string KindOpenFailed = "open_failed";

    public const string ErrorFailKey = "plans.external.fail";
    public const string ErrorNetworkKey = "error.network";
    public const string ErrorRateLimitedKey = "error.too_many_attempts";

    public const int SameTierGuardSecs = 10;
    public const int BackgroundBeatSecs = 60;

    /// <summary>What a flight was started to refresh; only the exchange that
    /// matches decides the outcome.</summary>
    private enum Flight { None, Primary, Light, BackgroundFull }

    private readonly PayReturnTracker _tracker;

    private bool _active;
    private int _tokenSeq;
    private int _gen;

    private bool _fetching;
    private string? _fetchPlan;
    private string? _errorKey;

    private string? _lastOpenedPlan;
    private DateTime? _lastOpenedAt;

    private PayPaidCard? _card;
    private int _cardToken;

    private Flight _flight = Flight.None;
    private PayReturnTracker.PendingPay? _flightRecord;
    private long _flightApplied;
    private string _flightSrc = SrcActivate;

    private bool _activationPending;
    private int? _pollPendingToken;
    private int _bgToken;

    private DateTime _clock = DateTime.MinValue;

    public PayFlowCore(PayReturnTracker? tracker = null, bool windowActive = true)
    {
        _tracker = tracker ?? new PayReturnTracker();
        _active = windowActive;
    }

    public PayReturnTracker Tracker => _tracker;

    /// <summary>
    /// Awaiting is judged against the clock of the last timed event. Events that carry no time
    /// (paylink reply, deactivate, sign-out, local redeem) reuse it, and before any timed event it
    /// is DateTime.MinValue.
    /// </summary>
    public PayDisplay Display =>
        new(_fetching, _fetchPlan, _errorKey, _card,
            _tracker.Pending is not null,
            _tracker.Pending?.Plan,
            _tracker.Pending is { } pendingForDisplay
            && _tracker.IsAwaiting(pendingForDisplay.Plan, _clock));

    /// <summary>A refresh issued by the orchestrator (<c>_flight</c>) is still
    /// in progress and its result still governs the action's visible
    /// state.</summary>
    public bool InFlight => _flight != Flight.None;

    /// <summary>A record governed this Tab while the orchestrator was busy, so
    /// its refresh is owed once the flight releases.</summary>
    public bool ActivationPending => _activationPending;

    /// <summary>Whether <paramref name="gen"/> is the latest paylink request —
    /// the outcome a <see cref="SendPaylink"/> will come back with is already
    /// newer than the current request.</summary>
    public bool IsPaylinkCurrent(int gen) => _fetching && gen == _gen;

    // ---------------------------------------------------------------- inputs

    public IReadOnlyList<PayAction> OnTap(string plan, string lang,
        string sessionToken, PayTapInfo info, DateTime now)
    {
        // C# evaluates arguments left to right, so Begin runs before the inner handler: it stamps
        // the clock Display reads and captures whether a record existed before the handler could
        // retire it. Every public input uses this same order.
        return Gate(Begin(now), OnTapInner(plan, lang, sessionToken, info, now));
    }

    private List<PayAction> OnTapInner(string plan, string lang,
        string sessionToken, PayTapInfo info, DateTime now)
    {
        var actions = new List<PayAction>();
        var tapFields = new Dictionary<string, object?>
        {
            ["plan"] = plan,
            ["method"] = MethodWechat,
        };
        if (info.Secs is { } secs) tapFields["secs"] = secs;
        if (info.Selects is { } selects) tapFields["selects"] = selects;
        actions.Add(new PayTelemetry(TapEvent, tapFields));

        // Repeated taps on the plan that was just opened are inert for a short
        // window.
        if (_lastOpenedPlan is not null
            && string.Equals(_lastOpenedPlan, plan, StringComparison.Ordinal)
            && _lastOpenedAt is { } at)
        {
            var elapsed = (now - at).TotalSeconds;
            // A negative elapsed time (clock moved back) does not suppress the tap. For example,
            // with the plan opened at t, a tap at t+9.9 s is inert and one at t+10 s proceeds. The
            // tap telemetry is still returned either way.
            if (elapsed >= 0 && elapsed < SameTierGuardSecs) return actions;
        }

        // An identical request already in flight: the native button is disabled
        // on fetching, so this is a memoised replay.
        if (_fetching && string.Equals(_fetchPlan, plan, StringComparison.Ordinal))
            return actions;

        var clearedCard = _card is not null;
        _card = null;
        _cardToken = 0;
        _errorKey = null;
        // Advancing the generation makes any reply or browser result from an earlier request fail
        // the generation check.
        _gen++;
        _fetching = true;
        _fetchPlan = plan;

        // The card timer is only cancelled when a card was actually dismissed by this tap.
        if (clearedCard) actions.Add(new CancelPayTimer(PayTimerKind.Card));
        actions.Add(new PayDisplayChanged(Display));
        actions.Add(new SendPaylink(_gen, plan, lang, sessionToken));
        return actions;
    }

    /// <summary>
    /// Applies a paylink reply. Only the latest request may drive the display.
    /// </summary>
    /// <param name="gen">The generation that was stamped when the shell
    /// issued <see cref="SendPaylink"/>.</param>
    public IReadOnlyList<PayAction> OnPaylinkReply(int gen, PaySessionFacts facts, PaylinkResult result)
    {
        return Gate(Begin(), OnPaylinkReplyInner(gen, facts, result));
    }

    private List<PayAction> OnPaylinkReplyInner(int gen, PaySessionFacts facts, PaylinkResult result)
    {
        var actions = new List<PayAction>();
        // Replies for an older generation, or replies arriving after fetching ended, are dropped
        // without any action.
        if (!_fetching || gen != _gen || _fetchPlan is not { } plan) return actions;

        if (!facts.Ok)
        {
            // The session changed mid-request; the decision pass drops the
            // stale action, so staying fetching would wedge the card.
            ToIdle();
            actions.Add(new PayDisplayChanged(Display));
            return actions;
        }
        if (result.Failure != PaylinkFailure.None)
        {
            ToIdle();
            // Unauthorized leaves no error key, so this flow sets no message for it.
            _errorKey = result.Failure switch
            {
                PaylinkFailure.Unauthorized => null,
                PaylinkFailure.RateLimited => result.ErrorKey ?? ErrorRateLimitedKey,
                PaylinkFailure.Network => ErrorNetworkKey,
                _ => ErrorFailKey,
            };
            // The reported kind prefers the server's own error key.
            var kind = result.ErrorKey
                       ?? (result.Failure == PaylinkFailure.Network ? ErrorNetworkKey : KindOther);
            actions.Add(FailEventOf(plan, StagePaylink, kind));
            actions.Add(new PayDisplayChanged(Display));
            return actions;
        }
        if (string.IsNullOrEmpty(result.Url) || !result.UrlAllowed)
        {
            ToIdle();
            _errorKey = ErrorFailKey;
            actions.Add(FailEventOf(plan, StageBadUrl, KindOther));
            actions.Add(new PayDisplayChanged(Display));
            return actions;
        }
        // Fetching deliberately stays true and no display change is emitted. OnBrowserResult with
        // the same generation ends the fetch.
        actions.Add(new OpenBrowser(gen, result.Url));
        return actions;
    }

    public IReadOnlyList<PayAction> OnBrowserResult(int gen, bool opened, PayStoreView view, DateTime now)
    {
        return Gate(Begin(now), OnBrowserResultInner(gen, opened, view, now));
    }

    private List<PayAction> OnBrowserResultInner(int gen, bool opened, PayStoreView view, DateTime now)
    {
        var actions = new List<PayAction>();
        if (!_fetching || gen != _gen || _fetchPlan is not { } plan) return actions;
        // Fetching ends whether or not the browser opened.
        ToIdle();

        if (!opened)
        {
            _errorKey = ErrorFailKey;
            actions.Add(FailEventOf(plan, StageBrowser, KindOpenFailed));
            actions.Add(new PayDisplayChanged(Display));
            return actions;
        }

        // Arms the same-plan tap guard measured from this moment.
        _lastOpenedPlan = plan;
        _lastOpenedAt = now;
        _tracker.NoteOpened(plan, view.State, now);
        actions.Add(new PayTelemetry(OpenedEvent, new Dictionary<string, object?>
        {
            ["plan"] = plan,
            ["via"] = StageBrowser,
        }));
        // A poll armed for this or an earlier record is superseded: a 429 cooldown
        // armed for plan A must not be consumed as plan B's first poll on return.
        actions.Add(new CancelPayTimer(PayTimerKind.Poll));
        ArmBackground(actions);
        actions.Add(new PayDisplayChanged(Display));
        return actions;
    }

    public IReadOnlyList<PayAction> OnActivated(PayStoreView view, DateTime now)
    {
        return Gate(Begin(now), OnActivatedInner(view, now));
    }

    private List<PayAction> OnActivatedInner(PayStoreView view, DateTime now)
    {
        var actions = new List<PayAction>();
        _active = true;
        Activation(view, now, actions);
        return actions;
    }

    public IReadOnlyList<PayAction> OnDeactivated()
    {
        return Gate(Begin(), OnDeactivatedInner());
    }

    private List<PayAction> OnDeactivatedInner()
    {
        var actions = new List<PayAction>();
        _active = false;
        // Polls are tied to the active window; background beats keep running.
        _tracker.DisarmPoll();
        // A tab switch forgets the poll; the return is the next activation.
        _activationPending = false;
        _pollPendingToken = null;

        // The poll timer ends with the window; it is re-armed on the next
        // activation.
        actions.Add(new CancelPayTimer(PayTimerKind.Poll));
        return actions;
    }

    /// <summary>
    /// Runs on activation and when a deferred activation is released: drop an
    /// expired record, start a refresh when the record is due, and otherwise
    /// arm the first poll when the return was throttled before asking for a
    /// refresh if needed. While a flight is in progress the work is deferred
    /// via <c>_activationPending</c>.
    /// </summary>
    private void Activation(PayStoreView view, DateTime now, List<PayAction> actions)
    {
        DropIfExpired(now, actions);
        var record = _tracker.Pending;
        if (record is null)
        {
            actions.Add(new CallRefreshIfNeeded());
            return;
        }
        // While a flight runs, nothing is emitted, not even CallRefreshIfNeeded. OnRefreshDone or
        // OnLightCheckDone replays this through Release.
        if (_flight != Flight.None)
        {
            // The flight ends first and its outcome lands before we describe
            // anything: the Tab state must mean something to act on.
            _activationPending = true;
            return;
        }
        // Once checks are exhausted, no primary refresh or poll is started for the record.
        if (record.ChecksExhausted)
        {
            actions.Add(new CallRefreshIfNeeded());
            return;
        }
        if (_tracker.Due(now) is { } due)
        {
            StartPrimary(due, view.State, SrcActivate, actions);
            return;
        }
        if (_tracker.ArmPollOnThrottledReturn(now) is { } pollPlan)
        {
            actions.Add(new ArmPayTimer(PayTimerKind.Poll, pollPlan.Token, pollPlan.Delay));
        }
        actions.Add(new CallRefreshIfNeeded());
    }

    public IReadOnlyList<PayAction> OnTimer(PayTimerKind kind, int token, PayStoreView view, DateTime now)
    {
        return Gate(Begin(now), OnTimerInner(kind, token, view, now));
    }

    private List<PayAction> OnTimerInner(PayTimerKind kind, int token, PayStoreView view, DateTime now)
    {
        var actions = new List<PayAction>();
        switch (kind)
        {
            case PayTimerKind.Card:
                // Only the token of the card currently shown can dismiss it; a card timer from a
                // replaced card is ignored.
                if (_card is not null && token == _cardToken)
                {
                    _card = null;
                    _cardToken = 0;
                    actions.Add(new PayDisplayChanged(Display));
                }
                break;
            case PayTimerKind.Poll:
                PollDue(token, view, now, actions);
                break;
            case PayTimerKind.Background:
                Beat(token, view, now, actions);
                break;
        }
        return actions;
    }

    private void PollDue(int token, PayStoreView view, DateTime now, List<PayAction> actions)
    {
        // An inactive window drops the poll outright; its token is not kept for later.
        if (!_active) return;

        // A refresh is in flight: its outcome must land on the Tab first. The
        // token is kept and only spent by DuePoll once the flight releases.
        if (_flight != Flight.None) { _pollPendingToken = token; return; }

        // A declined poll is an invalid timer callback — it carries no
        // PayTelemetry and no timer action.
        if (_tracker.DuePoll(token, now) is { } record)
        {
            StartPrimary(record, view.State, SrcFollowup, actions);
        }
    }

    /// <summary>
    /// One re-check of whether the record is still owed. A pay that completes
    /// or falls through while the window stays open is noticed here within a
    /// beat, and an expired record is retired.
    /// </summary>
    private void Beat(int token, PayStoreView view, DateTime now, List<PayAction> actions)
    {
        // A beat whose token is not the latest armed one, or that fires with no record, does
        // nothing and is not re-armed.
        if (token != _bgToken || _tracker.Pending is not { } record) return;

        if (!_tracker.IsAwaiting(record.Plan, now))
        {
            // No armed beat by construction — this is the last timer dying.
            ClearRecord(actions);
            return;
        }
        // Re-armed before the flight check, so the beat keeps running even when an in-progress
        // flight owns this particular check.
        ArmBackground(actions);

        // A flight already in progress owns this check.
        if (_flight != Flight.None) return;

        if (_tracker.FinishBackground(record, view.State, now) is { } finished
            && finished == PayOutcome.Paid)
        {
            actions.Add(ReturnEventOf(record, finished, SrcBackground, now));
            HandlePaid(view, now, actions);
            return;
        }
        // A record the tracker no longer treats as current only loses its timers here. It is not
        // cleared.
        if (!_tracker.IsCurrent(record)) { CancelRecordTimers(actions); return; }

        // A full background refresh is attempted only for a split state after a transport error,
        // when no refresh is running and the tracker accepts the repair attempt. Otherwise a light
        // check runs.
        if (PayDecision.IsSplit(view.State) && view.LastErrorTransport
            && !view.IsRefreshing && _tracker.TryNoteSplitRepair(record, now))
        {
            _flight = Flight.BackgroundFull;
            _flightRecord = record;
            _flightSrc = SrcBackground;
            actions.Add(new StartFullRefresh(PayRoute.Background, record, SrcBackground));
            return;
        }

        _flight = Flight.Light;
        _flightRecord = record;
        _flightSrc = SrcBackground;
        actions.Add(new StartLightCheck(record));
    }

    public IReadOnlyList<PayAction> OnRefreshDone(PayStoreView view, DateTime now)
    {
        return Gate(Begin(now), OnRefreshDoneInner(view, now));
    }

    private List<PayAction> OnRefreshDoneInner(PayStoreView view, DateTime now)
    {
        var actions = new List<PayAction>();
        // Light flights are ignored here; they only end through OnLightCheckDone.
        if (_flight != Flight.Primary && _flight != Flight.BackgroundFull) return actions;
        // Captured before Finish, which may retire the record. The check below uses it to notice
        // that retirement.
        var hadRecord = _tracker.Pending is not null;
        var route = _flight;
        var record = _flightRecord;
        var applied = _flightApplied;
        var flightSrc = _flightSrc;
        // The flight is reset before Release, so an Activation or StartPrimary run from Release
        // sees no flight and can start a new one instead of deferring again.
        ResetFlight();
        if (record is null) { Release(view, now, actions); return actions; }

        if (route == Flight.Primary)
        {
            if (_tracker.Finish(record, view.State, applied, now) is { } outcome)
            {
                actions.Add(ReturnEventOf(record, outcome, flightSrc, now));
                if (outcome == PayOutcome.Paid)
                {
                    HandlePaid(view, now, actions);
                }
                else if (_active
                         && _tracker.ArmPoll(now) is { } poll)
                {
                    actions.Add(new ArmPayTimer(PayTimerKind.Poll, poll.Token, poll.Delay));
                }
                // When Finish gives an outcome, deferred intents are dropped rather than released.
                // The poll armed just above, or the paid handling, already covers the next check.
                _activationPending = false;
                _pollPendingToken = null;
                CancelIfNoRecord(actions);
                // A record that retired without payment still needs the display
                // refreshed; HandlePaid's own display action covers the paid case.
                if (hadRecord && _tracker.Pending is null && outcome != PayOutcome.Paid)
                    actions.Add(new PayDisplayChanged(Display));
                return actions;
            }
            Release(view, now, actions);
            CancelIfNoRecord(actions);
            if (hadRecord && _tracker.Pending is null)
                actions.Add(new PayDisplayChanged(Display));
            return actions;
        }

        if (_tracker.FinishBackground(record, view.State, now) is { } bgOutcome)
        {
            actions.Add(ReturnEventOf(record, bgOutcome, SrcBackground, now));
            if (bgOutcome == PayOutcome.Paid) HandlePaid(view, now, actions);
        }
        Release(view, now, actions);
        CancelIfNoRecord(actions);
        return actions;
    }

    public IReadOnlyList<PayAction> OnLightCheckDone(LightCheckResult result, PayStoreView view, DateTime now)
    {
        return Gate(Begin(now), OnLightCheckDoneInner(result, view, now));
    }

    private List<PayAction> OnLightCheckDoneInner(LightCheckResult result, PayStoreView view, DateTime now)
    {
        var actions = new List<PayAction>();
        if (_flight != Flight.Light) return actions;
        var record = _flightRecord;
        ResetFlight();
        // A stale or missing record still releases deferred intents, so an owed activation or poll
        // is not lost.
        if (record is null || !_tracker.IsCurrent(record)) { Release(view, now, actions); return actions; }

        // A light check only escalates to a full refresh when it reached its source and the info
        // differs materially from the stored state.
        if (result.Reached && RefreshCadence.ChangedMaterially(view.State.Info, result.Info))
        {
            _flight = Flight.BackgroundFull;
            _flightRecord = record;
            _flightSrc = SrcBackground;
            actions.Add(new StartFullRefresh(PayRoute.Background, record, SrcBackground));
            return actions;
        }
        Release(view, now, actions);
        return actions;
    }

    /// <summary>
    /// The pending record is gone the instant this returns and every owed
    /// recheck is dropped; bumping <c>_gen</c> retires any paylink reply still
    /// in flight.
    /// </summary>
    public IReadOnlyList<PayAction> OnSignedOut()
    {
        return Gate(Begin(), OnSignedOutInner());
    }

    private List<PayAction> OnSignedOutInner()
    {
        var actions = new List<PayAction>();
        // Advancing the generation drops any paylink reply or browser result still outstanding.
        _gen++;
        ToIdle();
        _tracker.Clear();
        _activationPending = false;
        _pollPendingToken = null;
        _errorKey = null;
        _card = null;
        _cardToken = 0;
        _lastOpenedPlan = null;
        _lastOpenedAt = null;
        actions.Add(new CancelPayTimer(PayTimerKind.Background));
        actions.Add(new CancelPayTimer(PayTimerKind.Poll));
        actions.Add(new CancelPayTimer(PayTimerKind.Card));
        actions.Add(new PayDisplayChanged(Display));
        return actions;
    }

    /// <summary>
    /// A local redeem retires the pending record. Deliberately narrower than
    /// <see cref="OnSignedOut"/>: the paylink generation survives — the
    /// identity did not change.
    /// </summary>
    public IReadOnlyList<PayAction> OnLocalRedeem()
    {
        return Gate(Begin(), OnLocalRedeemInner());
    }

    private List<PayAction> OnLocalRedeemInner()
    {
        var actions = new List<PayAction>();
        // Unlike sign-out, the owed activation flag survives here.
        _pollPendingToken = null;
        ClearRecord(actions);
        return actions;
    }

    // ------------------------------------------------------------- internals

    private void StartPrimary(PayReturnTracker.PendingPay record, PayState state, string src, List<PayAction> actions)
    {
        _flight = Flight.Primary;
        _flightRecord = record;
        // Snapshot of the applied sequence at flight start. Finish compares the post-refresh state
        // against it.
        _flightApplied = state.LastAppliedSeq;
        _flightSrc = src;
        // A pending poll is cancelled because this refresh takes over the check it would have
        // triggered.
        actions.Add(new CancelPayTimer(PayTimerKind.Poll));
        actions.Add(new StartFullRefresh(PayRoute.Primary, record, src));
    }

    private void Release(PayStoreView view, DateTime now, List<PayAction> actions)
    {
        var activation = _activationPending;
        var intent = _pollPendingToken;
        _activationPending = false;
        _pollPendingToken = null;
        // With the window inactive, both intents are discarded rather than kept.
        if (!_active) return;
        // An Activation that arrived mid-flight re-enters through the same
        // motion it would have run then.
        if (activation) { Activation(view, now, actions); return; }
        if (intent is { } t && _tracker.DuePoll(t, now) is { } record)
        {
            StartPrimary(record, view.State, SrcFollowup, actions);
        }
    }

    private void HandlePaid(PayStoreView view, DateTime now, List<PayAction> actions)
    {
        CancelRecordTimers(actions);
        if (_tracker.TakePaidPlan(view.State.AccountId, now) is { } plan)
        {
            _card = new PayPaidCard(plan, view.State.Info?.PlanType, now);
            // Card and background tokens share one sequence starting at 1, so a zeroed token never
            // matches a live timer.
            _cardToken = ++_tokenSeq;
            // The paid card auto-dismisses after 600 s, which is 10 minutes.
            actions.Add(new ArmPayTimer(PayTimerKind.Card, _cardToken, TimeSpan.FromSeconds(600)));
            actions.Add(new PayDisplayChanged(Display));
            return;
        }
        // Even with no plan to show, the display is refreshed because the record timers were just
        // cancelled.
        actions.Add(new PayDisplayChanged(Display));
    }

    /// <summary>
    /// A NEW token every arm, never a shared constant, so a stale beat can
    /// never act for a freshly armed one.
    /// </summary>
    private void ArmBackground(List<PayAction> actions)
    {
        _bgToken = ++_tokenSeq;
        actions.Add(new ArmPayTimer(PayTimerKind.Background, _bgToken, TimeSpan.FromSeconds(BackgroundBeatSecs)));
    }

    private void DropIfExpired(DateTime now, List<PayAction> actions)
    {
        // Tab re-entry can otherwise leave a retry cadence speaking after the
        // deadline.
        if (_tracker.Pending is { } record && !_tracker.IsAwaiting(record.Plan, now))
            ClearRecord(actions);
    }

    private void ClearRecord(List<PayAction> actions)
    {
        _tracker.Clear();
        CancelRecordTimers(actions);
        actions.Add(new PayDisplayChanged(Display));
    }

    /// <summary>
    /// No record, no record-scale timer — the pairing can never drift.
    /// </summary>
    private void CancelIfNoRecord(List<PayAction> actions)
    {
        if (_tracker.Pending is null) CancelRecordTimers(actions);
    }

    private void CancelRecordTimers(List<PayAction> actions)
    {
        // Zero never matches an armed beat token, so any beat already queued becomes a no-op.
        _bgToken = 0;
        actions.Add(new CancelPayTimer(PayTimerKind.Background));
        actions.Add(new CancelPayTimer(PayTimerKind.Poll));
    }

    /// <summary>
    /// Records the event's clock, if given, and returns whether a record was
    /// active when the event began.
    /// </summary>
    private bool Begin(DateTime? now = null)
    {
        if (now is { } n) _clock = n;
        return _tracker.Pending is not null;
    }

    /// <summary>
    /// When the event retired the record, makes sure the last display action
    /// shows no record, appending a fresh one otherwise.
    /// </summary>
    private IReadOnlyList<PayAction> Gate(bool hadRecord, List<PayAction> actions)
    {
        // Gate only adds a display when the last one emitted still shows a record. For example, a
        // handler that emitted a display while the record existed and then cleared it gets one
        // more, with HasRecord false.
        if (hadRecord && _tracker.Pending is null)
        {
            PayDisplayChanged? last = null;
            foreach (var action in actions)
            {
                if (action is PayDisplayChanged d) last = d;
            }
            if (last is null || last.Display.HasRecord)
                actions.Add(new PayDisplayChanged(Display));
        }
        return actions;
    }

    private void ToIdle()
    {
        _fetching = false;
        _fetchPlan = null;
    }

    private void ResetFlight()
    {
        _flight = Flight.None;
        _flightRecord = null;
        _flightApplied = 0;
    }

    private static PayTelemetry FailEventOf(string plan, string stage, string kind) =>
        new(
            FailEvent,
            new Dictionary<string, object?>
            {
                ["plan"] = plan,
                ["stage"] = stage,
                ["kind"] = kind,
            });

    private static PayTelemetry ReturnEventOf(
        PayReturnTracker.PendingPay record,
        PayOutcome outcome,
        string src,
        DateTime now) =>
        new(
            ReturnEvent,
            new Dictionary<string, object?>
            {
                ["plan"] = record.Plan,
                ["secs"] = (int)(now - record.OpenedAt).TotalSeconds,
                ["outcome"] = PayOutcomeWire.ToWire(outcome),
                ["n"] = record.Checks,
                ["src"] = src,
            });
}
