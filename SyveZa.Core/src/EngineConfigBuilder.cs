using System.Globalization;
using System.Text.Json.Nodes;
using SyveZa.Models;

namespace SyveZa.Core;

/// <summary>Typed build failure (named code + field).</summary>
public sealed class EngineConfigBuildException : Exception
{
    public EngineConfigBuildException(ConfigBuildError code, string field)
        : base($"engine config build failed: {code} at {field}")
    {
        Code = code;
        Field = field;
    }

    public ConfigBuildError Code { get; }
    public string Field { get; }
}

/// <summary>
/// Builds the NSE JSON engine config for one server entry. A pure, side-effect-free function:
/// it embeds the [uuid], writes the packet-tunnel <c>"mtu"</c> with the fixed <b>1500</b>, and
/// any signed hy2 fields carried in <paramref name="hy2Signed"/>. It never makes a transport
/// call and never persists anything.
///
/// hy2 vs reality keys:
///   hy2     → flat hy2 block ("server", "password", "server_ports",
///             "hop_interval_secs", "obfs_password", "sni"; plus, when signed,
///             "auth_key_wrapped", "user_uuid", "node_id", "clock_offset_secs").
///             There is no "tls" block and no "obfs.salamander".
///             password = "{uuid}:{uuid}".
///   reality → nested "reality" block ("server", "sni", "public_key") plus sibling "uuid"
///             and optional "short_id".
/// </summary>
public static class EngineConfigBuilder
{
    /// <summary>Packet-tunnel MTU.</summary>
    public const int DefaultMtu = 1500;

    /// <summary>Top-level outbound selector key.</summary>
    public const string FieldOutbound = "outbound";

    /// <summary>The hy2 block's host key.</summary>
    public const string FieldHost = "host";

    /// <summary>The hy2 block's port key.</summary>
    public const string FieldPort = "port";

    /// <summary>The user uuid key.</summary>
    public const string FieldUuid = "uuid";

    /// <summary>The reality public-key key.</summary>
    public const string FieldPublicKey = "public_key";

    /// <summary>The reality SNI key.</summary>
    public const string FieldSni = "sni";

    /// <summary>The rules-mode document path key.</summary>
    public const string FieldRulesPath = "rules_path";

    /// <summary>Maximum <c>node_id</c> length.</summary>
    public const int MaxNodeIdLength = 64;

    /// <summary>
    /// Builds the entry's engine config. Pure: no I/O, no transport call, nothing retained.
    /// <paramref name="routing"/> null omits the routing section. <paramref name="hy2Signed"/>
    /// carries the signed credential pair.
    /// </summary>
    public static JsonObject Build(
        ServerInfo server,
        string uuid,
        EngineRouting? routing,
        Hy2SignedMaterial? hy2Signed)
    {
        ArgumentNullException.ThrowIfNull(server);
        // A null uuid throws ArgumentNullException here, while an empty one is reported later as
        // MalformedServer with field "uuid".
        ArgumentNullException.ThrowIfNull(uuid);

        // "mtu" is written before the line-kind switch, so every returned config carries it
        // whatever the outbound.
        var root = new JsonObject
        {
            ["mtu"] = JsonValue.Create(DefaultMtu),
        };

        switch (server.LineKind)
        {
            case LineKind.Hy2:
                root[FieldOutbound] = "hy2";
                root["hy2"] = Hy2Section(server, uuid, hy2Signed);
                break;
            case LineKind.Reality:
                root[FieldOutbound] = "reality";
                root["reality"] = RealitySection(server, uuid);
                break;
            default:
                // Unknown line kinds fail with field "outbound". OutboundOf returns null for the
                // same cases, so the two switches must stay in step.
                throw new EngineConfigBuildException(
                    ConfigBuildError.UnsupportedLine,
                    FieldOutbound);
        }

        // A null routing omits both "routing" and "dns", because DomesticDns is only read from a
        // present routing.
        if (routing is not null)
        {
            root["routing"] = RoutingSection(routing);
            var dns = routing.DomesticDns;
            // A null DomesticDns omits "dns", while an empty list still writes "domestic": [].
            if (dns is not null)
            {
                var addrs = new JsonArray();
                foreach (var d in dns)
                {
                    addrs.Add(JsonValue.Create(d));
                }

                root["dns"] = new JsonObject { ["domestic"] = addrs };
            }
        }

        return root;
    }

    /// <summary>The NSE outbound a server's lineKind maps to — pure mapping.</summary>
    public static string? OutboundOf(ServerInfo server)
    {
        ArgumentNullException.ThrowIfNull(server);
        return server.LineKind switch
        {
            LineKind.Hy2 => "hy2",
            LineKind.Reality => "reality",
            _ => null,
        };
    }

    /// <summary>
    /// Whether signed credential fields may be written for this entry: hy2 lineKind, a
    /// non-null KeyWrapped, and a <c>node_id</c> matching the shape
    /// <c>[A-Za-z0-9._-]{1,64}</c>. A non-conforming or missing <c>node_id</c> always
    /// blocks the signed fields.
    /// </summary>
    public static bool WritesSignedFields(ServerInfo server, bool hasKeyWrapped)
    {
        ArgumentNullException.ThrowIfNull(server);
        // This mirrors the gate in Hy2Section. The caller supplies hasKeyWrapped, whereas
        // Hy2Section requires a non-empty KeyWrapped.
        return server.LineKind == LineKind.Hy2
            && hasKeyWrapped
            && IsValidNodeId(server.Hy2NodeId);
    }

    /// <summary>The <c>node_id</c> token-alphabet check: 1…64 characters from
    /// <c>[A-Za-z0-9._-]</c>.</summary>
    public static bool IsValidNodeId(string? node)
    {
        // Null or empty is rejected, so a missing node_id always blocks the signed fields.
        if (string.IsNullOrEmpty(node))
        {
            return false;
        }

        foreach (var c in node)
        {
            if (!IsNodeIdChar(c))
            {
                return false;
            }
        }

        // Length is checked after the character scan. Sixty-four valid characters pass and
        // sixty-five fail.
        return node.Length <= MaxNodeIdLength;
    }

    // The token alphabet, checked on UTF-16 code units: every surrogate half
    // falls outside the ASCII classes, so non-ASCII characters are rejected.
    private static bool IsNodeIdChar(char c)
        => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
            || c == '_' || c == '.' || c == '-';

    // hy2 block:
    private static JsonObject Hy2Section(ServerInfo server, string uuid, Hy2SignedMaterial? signed)
    {
        // host/port/uuid are REQUIRED: never synthesize empty values.
        var host = SwiftWhitespace.Trim(server.Host);
        // Host is trimmed first, so a whitespace-only host is rejected and the trimmed value goes
        // into "server". Checks run host, port, uuid in that order, so the first bad field is the
        // one reported.
        if (host.Length == 0)
        {
            throw new EngineConfigBuildException(ConfigBuildError.MalformedServer, FieldHost);
        }

        // Port 0, negatives and values above 65535 are rejected rather than clamped.
        if (server.Port is < 1 or > 65535)
        {
            throw new EngineConfigBuildException(ConfigBuildError.MalformedServer, FieldPort);
        }

        if (uuid.Length == 0)
        {
            throw new EngineConfigBuildException(ConfigBuildError.MalformedServer, FieldUuid);
        }

        var section = new JsonObject
        {
            ["server"] = HostPort(host, server.Port),
            ["password"] = uuid + ":" + uuid,
        };
        // Both present or both absent.
        var hop = Hy2Hop.Ports(server.HopPorts);
        if (hop is not null)
        {
            section["server_ports"] = hop;
            section["hop_interval_secs"] = JsonValue.Create(Hy2Hop.IntervalSecs(server.HopIntervalSecs));
        }

        // In hy2 the SNI is optional and written untrimmed; the reality block trims it and throws
        // when empty.
        if (server.Sni.Length > 0)
        {
            section[FieldSni] = server.Sni;
        }

        if (server.ObfsPassword is { Length: > 0 } obfs)
        {
            section["obfs_password"] = obfs;
        }

        // The four signed fields are written together or not at all. An empty KeyWrapped or an
        // invalid node_id omits all of them without error.
        if (signed is { KeyWrapped: { Length: > 0 } } s
            && EngineConfigBuilder.IsValidNodeId(server.Hy2NodeId))
        {
            section["auth_key_wrapped"] = s.KeyWrapped;
            section["user_uuid"] = uuid;
            section["node_id"] = server.Hy2NodeId;
            section["clock_offset_secs"] = JsonValue.Create(s.ClockOffsetSecs);
        }

        return section;
    }

    // reality block:
    private static JsonObject RealitySection(ServerInfo server, string uuid)
    {
        // server/sni/public_key/uuid are REQUIRED — never fabricate
        // an empty host or an arbitrary fallback SNI that would mask bad data.
        var host = SwiftWhitespace.Trim(server.Host);
        if (host.Length == 0)
        {
            throw new EngineConfigBuildException(ConfigBuildError.MalformedServer, FieldHost);
        }

        if (server.Port is < 1 or > 65535)
        {
            throw new EngineConfigBuildException(ConfigBuildError.MalformedServer, FieldPort);
        }

        if (uuid.Length == 0)
        {
            throw new EngineConfigBuildException(ConfigBuildError.MalformedServer, FieldUuid);
        }

        // The public key is only checked for emptiness and is written untrimmed.
        if (server.PubKey.Length == 0)
        {
            throw new EngineConfigBuildException(ConfigBuildError.MalformedServer, FieldPublicKey);
        }

        var serverName = SwiftWhitespace.Trim(server.Sni);
        if (serverName.Length == 0)
        {
            throw new EngineConfigBuildException(ConfigBuildError.MalformedServer, FieldSni);
        }

        var section = new JsonObject
        {
            ["server"] = HostPort(host, server.Port),
            [FieldSni] = serverName,
            [FieldPublicKey] = server.PubKey,
            [FieldUuid] = uuid,
        };
        if (server.ShortId.Length > 0)
        {
            section["short_id"] = server.ShortId;
        }

        return section;
    }

    // routing section ("global"/"rules") — rules mode carries the activated document path,
    // plus the optional verification pubkey:
    private static JsonObject RoutingSection(EngineRouting r)
    {
        var obj = new JsonObject
        {
            ["mode"] = r.Mode == EngineRoutingMode.Rules ? "rules" : "global",
            ["fallback"] = r.Fallback == EngineRoutingFallback.Fail ? "fail" : "proxy",
        };
        if (r.Mode == EngineRoutingMode.Rules)
        {
            // Rules mode needs a non-empty path. Global mode never writes rules_path, even when
            // one is set.
            if (string.IsNullOrEmpty(r.RulesPath))
            {
                throw new EngineConfigBuildException(
                    ConfigBuildError.RulesPathMissing,
                    FieldRulesPath);
            }

            obj[FieldRulesPath] = r.RulesPath;
        }

        // The pubkey is written in either mode, and only when non-empty.
        if (r.PubkeyHex is { Length: > 0 } hex)
        {
            obj["pubkey_ed25519"] = hex;
        }

        return obj;
    }

    private static string HostPort(string host, int port)
    {
        var p = port.ToString(CultureInfo.InvariantCulture);
        // A host with a colon and no leading bracket is bracketed: "2001:db8::1" with 443 gives
        // "[2001:db8::1]:443". "[::1]" stays "[::1]:443", and "example.com" gives
        // "example.com:443".
        return host.Contains(':', StringComparison.Ordinal) && !host.StartsWith('[')
            ? "[" + host + "]:" + p
            : host + ":" + p;
    }
}
