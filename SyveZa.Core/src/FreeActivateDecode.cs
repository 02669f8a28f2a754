using System.Text.Json;

using Models = SyveZa.Models;

namespace SyveZa.Core;

/// <summary>
/// Decode of the backend free-activate response: ok flag, outcome, unlock token, and the
/// nested me and sub answers.
/// </summary>
public static class FreeActivateDecode
{
    /// <summary>
    /// Backend free-activate answer. A decode failure is reported with the JSON path at which it
    /// failed; subscription decode failures pass through unchanged.
    /// </summary>
    public static Models.FreeActivateResponse Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An array, string or other non-object root fails at "$".
            if (root.ValueKind != JsonValueKind.Object)
                throw new JsonException("free activate decode failed at $");
            var model = new Models.FreeActivateResponse
            {
                Ok = root.TryGetProperty("ok", out var okE) && okE.ValueKind == JsonValueKind.True,
                Outcome = Text(root, "outcome") ?? string.Empty,
                TokenUnlock = Text(root, "token_unlock"),
            };
            // A missing, null or non-object me or sub leaves the property unset instead of
            // failing.
            if (root.TryGetProperty("me", out var meE) && meE.ValueKind == JsonValueKind.Object)
                model.Me = MeDecode.Parse(meE.GetRawText());
            if (root.TryGetProperty("sub", out var subE) && subE.ValueKind == JsonValueKind.Object)
                model.Sub = StrictDecode.Subscription(subE.GetRawText());
            return model;
        }
        catch (JsonException ex) when (ex is not SubscriptionDecodeException)
        {
            // The rewrap keeps only the path; the original message and inner exception are
            // dropped. An empty path reports "$".
            throw new JsonException("free activate decode failed at " + (string.IsNullOrEmpty(ex.Path) ? "$" : ex.Path));
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
