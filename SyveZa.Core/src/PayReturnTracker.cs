using System;
using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>
/// Remembers the exact pay opening on screen so the app can retry the account refresh while
/// the purchase completes elsewhere.
///
/// Only the exact <c>(plan, openedAt)</c> pair is owed. A result is tied to the pending row's
/// account, and a result for another account drops the row. Retries are bounded by a total
/// check count, per-step spacing and a wall-clock window; a row outside the window is dropped.
/// </summary>
public sealed class PayReturnTracker
{
    /// <summary>Total retry window after an exact pay opening is recorded.</summary>
    public const int WindowSecs = 2700;
    /// <summary>Maximum refresh attempts for one opening.</summary>
    public const int MaxChecks = 12;
    /// <summary>How long a confirmed purchase may still be announced.</summary>
    public const int PaidCardMaxAgeSecs = 600;
    /// <summary>Maximum split repairs for one opening.</summary>
    public const int MaxSplitRepairs = 3;
    /// <summary>How far the clock may run backwards before a row counts as lapsed.</summary>
    private const int ClockBackSlackSecs = 300;

    /// <summary>
    /// Spacing between checks, in seconds, by count already made.
    /// </summary>
    public static readonly IReadOnlyList<int> ThrottleStepsSecs = new[] { 15, 30, 60, 120 };

    /// <summary>
    /// The self-scheduled poll delays, in seconds, by polls already made on this spacing step.
    /// See the arming contract on <see cref="ArmPoll"/>.
    /// </summary>
    public static readonly IReadOnlyList<int> PollDelaysSecs = new[] { 20, 40, 80 };

    /// <summary>Spacing before the next check, by checks already made.</summary>
    public static int ThrottleSecs(int afterChecks)
    {
        // Clamps the count to 1..4 before indexing, so 0 or 1 checks give 15 s, 2 give 30, 3 give
        // 60, and 4 or more stay at 120. A negative count also gives 15.
        var index = Math.Min(Math.Max(afterChecks, 1), ThrottleStepsSecs.Count) - 1;
        return ThrottleStepsSecs[index];
    }

    private PendingPay? _pending;

    /// <summary>
    /// Admitted checks not yet finished. No poll is armed while a check is in flight.
    /// </summary>
    private int _inFlight;

    /// <summary>
    /// At most ONE armed self-poll, and the bookkeeping that proves which callback owns it.
    /// Each arm takes the next token; the shell presents its token back through
    /// <see cref="DuePoll"/>, which honours only the last one armed. <see cref="DisarmPoll"/>
    /// and <see cref="Clear"/> clear it, so a callback that outlives a cleared opening cannot
    /// fire either.
    /// </summary>
    private (int Token, DateTime Due)? _armed;
    /// <summary>
    /// Never reset, not even by Clear, so a token from an earlier arm can never match a later one.
    /// </summary>
    private int _pollSeq;

    public sealed record PendingPay(
        string Plan,
        DateTime OpenedAt,
        long OpenSeq,
        long? AccountId,
        bool WasFree,
        long? OpenedExpiresAt)
    {
        public int Checks { get; init; }
        public DateTime? LastCheck { get; init; }
        /// <summary>Self-polls admitted for the current spacing step — indexes
        /// <see cref="PollDelaysSecs"/>, resets on a direct check.</summary>
        public int Polls { get; init; }
        public int SplitRepairs { get; init; }
        public PayOutcome? LastOutcome { get; init; }
        public bool ChecksExhausted => Checks >= MaxChecks;
    }

    /// <summary>A poll the shell should arm fresh. Present the token back through
    /// <see cref="DuePoll"/> when it fires; a newer <see cref="ArmPoll"/>/<see
    /// cref="DisarmPoll"/> orphans every token that came before.</summary>
    public readonly record struct PollPlan(int Token, TimeSpan Delay);

    public PendingPay? Pending => _pending;

    /// <summary>The plan of the last confirmed purchase, until taken.</summary>
    public string? PaidPlan { get; private set; }
    public DateTime? PaidAt { get; private set; }
    public long? PaidAccountId { get; private set; }

    /// <summary>
    /// Record the exact opening whose pay surface is on screen, together with whether that state
    /// was free and its expiry. Replaces any older row.
    /// </summary>
    public void NoteOpened(string plan, bool wasFree, long? openedExpiresAt, long openSeq, long? accountId, DateTime now)
    {
        // A new record starts with zero checks, polls and repairs. An older row's settlement then
        // fails IsCurrent unless it has the same plan and open time.
        _pending = new PendingPay(plan, now, openSeq, accountId, wasFree, openedExpiresAt);
        _inFlight = 0;
        // Orphans any token armed for the replaced opening.
        _armed = null;
    }

    /// <summary>Convenience overload: unpack the open-time state into the two fields the gate needs.</summary>
    public void NoteOpened(string plan, Core.PayState atOpen, DateTime now) =>
        NoteOpened(plan, PayDecision.WasFree(atOpen), PayDecision.OpenedExpiresAt(atOpen),
            atOpen.LastIssuedSeq, atOpen.AccountId, now);

    /// <summary>
    /// The pending opening, when a spaced check is owed. A lapsed row is dropped on the way.
    /// </summary>
    public PendingPay? Due(DateTime now)
    {
        var p = Live(now);
        // An exhausted row is kept, so IsAwaiting stays true, but it is never admitted again. It
        // waits for the window to lapse or for Clear.
        if (p is null || p.ChecksExhausted)
            return null;
        if (p.LastCheck is { } last)
        {
            var elapsed = (now - last).TotalSeconds;
            // A negative elapsed time means the clock ran backwards. That is not throttled, so the
            // check is admitted at once.
            if (elapsed >= 0 && elapsed < ThrottleSecs(p.Checks))
                return null;
        }
        // A direct check restarts the poll schedule at its first delay.
        return Admit(p with { Polls = 0 }, now);
    }

    /// <summary>
    /// The shell's idle-timer callback, presenting the token its timer carries. Honours only
    /// the newest arm and only from one second before its due time; any other presentation —
    /// a superseded token, a fire that came too early, or a pending opening that has since
    /// resolved or been cleared — returns null. A due fire is admitted like <see cref="Due"/>.
    /// </summary>
    public PendingPay? DuePoll(int token, DateTime now)
    {
        if (_armed is not { } armed || armed.Token != token)
            return null;
        _armed = null; // the arm is consumed whatever the outcome — no double fire
        // Tolerates a timer that fires up to one second early. A fire 0.5 s before due still
        // counts.
        if ((now - armed.Due).TotalSeconds <= -1)
            return null; // woke more than a second early
        var p = Live(now);
        if (p is null || p.ChecksExhausted)
            return null;
        return Admit(p with { Polls = p.Polls + 1 }, now);
    }

    /// <summary>
    /// The poll due after a settled check, by polls already made on this opening — or none
    /// once the schedule or the wall-clock window is spent, or while a check is in flight.
    /// Each delay is pushed to the later of its schedule step and the throttle's reopen.
    /// The caller arms the shell's one idle timer with the delay, carrying back only the
    /// latest arm's token.
    /// </summary>
    public PollPlan? ArmPoll(DateTime now)
    {
        // While a check is in flight, its Finish decides whether polling continues.
        if (_inFlight != 0 || _pending is not { } p)
            return null;
        // Polls only continue after a check that settled as unpaid or as a failed refresh.
        var isRetryableCheckoutWait = p.LastOutcome is PayOutcome.Unpaid or PayOutcome.RefreshFailed;
        // After three polls on one spacing step, only a direct check or ArmPollOnThrottledReturn
        // can reset Polls.
        if (!isRetryableCheckoutWait || p.Polls >= PollDelaysSecs.Count || p.ChecksExhausted)
            return null;
        // For example, with Polls 0 and 3 checks made 10 s ago: the schedule gives now+20 s, the
        // throttle gives last+60 s = now+50 s, so due is now+50 s.
        var due = now.AddSeconds(PollDelaysSecs[p.Polls]);
        if (p.LastCheck is { } last)
        {
            var gate = last.AddSeconds(ThrottleSecs(p.Checks));
            if (gate > due)
                due = gate; // the throttle outranks the polls
        }
        // The window is measured at due time, not at arm time.
        if ((due - p.OpenedAt).TotalSeconds >= WindowSecs)
            return null; // no point waking for a poll the window will reject at callback time
        _pollSeq++; // only an armed poll spends a token; refusals above leave the sequence alone
        _armed = (_pollSeq, due);
        return new PollPlan(_pollSeq, due > now ? due - now : TimeSpan.Zero);
    }

    /// <summary>Restart the poll schedule for the live opening and arm its first poll.
    /// </summary>
    public PollPlan? ArmPollOnThrottledReturn(DateTime now)
    {
        if (Live(now) is not { ChecksExhausted: false } pending)
            return null;
        if (pending.Polls != 0)
            _pending = pending with { Polls = 0 };
        return ArmPoll(now);
    }

    /// <summary>Forget any armed poll.</summary>
    public void DisarmPoll() => _armed = null;

    /// <summary>
    /// Settle an admitted check. The shell presents the <b>exact row it was given</b>: when a
    /// fresh opening was recorded meanwhile, the older row's result must not judge — or drop —
    /// the newer row, so an identity mismatch ignores the result outright. Otherwise counts the
    /// in-flight check down. Hands the outcome back — null for a stale settlement, meaning
    /// ignore the result entirely.
    /// </summary>
    public PayOutcome? Finish(PendingPay checkedPay, PayState state, long appliedAtStart, DateTime now)
    {
        if (!IsCurrent(checkedPay) || _pending is not { } p)
            return null;
        // Floored at zero because Drop and NoteOpened reset the count while a check may still be
        // settling.
        _inFlight = Math.Max(0, _inFlight - 1);
        return Resolve(p, state, appliedAtStart, now, background: false);
    }

    /// <summary>
    /// Consume a state observed by a surface other than the shell's own refresh path.
    /// <paramref name="observed"/> is the exact pending row that reader captured; a replaced row
    /// makes it stale, exactly like <see cref="Finish"/>'s checked row. No in-flight check is
    /// counted down and the row's last outcome is left as it was.
    /// </summary>
    public PayOutcome? FinishBackground(PendingPay observed, PayState state, DateTime now)
    {
        if (!IsCurrent(observed) || _pending is not { } pending)
            return null;
        return Resolve(pending, state, pending.OpenSeq, now, background: true);
    }

    /// <summary>True while <paramref name="observed"/> still names the current pending opening.</summary>
    public bool IsCurrent(PendingPay observed)
    {
        var pending = _pending;
        // Identity is plan plus open time only. A caller's copy taken before Admit or Resolve
        // rewrote the counters still matches.
        return pending != null
            && pending.OpenedAt == observed.OpenedAt
            && string.Equals(pending.Plan, observed.Plan, StringComparison.Ordinal);
    }

    /// <summary>
    /// Spend one of the opening's bounded split repairs. False stops the caller before it
    /// launches another one.
    /// </summary>
    public bool TryNoteSplitRepair(PendingPay observed, DateTime now)
    {
        // Live runs first so that a lapsed row is dropped rather than granted a repair.
        if (Live(now) is not { } pending || !IsCurrent(observed) || pending.SplitRepairs >= MaxSplitRepairs)
            return false;
        _pending = pending with { SplitRepairs = pending.SplitRepairs + 1 };
        return true;
    }

    /// <summary>True when <paramref name="plan"/> has a live exact-opening retry.</summary>
    public bool IsAwaiting(string plan, DateTime now)
    {
        if (_pending is not { } p || !string.Equals(p.Plan, plan, StringComparison.Ordinal))
            return false;
        var age = (now - p.OpenedAt).TotalSeconds;
        // Same bounds as Live, but this check never drops the row. For example, the row is awaited
        // from 300 s before OpenedAt up to just under 2700 s after it.
        return age < WindowSecs && age > -ClockBackSlackSecs;
    }

    /// <summary>
    /// The plan a resolved purchase owes a toast, or null. Only a purchase for the same account
    /// and no older than <see cref="PaidCardMaxAgeSecs"/> owes one. Taking it clears it.
    /// </summary>
    public string? TakePaidPlan(long? accountId, DateTime now)
    {
        var plan = PaidPlan;
        if (plan is null)
            return null;
        var at = PaidAt;
        var accountWhenPaid = PaidAccountId;
        // Cleared before the checks below, so a plan refused for its account or age is still
        // consumed and cannot be taken later.
        PaidPlan = null;
        PaidAt = null;
        PaidAccountId = null;
        if (at is not { } when ||
            accountWhenPaid is not { } detectedAccount ||
            accountId is not { } takenAccount ||
            detectedAccount != takenAccount)
            return null;
        var age = (now - when).TotalSeconds;
        // Inclusive: a purchase exactly 600 s old is still announced.
        return age <= PaidCardMaxAgeSecs && age > -ClockBackSlackSecs ? plan : null;
    }

    /// <summary>Forget the pending opening and any unannounced purchase.</summary>
    public void Clear()
    {
        Drop();
        PaidPlan = null;
        PaidAt = null;
        PaidAccountId = null;
    }

    /// <summary>Close the wait: on a confirmed purchase, or once the bounded retry window ends.</summary>
    /// <param name="background">Whether the result came from an out-of-band reader, which leaves
    /// the row's last outcome untouched (see <see cref="FinishBackground"/>).</param>
    private PayOutcome? Resolve(PendingPay p, PayState state, long appliedAtStart, DateTime now, bool background)
    {
        // Only a fresh result may tie the row to an account; a different account drops the row.
        if (PayDecision.IsFresh(p.OpenSeq, appliedAtStart, state) && state.AccountId is { } account)
        {
            // A row with no account adopts the first fresh account it sees. A different account
            // ends the wait without an outcome.
            if (p.AccountId is { } login && login != account)
            {
                Drop();
                return null;
            }
            p = p with { AccountId = account };
        }

        var outcome = PayDecision.Decide(p.WasFree, p.OpenedExpiresAt, p.OpenSeq, appliedAtStart, state);
        // Background reads leave LastOutcome alone, so ArmPoll's decision to keep polling rests
        // only on the shell's own checks.
        if (!background)
            p = p with { LastOutcome = outcome };
        if (outcome == PayOutcome.Paid)
        {
            // Remember which account the purchase was for: the toast may only be shown while
            // that account is still the one signed in.
            Drop();
            // Overwrites any purchase not yet taken.
            PaidAt = now;
            PaidAccountId = p.AccountId;
            PaidPlan = p.Plan;
        }
        else if ((now - p.OpenedAt).TotalSeconds >= WindowSecs)
        {
            // Past the window the row is dropped, but the outcome is still returned to the caller.
            Drop();
        }
        else
        {
            // Keep waiting inside the bounded window.
            _pending = p; // Plan/OpenedAt unchanged, so callers recognise the continued state
        }

        return outcome;
    }

    /// <summary>The opening this wait owes, dropping a lapsed row on the way (window or clock skew).</summary>
    private PendingPay? Live(DateTime now)
    {
        var p = _pending;
        if (p is null)
            return null;
        var age = (now - p.OpenedAt).TotalSeconds;
        if (age < WindowSecs && age > -ClockBackSlackSecs)
            return p;
        Drop();
        return null;
    }

    private PendingPay Admit(PendingPay p, DateTime now)
    {
        // Stamping LastCheck here is what starts the throttle spacing for the next Due.
        p = p with { LastCheck = now, Checks = p.Checks + 1 };
        _pending = p;
        _inFlight++;
        // A direct check consumes the arm, so a timer already scheduled returns null from DuePoll.
        _armed = null; // an admitted check supersedes any stale arming
        return p;
    }

    private void Drop()
    {
        _pending = null;
        _inFlight = 0;
        _armed = null;
    }
}
