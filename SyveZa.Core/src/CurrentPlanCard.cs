using SyveZa.Models;

namespace SyveZa.Core;

/// <summary>
/// Maps the account plan type to its fixed card identifier. The tray shows the account's OWN
/// plan, not the chosen one. A plan type with no card has no current plan, which renders as
/// none.
/// </summary>
public static class CurrentPlanCard
{
    /// <summary>Card identifier for a <see cref="PlanNames"/> key, null for a planless key.</summary>
    public static string? CardIdOfNameKey(string? nameKey) => nameKey switch
    {
        "plans.yearly" => "year",
        "plans.quarterly" => "quarterly",
        "plans.monthly" => "month",
        "plans.weekly" => "week",
        _ => null,
    };

    /// <summary>
    /// The current plan's card identifier, or null when there is none. An authoritative
    /// /purchase/status answer wins outright: active or grace is the account's own plan,
    /// anything else means no current plan, whatever the snapshot still carries. Without
    /// an authoritative answer the snapshot's plan fact speaks while the account has a
    /// subscription, so the tray never renders blank from a missing status alone.
    /// </summary>
    public static string? Of(
        SubscriptionInfo? info, SubscriptionPayload? snapshotSub, bool hasSubscription)
    {
        // An authoritative answer decides even when the snapshot still carries a plan.
        if (info != null)
        {
            // The comparison is ordinal, so "Active" or "GRACE" count as no current plan.
            if (!string.Equals(info.State, "active", StringComparison.Ordinal)
                && !string.Equals(info.State, "grace", StringComparison.Ordinal))
            {
                return null;
            }

            // An active or grace plan whose name key has no card still renders as none.
            return CardIdOfNameKey(PlanNames.NameKey(info.PlanType));
        }

        // No authoritative answer: the snapshot fact speaks, so a status-fetch failure
        // never strips the card from a paid user's tray.
        return hasSubscription ? CardIdOfNameKey(PlanNames.NameKey(snapshotSub?.PlanType)) : null;
    }
}
