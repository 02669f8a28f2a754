/*
 * Models the subscription payload and its server list as read from JSON. Required keys are
 * enforced, so a payload missing any of them fails to deserialize. Computed members are kept out
 * of JSON: they derive expiry status from the current UTC clock, and they classify each server by
 * transport kind, region and flag from its optional fields and its name. Hint, region-hint and
 * device records come along as nested data.
 */
using System.Text.Json.Serialization;

namespace SyveZa.Models;

public class SubscriptionPayload
{
    /// <summary>
    /// JsonRequired makes System.Text.Json throw a JsonException when the key is absent; it checks
    /// only that the key is present, so a value of 0 is accepted.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("expires_at")]
    public long ExpiresAt { get; set; }

    [JsonRequired]
    [JsonPropertyName("plan_type")]
    public string PlanType { get; set; } = "";

    [JsonRequired]
    [JsonPropertyName("user_uuid")]
    public string UserUuid { get; set; } = "";

    [JsonRequired]
    [JsonPropertyName("servers")]
    public List<ServerInfo> Servers { get; set; } = new();

    [JsonRequired]
    [JsonPropertyName("max_devices")]
    public int MaxDevices { get; set; }

    [JsonPropertyName("vless_uris")]
    public List<string>? VlessUris { get; set; }

    [JsonPropertyName("hy2_key_wrapped")]
    public string? Hy2KeyWrapped { get; set; }

    [JsonIgnore]
    public bool CanConnect => true;

    /// <summary>
    /// IsActive and IsGrace are exact complements: when ExpiresAt equals the current second,
    /// IsGrace is true and IsActive is false. Each call reads the clock again, so two reads can
    /// disagree across a second boundary.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [JsonIgnore]
    public bool IsGrace => ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Converts to the machine's local time zone, so the date shown shifts with the device's
    /// offset.
    /// </summary>
    [JsonIgnore]
    public DateTime ExpiresDate => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt).LocalDateTime;
}

public class ServerInfo
{
    [JsonRequired]
    public string Name { get; set; } = "";
    [JsonRequired]
    public string Host { get; set; } = "";
    [JsonRequired]
    public int Port { get; set; }
    [JsonRequired]
    [JsonPropertyName("publicKey")]
    public string PubKey { get; set; } = "";
    [JsonRequired]
    [JsonPropertyName("shortId")]
    public string ShortId { get; set; } = "";
    [JsonRequired]
    public string Sni { get; set; } = "";
    [JsonRequired]
    public string Fingerprint { get; set; } = "";

    [JsonPropertyName("security")]
    public string? Security { get; set; }

    [JsonPropertyName("network")]
    public string? Network { get; set; }

    [JsonPropertyName("wsPath")]
    public string? WsPath { get; set; }

    [JsonPropertyName("wsHost")]
    public string? WsHost { get; set; }

    [JsonPropertyName("protocol")]
    public string? Protocol { get; set; }

    [JsonPropertyName("obfs")]
    public string? Obfs { get; set; }

    [JsonPropertyName("obfsPassword")]
    public string? ObfsPassword { get; set; }

    [JsonPropertyName("hy2NodeId")]
    public string? Hy2NodeId { get; set; }

    [JsonPropertyName("naiveHost")]
    public string? NaiveHost { get; set; }

    [JsonPropertyName("naivePort")]
    public long? NaivePort { get; set; }

    [JsonPropertyName("hint")]
    public ServerHint? Hint { get; set; }
    [JsonPropertyName("hopPorts")]
    public string? HopPorts { get; set; }
    [JsonPropertyName("hopIntervalSecs")]
    public long? HopIntervalSecs { get; set; }

    [JsonPropertyName("pool")]
    public string? Pool { get; set; }

    [JsonPropertyName("badge")]
    public string? Badge { get; set; }

    /// <summary>
    /// A missing Network counts as tcp, so only an explicit, case-sensitive ws makes a server CDN.
    /// </summary>
    [JsonIgnore]
    public bool IsCdn => (Network ?? "tcp") == "ws";

    /// <summary>
    /// A missing Protocol counts as vless, and only the exact lowercase hysteria2 matches.
    /// </summary>
    [JsonIgnore]
    public bool IsHy2 => (Protocol ?? "vless") == "hysteria2";

    [JsonIgnore]
    public bool IsNaive => !string.IsNullOrEmpty(NaiveHost);

    /// <summary>
    /// The checks run in priority order. A server with NaiveHost set and Protocol hysteria2 is
    /// Naive, and a hysteria2 server on ws is Hy2. Reality is the fallback when nothing matches.
    /// </summary>
    [JsonIgnore]
    public LineKind LineKind =>
        IsNaive ? LineKind.Naive :
        IsHy2 ? LineKind.Hy2 :
        IsCdn ? LineKind.Cdn :
        LineKind.Reality;

    /// <summary>
    /// Any kind not matched above, Reality included, maps to r.
    /// </summary>
    public static string LineKindLetter(LineKind kind) => kind switch
    {
        LineKind.Naive => "n",
        LineKind.Hy2 => "h",
        LineKind.Cdn => "c",
        _ => "r",
    };

    /// <summary>
    /// Identity is the name, so two servers with the same Name share an Id.
    /// </summary>
    [JsonIgnore]
    public string Id => Name;

    [JsonIgnore]
    public Models.Region Region
    {
        get
        {
            // Matching uses substrings of the lowercased name, and Asia is tested first. For
            // example, "Tokyo USA" lands in Asia, and "Seattle-2" becomes "seattle-2", hits
            // seattle and returns UnitedStates.
            var n = Name.ToLowerInvariant();
            if (n.Contains("korea") || n.Contains("singapore") || n.Contains("freesg") || n.Contains("japan") || n.Contains("tokyo") || n.Contains("osaka"))
                return Models.Region.Asia;
            if (n.Contains("seattle") || n.Contains("los angeles") || n.Contains("losangeles") || n.Contains("silicon") || n.Contains("newjersey") || n.Contains("chicago") || n.Contains("dallas") || n.Contains("atlanta") || n.Contains("miami") || n.Contains("new jersey") || n.Contains("usa") || n.Contains("freeus"))
                return Models.Region.UnitedStates;
            return Models.Region.Other;
        }
    }

    [JsonIgnore]
    public string FlagEmoji
    {
        get
        {
            // Country checks run before the US region fallback, so a name containing both china
            // and seattle gets the Chinese flag. A name that matches no rule gets the globe.
            var n = Name.ToLowerInvariant();
            if (n.Contains("korea")) return "🇰🇷";
            if (n.Contains("singapore") || n.Contains("freesg")) return "🇸🇬";
            if (n.Contains("japan") || n.Contains("tokyo") || n.Contains("osaka")) return "🇯🇵";
            if (n.Contains("china")) return "🇨🇳";
            if (Region == Models.Region.UnitedStates) return "🇺🇸";
            return "🌐";
        }
    }
}

public class ServerHint
{
    [JsonPropertyName("health")] public string? Health { get; set; }
    [JsonPropertyName("asof")] public long? Asof { get; set; }
    [JsonPropertyName("region")] public RegionHint? Region { get; set; }
    [JsonPropertyName("load")] public long? Load { get; set; }
    [JsonPropertyName("quality")] public long? Quality { get; set; }
}

public class RegionHint
{
    /// <summary>
    /// V is the only required key here, and the other fields may be absent.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("v")] public string V { get; set; } = "";
    [JsonPropertyName("reach")] public double? Reach { get; set; }
    [JsonPropertyName("exp")] public long? Exp { get; set; }
    [JsonPropertyName("n")] public long? N { get; set; }
    [JsonPropertyName("asof")] public long? Asof { get; set; }
}

/// <summary>
/// Ua and DeviceLabel are optional, while id, fingerprint and both seen times must be present.
/// </summary>
public class DeviceInfo
{
    [JsonRequired]
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("ua")]
    public string? Ua { get; set; }

    [JsonPropertyName("device_label")]
    public string? DeviceLabel { get; set; }

    [JsonRequired]
    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; set; } = "";

    [JsonRequired]
    [JsonPropertyName("first_seen")]
    public long FirstSeen { get; set; }

    [JsonRequired]
    [JsonPropertyName("last_seen")]
    public long LastSeen { get; set; }
}

public class DevicesResponse
{
    [JsonRequired]
    [JsonPropertyName("devices")]
    public List<DeviceInfo> Devices { get; set; } = new();
}

/// <summary>
/// Ok and Count are both required, so a body that carries only ok fails to parse.
/// </summary>
public class DeviceCountResult
{
    [JsonRequired]
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonRequired]
    [JsonPropertyName("count")]
    public int Count { get; set; }
}

/// <summary>
/// These positional records have no JSON attributes, so their keys follow the serializer's naming
/// policy.
/// </summary>
public record RedeemRequest(
    string Code
);

public record RedeemResponse(
    bool Ok
);

public record OkResponse(
    bool Ok
);
