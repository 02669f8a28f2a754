/*
 * Turns one JSON routing-stats line from a HostRouting message into a report of a slot count and
 * named unsigned counters. The attempt id and phase come from the message, not from the JSON, and
 * Get reads counters, returning zero for absent keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SyveZa.Core;

public sealed record RoutingStatsReport(
    string AttemptId,
    string Phase,
    ulong SlotsLen,
    IReadOnlyDictionary<string, ulong> Counters)
{
    public const string PhaseBoot = "boot";
    public const string PhaseSettled = "settled";

    public static RoutingStatsReport? TryParse(HostRouting message)
    {
        ArgumentNullException.ThrowIfNull(message);
        JsonDocument doc;
        // Malformed JSON yields null instead of throwing.
        try { doc = JsonDocument.Parse(message.RawLine); }
        catch (JsonException) { return null; }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            ulong slots = 0;
            var counters = new Dictionary<string, ulong>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.NameEquals("type") || prop.NameEquals("attempt_id") || prop.NameEquals("phase"))
                    continue;
                if (prop.Value.ValueKind != JsonValueKind.Number) continue;
                // Negative, fractional or oversized numbers fail here and discard the whole
                // report; e.g. {"slots_len":4,"hits":3,"note":"x"} gives SlotsLen 4 and counters
                // {hits:3}, but {"hits":-1} gives null.
                if (!prop.Value.TryGetUInt64(out var value)) return null;
                if (prop.NameEquals("slots_len")) slots = value;
                else counters[prop.Name] = value;
            }
            return new RoutingStatsReport(message.AttemptId, message.Phase, slots, counters);
        }
    }

    public ulong Get(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Counters.TryGetValue(key, out var v) ? v : 0UL;
    }
}
