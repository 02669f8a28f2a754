using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyveZa.Core;

/// <summary>
/// The step between <see cref="EngineConfigBuilder.Build"/> and the wire: adds the engine-side
/// flags and serialises the document into the <c>engine_config_json</c> text.
/// </summary>
public static class EngineConfigAssembly
{
    private const string FieldFlags = "flags";

    /// <summary>
    /// The Config-owned rows of <see cref="WindowsFlags.Rows"/> that the engine reads. region_tz is
    /// also Config-owned but is read on this side by the routing decider, so it is not sent.
    /// </summary>
    private static readonly string[] EngineFlagKeys = ["udp_reject", "udp_relay", "udp_relay_quic", "direct_tcp_timeout_ms"];

    // Same compact convention as the pipe codec: no whitespace, non-ASCII and '/' unescaped.
    private static readonly JsonSerializerOptions SerializeOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    /// Writes every engine flag that has a value under "flags", with its value as given. A flag
    /// without a value is left out, so the engine keeps its own default; with no such flag the
    /// document is left untouched.
    /// </summary>
    public static void Apply(JsonObject document, IFlagSource flags)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(flags);
        JsonObject? section = null;
        foreach (var key in EngineFlagKeys)
        {
            if (flags.Int(key) is not { } value) continue;
            section ??= new JsonObject();
            section[key] = JsonValue.Create(value);
        }
        if (section is not null) document[FieldFlags] = section;
    }

    public static string Serialize(JsonObject document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document.ToJsonString(SerializeOptions);
    }
}
