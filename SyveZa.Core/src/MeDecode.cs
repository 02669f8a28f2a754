/*
 * Turns a me response body into a MeResponse and classifies its subscription. Parse decodes with
 * snake_case names, then re-decodes an inline sub object through StrictDecode; Branch picks the
 * MeBranch from the subscription state and whether a sub was inline.
 */
using System;
using System.Text.Json;
using SyveZa.Models;

namespace SyveZa.Core
{
    /// <summary>Decodes a me response body into the shared contract types.</summary>
    public static class MeDecode
    {
        private static readonly JsonSerializerOptions Options = CreateOptions();

        public static MeResponse Parse(string json)
        {
            ArgumentNullException.ThrowIfNull(json);
            try
            {
                using var document = JsonDocument.Parse(json);
                MeResponse me = JsonSerializer.Deserialize<MeResponse>(document.RootElement, Options)
                    ?? throw new JsonException($"me decode failed at {"$"}");

                // Only an object-valued sub is re-decoded strictly, and the strict result replaces
                // what the first pass put in Sub.
                if (document.RootElement.TryGetProperty("sub", out JsonElement subElement)
                    && subElement.ValueKind == JsonValueKind.Object)
                {
                    me.Sub = StrictDecode.Subscription(subElement.GetRawText());
                }

                return me;
            }
            catch (SubscriptionDecodeException)
            {
                // SubscriptionDecodeException derives from JsonException, so this clause must come
                // first or strict failures would be rewritten as generic me errors.
                throw;
            }
            catch (JsonException e)
            {
                // Rewraps with only the JSON path, or $ when none is known.
                string path = string.IsNullOrEmpty(e.Path) ? "$" : e.Path;
                throw new JsonException($"me decode failed at {path}");
            }
        }

        public static MeBranch Branch(SubscriptionInfo? info, bool hasInlineSub)
        {
            if (info == null)
            {
                return MeBranch.NoSubscription;
            }

            // State checks are ordinal and case-sensitive and run before the inline check, so an
            // expired subscription yields Expired even with an inline sub.
            if (string.Equals(info.State, "expired", StringComparison.Ordinal))
            {
                return MeBranch.Expired;
            }

            if (string.Equals(info.State, "suspended", StringComparison.Ordinal))
            {
                return MeBranch.Suspended;
            }

            if (!hasInlineSub)
            {
                return MeBranch.PullSub;
            }

            return MeBranch.InlineSub;
        }

        private static JsonSerializerOptions CreateOptions()
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            };
            options.MakeReadOnly(populateMissingResolver: true);
            return options;
        }
    }
}
