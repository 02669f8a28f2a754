/*
 * Builds the two sidebar footer lines. The first is either a sign-in key or the trimmed email with
 * its initial; the second joins plan text and version. Which plan key is shown depends on the
 * subscription flag and, in the three-argument overload, on the last error code.
 */
namespace SyveZa.Core;

public readonly record struct SidebarAccount(string? Key, string? Text, string? Initial);

public static class SidebarFooter
{

    public const string SignInKey = "settings.account.signin_or_register";

    public const string NoPlanKey = "settings.plan.none";

    public const string NoEmail = "—";

    public const string Separator = " · ";

    public const string NoSubscriptionCode = "no_subscription";

    public const string AccountDisabledCode = "account_disabled";

    public static SidebarAccount Account(bool signedIn, string? email)
    {
        // Key carries a localisation key and Text carries literal text; each return sets only one
        // of them.
        if (!signedIn) return new SidebarAccount(SignInKey, null, null);
        var trimmed = email?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return new SidebarAccount(null, NoEmail, null);
        return new SidebarAccount(null, trimmed, System.Globalization.StringInfo.GetNextTextElement(trimmed).ToUpperInvariant());
    }

    /// <summary>
    /// With a subscription the key comes from PlanNames.NameKey and may be null.
    /// </summary>
    public static string? PlanKey(bool hasSubscription, string? planType)
        => hasSubscription ? PlanNames.NameKey(planType) : NoPlanKey;

    /// Without a subscription, NoPlanKey is shown only when the last error code is
    /// NoSubscriptionCode or AccountDisabledCode; otherwise there is no plan key.
    public static string? PlanKey(bool hasSubscription, string? planType, string? lastErrorCode)
    {
        // With a subscription the error code is ignored and the plan type decides the key.
        if (!hasSubscription && lastErrorCode is not (NoSubscriptionCode or AccountDisabledCode)) return null;
        return PlanKey(hasSubscription, planType);
    }

    public static string SecondLine(string? planText, string version)
    {
        // A blank version gives "v ?"; plan text "Pro" and version " 1.2 " give "Pro · v 1.2", and
        // null or empty plan text gives just "v 1.2".
        var v = "v " + (string.IsNullOrWhiteSpace(version) ? "?" : version.Trim());
        return planText is { Length: > 0 } ? planText + Separator + v : v;
    }
}
