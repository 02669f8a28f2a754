using System.Text;
using System.Text.Json.Nodes;

namespace SyveZa.Core;

/// <summary>
/// A one-line outline of a built engine config for the log: key names and nesting only. The
/// config carries the uuid, the password, the wrapped key and the server address, so no value is
/// written except the few closed-vocabulary ones in <see cref="ShownValues"/>.
/// </summary>
public static class ConfigShape
{
    // Keys whose value is a fixed word or the fixed MTU, never user or server data.
    private static readonly HashSet<string> ShownValues = new(StringComparer.Ordinal) { "mtu", "outbound", "mode", "fallback" };

    /// <summary>
    /// Example: <c>mtu=1500 outbound=hy2 hy2{server password server_ports} routing{mode=rules
    /// fallback=proxy rules_path} dns{domestic[2]}</c>. Arrays show only their length.
    /// </summary>
    public static string Of(JsonObject document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var sb = new StringBuilder();
        Append(sb, document);
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, JsonObject obj)
    {
        var first = true;
        foreach (var (key, node) in obj)
        {
            if (!first) sb.Append(' ');
            first = false;
            sb.Append(key);
            switch (node)
            {
                case JsonObject child:
                    sb.Append('{');
                    Append(sb, child);
                    sb.Append('}');
                    break;
                case JsonArray array:
                    sb.Append('[').Append(array.Count).Append(']');
                    break;
                // Only a string or number under a listed key is shown; anything else is the key
                // alone.
                case JsonValue value when ShownValues.Contains(key)
                                          && (value.TryGetValue<string>(out _) || value.TryGetValue<int>(out _)):
                    sb.Append('=').Append(value.ToJsonString().Trim('"'));
                    break;
            }
        }
    }
}
