using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyveZa.Core;

/// <summary>One telemetry event as the app assembles it, before it becomes wire JSON.</summary>
public sealed class TelemetryEvent
{
    /// <summary>Unix seconds.</summary>
    public long Ts { get; init; }
    public string Type { get; init; } = string.Empty;
    public string Level { get; init; } = string.Empty;
    public string Platform { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    public string OsVersion { get; init; } = string.Empty;
    public string DeviceFingerprint { get; init; } = string.Empty;
    public string? ServerName { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public long? DurationMs { get; init; }
    public IReadOnlyDictionary<string, object>? Metadata { get; init; }
}

/// <summary>
/// Turns a <see cref="TelemetryEvent"/> into the event JSON the outbox queues: one flat object
/// keyed by <see cref="TelemetryWire.EventTypeKey"/>, absent values left out, and a "metadata"
/// object carrying the outbox's reject counters, fitted to <see cref="TelemetryMetadataFit.Limit"/>.
/// </summary>
public static class TelemetryEnvelope
{
    /// <summary>The only event type that still goes out, and stays queued, with diagnostics off.</summary>
    private const string ConsentAccepted = "consent.accepted";

    /// <summary>Compact, with non-ASCII and '/' unescaped: the same text the wire writers produce.</summary>
    public static JsonSerializerOptions WireOptions { get; } = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    /// The keep predicate for <see cref="TelemetryOutbox.Discard"/> when diagnostics are turned
    /// off: true only for the consent outcome, the one type <c>Telemetry.ShouldSend</c> still
    /// lets through. Exact and case-sensitive, like that check.
    /// </summary>
    public static bool IsConsentCounter(string eventType) =>
        string.Equals(eventType, ConsentAccepted, StringComparison.Ordinal);

    public static byte[] Build(TelemetryEvent evt, int rejectCount, string? lastReject)
    {
        ArgumentNullException.ThrowIfNull(evt);
        var md = new JsonObject();
        if (evt.Metadata is { } metadata)
        {
            foreach (var (key, value) in metadata)
                md[key] = value is null ? null : JsonSerializer.SerializeToNode(value, value.GetType(), WireOptions);
        }
        // The outbox's own losses ride on every event, so the server sees what never arrived.
        md["tele_rejects"] = rejectCount;
        if (lastReject is not null) md["tele_last_reject"] = lastReject;
        TelemetryMetadataFit.Fit(md, TelemetryMetadataFit.Limit, TelemetryMetadataFit.Required);

        var root = new JsonObject
        {
            [TelemetryWire.EventTypeKey] = evt.Type,
            ["ts"] = evt.Ts,
            ["level"] = evt.Level,
            ["platform"] = evt.Platform,
            ["app_version"] = evt.AppVersion,
            ["os_version"] = evt.OsVersion,
            ["device_fingerprint"] = evt.DeviceFingerprint,
        };
        // Top-level nulls are not written: the backend reads a JSON null as a missing field.
        if (evt.ServerName is not null) root["server_name"] = evt.ServerName;
        if (evt.ErrorCode is not null) root["error_code"] = evt.ErrorCode;
        if (evt.ErrorMessage is not null) root["error_message"] = evt.ErrorMessage;
        if (evt.DurationMs is { } duration) root["duration_ms"] = duration;
        root["metadata"] = md;
        return JsonSerializer.SerializeToUtf8Bytes(root, WireOptions);
    }
}
