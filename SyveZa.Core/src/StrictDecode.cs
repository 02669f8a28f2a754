/*
 * Decodes subscription payloads strictly and reports an offending JSON path. Subscription
 * deserializes with nullable annotations enforced and turns a serializer error into a
 * SubscriptionDecodeException whose path comes from FieldOf. It then checks the servers list and
 * the optional vless_uris list for null entries. CheckServers walks decoded servers and lists
 * every path whose required string is null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using SyveZa.Models;

namespace SyveZa.Core
{
    /// <summary>A subscription payload did not decode into the shared contract types.</summary>
    public sealed class SubscriptionDecodeException : JsonException
    {
        public SubscriptionDecodeException(string field)
            : base($"subscription decode failed at {field}")
        {
            // Field holds a JSON path such as $.servers[1] or $, which also appears in the
            // message.
            this.Field = field;
        }

        public string Field { get; }
    }

    /// <summary>
    /// Strict decode of subscription payloads: nullable annotations are respected and null
    /// list elements are rejected, so schema drift fails loudly instead of silently degrading.
    /// </summary>
    public static class StrictDecode
    {
        /// <summary>
        /// Exposed so other decoders can share these strict settings.
        /// </summary>
        public static JsonSerializerOptions Options { get; } = CreateOptions();

        public static SubscriptionPayload Subscription(string json)
        {
            ArgumentNullException.ThrowIfNull(json);

            SubscriptionPayload? payload;
            try
            {
                payload = JsonSerializer.Deserialize<SubscriptionPayload>(json, Options);
            }
            catch (JsonException e)
            {
                throw new SubscriptionDecodeException(FieldOf(e));
            }

            if (payload == null)
            {
                // A literal null body deserializes to null rather than throwing, so it is reported
                // at the root path.
                throw new SubscriptionDecodeException("$");
            }

            var problems = new List<string>();
            // servers is required, so a missing list is reported as $.servers; vless_uris is
            // optional and only its elements are checked.
            AddNullElements(problems, "$.servers", payload.Servers);
            IReadOnlyList<string>? uris = payload.VlessUris;
            if (uris != null)
            {
                AddNullElements(problems, "$.vless_uris", uris);
            }

            if (problems.Count > 0)
            {
                // Only the first problem is thrown; for servers [a, null, null] the field is
                // $.servers[1].
                throw new SubscriptionDecodeException(problems[0]);
            }

            return payload;
        }

        /// <summary>
        /// Paths that would deserialize to null despite the NOT NULL annotations: an explicit
        /// null or a missing required property.
        /// </summary>
        public static IReadOnlyList<string> CheckServers(IReadOnlyList<ServerInfo> servers)
        {
            ArgumentNullException.ThrowIfNull(servers);
            var problems = new List<string>();
            // Collects every problem instead of stopping at the first, so one call can report
            // several servers.
            for (int index = 0; index < servers.Count; index++)
            {
                string prefix = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"$.servers[{index}]");
                ServerInfo? server = servers[index];
                if (server == null)
                {
                    problems.Add(prefix);
                    continue;
                }

                AddIfNull(problems, prefix, "name", server.Name);
                AddIfNull(problems, prefix, "host", server.Host);
                AddIfNull(problems, prefix, "publicKey", server.PubKey);
                AddIfNull(problems, prefix, "shortId", server.ShortId);
                AddIfNull(problems, prefix, "sni", server.Sni);
                AddIfNull(problems, prefix, "fingerprint", server.Fingerprint);
                // hint.region.v is checked only when both hint and region are present.
                RegionHint? region = server.Hint?.Region;
                if (region != null)
                {
                    AddIfNull(problems, prefix, "hint.region.v", region.V);
                }
            }

            return problems;
        }

        private static JsonSerializerOptions CreateOptions()
        {
            // RespectNullableAnnotations makes the serializer reject null for non-nullable
            // properties, surfacing as a JsonException with a path.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                RespectNullableAnnotations = true,
            };
            // Freezing stops later mutation of the shared instance and fills in the default
            // resolver.
            options.MakeReadOnly(populateMissingResolver: true);
            return options;
        }

        private static void AddNullElements<T>(List<string> problems, string path, IReadOnlyList<T>? items)
            where T : class
        {
            if (items == null)
            {
                problems.Add(path);
                return;
            }

            for (int index = 0; index < items.Count; index++)
            {
                if (items[index] == null)
                {
                    problems.Add(string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"{path}[{index}]"));
                }
            }
        }

        private static void AddIfNull(List<string> problems, string at, string key, string? value)
        {
            if (value == null)
            {
                problems.Add(at + "." + key);
            }
        }

        /// <summary>The decode error names the offending field, not the throwing path.</summary>
        private static string FieldOf(JsonException e)
        {
            // Falls back to the exception's path, or $ when it has none.
            string path = string.IsNullOrEmpty(e.Path) ? "$" : e.Path;
            string message = e.Message;
            const string Marker = "missing required properties including: '";
            // When the message names a missing required property, the name is appended: path $
            // with name servers gives $.servers. Without the marker or with an empty name, the
            // bare path is returned.
            int start = message.IndexOf(Marker, StringComparison.Ordinal);
            if (start >= 0)
            {
                int nameStart = start + Marker.Length;
                int nameEnd = message.IndexOf('\'', nameStart);
                if (nameEnd > nameStart)
                {
                    return path + "." + message[nameStart..nameEnd];
                }
            }

            return path;
        }
    }
}
