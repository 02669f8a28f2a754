/*
 * Supplies fixed account, subscription, plan, payment, server and device data, chosen by a
 * SmokeScreen value. IsPlans and HasSubscription sort the screens: the plan screens and HomeNoSub
 * get no subscription, and every other screen gets one. Subscription builds its payload from the
 * shared constants plus a fresh ServerList. PlansReply varies only a payment flag by screen, and
 * PayDisplayFor varies only the pane state. No member keeps mutable state, and each builder
 * returns newly built objects on every call.
 */
using System;
using System.Collections.Generic;
using SyveZa.Models;

namespace SyveZa.Core;

/// <summary>
/// The smoke screen's one source: every figure its renderers, route stand-ins,
/// vault and host use.
/// </summary>
public static class SmokeScreenData
{
    /// <summary>The account's only name until a profile exists.</summary>
    public const string EmailAddress = "smoke.screen@example.com";

    /// <summary>
    /// Credential passes this value twice, in the record's second and sixth positions.
    /// </summary>
    public const long Account = 424242;
    public const string Token = "smoke-screen-session";
    public const string UserId = "smoke-screen-user";
    public const string Plan = "monthly";

    /// <summary>
    /// Seconds since the Unix epoch, copied into the ExpiresAt of every synthesized subscription.
    /// </summary>
    public const long ExpiresUnix = 2084011200;

    /// <summary>The allowance every synthesized subscription is built with.</summary>
    public const int DeviceLimit = 5;

    /// <summary>The paid card's payment time.</summary>
    public static readonly DateTime PaidAt = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>First and last sign-in alike.</summary>
    public const long SignedInUnix = 1736496000;

    /// <summary>.invalid (RFC 6761): never a delivered server.</summary>
    public const string HostSuffix = ".invalid";

    /// <summary>2026-12-31T23:59:59+08:00: when the launch offer ends.</summary>
    public const long LaunchUntilUnix = 1798732799;

    /// <summary>The plan screens.</summary>
    public static bool IsPlans(SmokeScreen screen) => screen is SmokeScreen.Plans or SmokeScreen.PlansOpened or SmokeScreen.PlansPaid or SmokeScreen.PlansUnavailable;

    /// <summary>
    /// True for every screen except HomeNoSub and the four plan screens. For example, Picker yields
    /// true and PlansPaid yields false, so Subscription returns null on the plan screens.
    /// </summary>
    public static bool HasSubscription(SmokeScreen screen) => screen != SmokeScreen.HomeNoSub && !IsPlans(screen);

    /// <summary>
    /// Only PaymentReady depends on the screen, and it is false only for PlansUnavailable. The
    /// plans come in the order year, quarterly, month, week; only year has a promo and only week
    /// has a first-purchase price.
    /// </summary>
    public static PlansResponse PlansReply(SmokeScreen screen) => new()
    {
        PaymentReady = screen != SmokeScreen.PlansUnavailable,
        Methods = ["wechat"],
        Plans =
        [
            new PlanDTO
            {
                // Cny and Usd carry the same charged price and minor amount and differ only in the
                // period label and the approximate-total text.
                Id = "year", Days = 365,
                Cny = Money("HK$347.67", "/ 年", 34767, "¥299"),
                Usd = Money("HK$347.67", "/ yr", 34767, "≈ $44.58"),
                Promo = new PlanPromo { Until = LaunchUntilUnix, RegularPrice = "HK$683.71", RegularAmountMinor = 68371 },
            },
            new PlanDTO
            {
                Id = "quarterly", Days = 90,
                Cny = Money("HK$138.37", "/ 3 个月", 13837, "¥119"),
                Usd = Money("HK$138.37", "/ 3 mo", 13837, "≈ $17.74"),
            },
            new PlanDTO
            {
                Id = "month", Days = 30,
                Cny = Money("HK$56.97", "/ 月", 5697, "¥49"),
                Usd = Money("HK$56.97", "/ mo", 5697, "≈ $7.33"),
            },
            new PlanDTO
            {
                Id = "week", Days = 7,
                Cny = Money("HK$16.27", "/ 周", 1627, "¥14"),
                Usd = Money("HK$16.27", "/ wk", 1627, "≈ $2.09"),
                FirstPurchase = new PlanFirstPurchase { Price = "HK$8.13", AmountMinor = 813 },
            },
        ],
    };

    /// <summary>The payment pane's state for the plan screens that show one; null for every other screen.</summary>
    public static PayDisplay? PayDisplayFor(SmokeScreen screen) => screen switch
    {
        SmokeScreen.PlansOpened => new PayDisplay(false, null, null, null, true, "year", true),
        SmokeScreen.PlansPaid => new PayDisplay(false, null, null, new PayPaidCard("year", "yearly", PaidAt), false, null, false),
        _ => null,
    };

    /// <summary>
    /// Positional helper in the order price, period label, minor amount, approximate total. In
    /// every call here the minor amount is the price in hundredths, for example 5697 for HK$56.97.
    /// </summary>
    private static PlanPrice Money(string price, string per, int minor, string approx) => new()
    {
        Price = price, Per = per, AmountMinor = minor, ApproxTotal = approx,
    };

    /// <summary>
    /// The fifth field is null, and SignedInUnix fills the last field.
    /// </summary>
    public static CredentialRecord Credential() => new(Token, Account, EmailAddress, UserId, null, Account, SignedInUnix);

    /// <summary>
    /// Returns null exactly when HasSubscription is false. The spread copies ServerList's eight
    /// entries into the payload's own collection.
    /// </summary>
    public static SubscriptionPayload? Subscription(SmokeScreen screen) => HasSubscription(screen)
        ? new SubscriptionPayload
        {
            PlanType = Plan,
            ExpiresAt = ExpiresUnix,
            MaxDevices = DeviceLimit,
            UserUuid = UserId,
            Servers = [.. ServerList()],
        }
        : null;

    /// <summary>Every delivered location: Reality and HY2 entries on reserved .invalid hosts, with placeholder keys.</summary>
    public static IReadOnlyList<ServerInfo> ServerList() =>
    [
        Reality("Tokyo", "tokyo-1"),
        Hy2("Tokyo-HY2", "tokyo-1"),
        Reality("Korea", "korea-1"),
        Reality("Singapore", "singapore-1"),
        Hy2("Singapore-HY2", "singapore-1"),
        Reality("Seattle", "seattle-1"),
        Hy2("Seattle-HY2", "seattle-1"),
        Reality("Dallas", "dallas-1"),
    ];

    /// <summary>The signed-in devices, the current one first.</summary>
    public static IReadOnlyList<DeviceInfo> DeviceList(string currentDeviceId)
    {
        // Null is rejected up front because this id becomes the first device's Fingerprint. Ids
        // run 3, 2, 1 with LastSeen descending, so the current device is also the most recently
        // seen.
        ArgumentNullException.ThrowIfNull(currentDeviceId);
        return
        [
            new DeviceInfo { Id = 3, Fingerprint = currentDeviceId, Ua = "SyveZa-Windows/1.1.1", FirstSeen = SignedInUnix, LastSeen = 1762548300 },
            new DeviceInfo { Id = 2, Fingerprint = "smoke-screen-mac", Ua = "SyveZa-macOS/1.0.4", FirstSeen = SignedInUnix, LastSeen = 1750255500 },
            new DeviceInfo { Id = 1, Fingerprint = "smoke-screen-iphone", Ua = "SyveZa-iOS/2.1.4", FirstSeen = SignedInUnix, LastSeen = 1740907800 },
        ];
    }

    /// <summary>
    /// Host and Sni both derive from the stem. For example, tokyo-1 gives tokyo-1.smoke.invalid and
    /// tokyo-1.sni.smoke.invalid, so a Reality entry and a Hy2 entry with the same stem share both
    /// host and SNI.
    /// </summary>
    private static ServerInfo Reality(string name, string stem) => new()
    {
        Name = name,
        Host = $"{stem}.smoke{HostSuffix}",
        Port = 443,
        PubKey = "smoke-screen-placeholder-key",
        ShortId = "00",
        Sni = $"{stem}.sni.smoke{HostSuffix}",
        Fingerprint = "chrome",
    };

    /// <summary>
    /// Unlike Reality, this sets Protocol and leaves PubKey, ShortId and Fingerprint unset.
    /// </summary>
    private static ServerInfo Hy2(string name, string stem) => new()
    {
        Name = name,
        Host = $"{stem}.smoke{HostSuffix}",
        Port = 443,
        Sni = $"{stem}.sni.smoke{HostSuffix}",
        Protocol = "hysteria2",
    };
}
