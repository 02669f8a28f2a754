/*
 * Shapes a plans listing as read from JSON. Each plan has a duration in days, a CNY and a USD
 * price, and optional popular, promo and first-purchase data. The response also reports whether
 * payment is ready and which methods are offered. Prices come both as display strings and as
 * integer minor-unit amounts.
 */
using System.Text.Json.Serialization;

namespace SyveZa.Models;

public class PlansResponse
{
    [JsonPropertyName("plans")]
    public List<PlanDTO> Plans { get; set; } = new();

    [JsonPropertyName("payment_ready")]
    public bool PaymentReady { get; set; }

    /// <summary>
    /// Methods and MethodsNotice stay null when the JSON omits them, while an omitted plans key
    /// leaves Plans as an empty list.
    /// </summary>
    [JsonPropertyName("methods")]
    public List<string>? Methods { get; set; }

    [JsonPropertyName("methods_notice")]
    public Dictionary<string, string>? MethodsNotice { get; set; }
}

public class PlanDTO
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("days")]
    public int Days { get; set; }

    [JsonPropertyName("cny")]
    public PlanPrice Cny { get; set; } = new();

    [JsonPropertyName("usd")]
    public PlanPrice Usd { get; set; } = new();

    /// <summary>
    /// Popular is nullable, so a missing key can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("popular")]
    public bool? Popular { get; set; }

    [JsonPropertyName("promo")]
    public PlanPromo? Promo { get; set; }

    [JsonPropertyName("firstPurchase")]
    public PlanFirstPurchase? FirstPurchase { get; set; }
}

public class PlanFirstPurchase
{
    [JsonPropertyName("amount_minor")]
    public int AmountMinor { get; set; }

    [JsonPropertyName("price")]
    public string Price { get; set; } = "";
}

public class PlanPrice
{
    [JsonPropertyName("price")]
    public string Price { get; set; } = "";

    [JsonPropertyName("per")]
    public string Per { get; set; } = "";

    /// <summary>Minor currency units, as in <see cref="PlanFirstPurchase.AmountMinor"/>.</summary>
    [JsonPropertyName("amount_minor")]
    public int AmountMinor { get; set; }

    [JsonPropertyName("approx_total")]
    public string? ApproxTotal { get; set; }
}

public class PlanPromo
{
    /// <summary>Unix seconds.</summary>
    [JsonPropertyName("until")]
    public long Until { get; set; }

    [JsonPropertyName("regular_price")]
    public string RegularPrice { get; set; } = "";

    [JsonPropertyName("regular_amount_minor")]
    public int RegularAmountMinor { get; set; }
}
