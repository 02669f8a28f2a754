using System.Text.Json.Serialization;

namespace SyveZa.Models;

/// <summary>
/// The me answer. Read with snake_case naming, so the names below need no attributes.
/// </summary>
public class MeResponse
{
    public MeAccount Account { get; set; } = new();

    /// <summary>Null means the account has no subscription.</summary>
    public SubscriptionInfo? Subscription { get; set; }

    /// <summary>Present only on me?inline=1 for an active or grace subscription.</summary>
    public SubscriptionPayload? Sub { get; set; }
}

public class MeAccount
{
    public bool? Trial7Used { get; set; }
}

/// <summary>
/// A record, so a store can tell an unchanged answer by value.
/// </summary>
public record SubscriptionInfo
{
    /// <summary>"active", "grace", "expired" or "suspended", matched case-sensitively.</summary>
    public string State { get; set; } = "";

    public string? PlanType { get; set; }

    /// <summary>Unix seconds.</summary>
    public long? ExpiresAt { get; set; }

    /// <summary>Unix seconds.</summary>
    public long? GraceUntil { get; set; }

    public bool IsFree { get; set; }

    public FreeTierInfo? FreeTier { get; set; }
}

public record FreeTierInfo
{
    public bool Throttled { get; set; }
}

public class FreeActivateResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("outcome")]
    public string Outcome { get; set; } = "";

    [JsonPropertyName("token_unlock")]
    public string? TokenUnlock { get; set; }

    [JsonPropertyName("me")]
    public MeResponse? Me { get; set; }

    [JsonPropertyName("sub")]
    public SubscriptionPayload? Sub { get; set; }
}
