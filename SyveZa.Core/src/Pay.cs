/*
 * Immutable records carry payment-flow data: paylink outcomes, light-check results, tap counts, a
 * paid-plan card, display state and the actions the payment screen issues.
 */
namespace SyveZa.Core;

// ผลขอ paylink
public sealed record PaylinkResult(string? Url, bool UrlAllowed, PaylinkFailure Failure = PaylinkFailure.None, string? ErrorKey = null)
{
    public static PaylinkResult Success(string url, bool allowed) => new(url, allowed);
    /// <summary>
    /// A failure never carries a URL and is always marked not allowed, so callers can test
    /// UrlAllowed without checking Failure first.
    /// </summary>
    public static PaylinkResult Failed(PaylinkFailure failure, string? errorKey = null) => new(null, false, failure, errorKey);
}

// light-check 
public sealed record LightCheckResult(bool Reached, SyveZa.Models.SubscriptionInfo Info);

// pay-taps 
public readonly record struct PayTapInfo(int? Secs, int? Selects);

// การ์ดแผนที่ชำระแล้ว
public sealed record PayPaidCard(string Plan, string? InfoPlanType, DateTime At);

/// <summary>สถานะการแสดงผลของหน้าชำระเงิน</summary>
public sealed record PayDisplay(
    bool Busy,
    string? BusyPlan,
    string? ErrorKey,
    PayPaidCard? Card,
    bool HasRecord = false,
    string? RecordPlan = null,
    bool RecordInWindow = false)
{
    /// <summary>
    /// True only when a record exists, is in its window and names this exact plan; the ordinal
    /// match makes "pro" and "Pro" differ.
    /// </summary>
    public bool IsAwaiting(string plan) => HasRecord && RecordInWindow && string.Equals(RecordPlan, plan, StringComparison.Ordinal);
}

/// <summary>การกระทำที่หน้าชำระเงินสั่ง</summary>
public abstract record PayAction;

public sealed record SendPaylink(int Gen, string Plan, string Lang, string SessionToken) : PayAction;
public sealed record OpenBrowser(int Gen, string Url) : PayAction;
