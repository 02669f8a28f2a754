using SyveZa.Models;

namespace SyveZa.Core;

/// <summary>
/// The merged read model the three surfaces render: the authoritative /purchase/status
/// answer (<see cref="Info"/>) with the account snapshot's subscription facts attached
/// (<see cref="Subscription"/>, descriptor-only). Immutable; equality by value so a store can
/// detect no-op updates.
/// </summary>
/// <param name="AccountId">
/// The account the open browser session actually targeted -- the one captured at open time.
/// Null for a headless poll, whose account is read from the snapshot, and on any state built
/// without it, so recording it never changes what a session already does.
/// </param>
public readonly record struct PayState(
    SubscriptionInfo? Info,
    SubscriptionPayload? Subscription,
    bool HasSubscription,
    bool IsFree,
    long LastIssuedSeq,
    long LastAppliedSeq,
    long? AccountId = null);

/// <summary>
/// The payment question, answered the way four separate implementations all had to agree.
/// Pure so the tray, window, banner and headless poll can be tested against every shape the
/// server can return, instead of four copies of the same rule drifting apart.
/// </summary>
public static class PayDecision
{
    /// <summary>
    /// The state the server names as active/grace yet gives no plan (descriptor-only shape).
    /// Expired/exhausted/deleted are not split. A free user is excluded so they are not shown
    /// as stuck.
    /// </summary>
    public static bool IsSplit(PayState s)
    {
        var info = s.Info;
        // Without an Info a state is never split. State names are compared case-sensitively.
        return info != null
            && !s.HasSubscription
            && info.FreeTier == null
            && !info.IsFree
            && (string.Equals(info.State, "active", StringComparison.Ordinal)
                || string.Equals(info.State, "grace", StringComparison.Ordinal));
    }

    /// <summary>
    /// The sticky "was free" judgement, once. A non-null <c>free_tier</c> block wins.
    /// Having no subscription at all, without being split, also counts as free.
    /// </summary>
    public static bool WasFree(PayState atOpen) =>
        atOpen.IsFree || atOpen.Info?.FreeTier != null
        || (!atOpen.HasSubscription && !IsSplit(atOpen));

    /// <summary>
    /// The effective wall-clock expiry the answer found -- <c>/purchase/status</c>'s
    /// <c>expires_at</c> when that answer is present, otherwise
    /// <c>SubscriptionPayload.expires_at</c> from the snapshot (null means comp).
    /// </summary>
    public static long? ExpiresAtOf(PayState s)
    {
        // A present Info wins even when its ExpiresAt is null. The snapshot is then not consulted.
        var info = s.Info;
        return info is null ? s.Subscription?.ExpiresAt : info.ExpiresAt;
    }

    /// <summary>
    /// The expiry comparison's anchor: the facts read BEFORE the checkout page.
    /// <see cref="ExpiresAtOf"/> reads the same facts; the separate name keeps the
    /// comparison's intent at the call sites.
    /// </summary>
    public static long? OpenedExpiresAt(PayState atOpen) => ExpiresAtOf(atOpen);

    /// <summary>
    /// True when the state was applied after both <paramref name="openSeq"/>, the ordinal
    /// taken when the session opened, and <paramref name="appliedAtStart"/>, the applied
    /// ordinal at the start of the check.
    /// </summary>
    public static bool IsFresh(long openSeq, long appliedAtStart, PayState s) =>
        s.LastAppliedSeq > openSeq && s.LastAppliedSeq > appliedAtStart;

    /// <summary>
    /// The single outcome decision (paid before the sticky unknown let-through, so
    /// "granted and still free" falls to Unpaid). Stale or split state is RefreshFailed;
    /// paid needs a subscription and a wall-clock fact (wasFree, or an <c>expires_at</c>
    /// strictly later than the opened one -- exact equality is never Paid); sticky-unknown
    /// is let through ONLY when no opened expiry was knowable. Anything else is Unpaid.
    /// </summary>
    public static PayOutcome Decide(
        bool wasFree, long? openedExpiresAt, long openSeq, long appliedAtStart, PayState s)
    {
        // Freshness needs LastAppliedSeq strictly above both ordinals, so an equal ordinal is
        // stale.
        if (!IsFresh(openSeq, appliedAtStart, s) || IsSplit(s))
            return PayOutcome.RefreshFailed;

        var paid = s.HasSubscription
            && s.Info?.FreeTier == null
            && !s.IsFree
            && (wasFree || Later(ExpiresAtOf(s), openedExpiresAt));
        if (paid)
            return PayOutcome.Paid;

        // Reached only when not Paid. A non-free opener with no known opened expiry cannot be
        // judged by expiry, since Later needs both values. A wasFree opener who is not paid gets
        // Unpaid.
        if (!wasFree && openedExpiresAt == null)
            return PayOutcome.Unknown;

        return PayOutcome.Unpaid;
    }

    /// <summary>
    /// A null on either side is never later. Equal expiries, such as 1000 against 1000, are not
    /// later either.
    /// </summary>
    private static bool Later(long? got, long? opened) =>
        got.HasValue && opened.HasValue && got.Value > opened.Value;
}
