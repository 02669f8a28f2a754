/*
 * Builds one telemetry event through TelemetryEnvelope.Build. The reject count and last reject
 * text passed with it are checked to land inside the event's metadata. TelemetryWire.Prepare must
 * still accept the bytes and read the event type. Properties left unset are omitted, and nested
 * metadata dictionaries survive encoding.
 */
using System.Text.Json;
using SyveZa.Core;
using Xunit;

namespace SyveZa.Core.Tests;

public class TelemetryEnvelopeTests
{
    [Fact]
    public void BuiltEventIsQueueableAndCarriesRejectCounters()
    {
        var evt = new TelemetryEvent
        {
            Ts = 1_700_000_000, Type = "vpn.connect.fail", Level = "error", Platform = "windows",
            AppVersion = "1.2.3", OsVersion = "Windows 10.0", DeviceFingerprint = "abc",
            ErrorCode = "engine.handshake_failed", DurationMs = 12,
            Metadata = new Dictionary<string, object> { ["attempt_id"] = "a1", ["escape"] = new Dictionary<string, object?> { ["hop"] = 1 } },
        };

        // The 2 and "413:ui.x" come back as metadata keys tele_rejects and tele_last_reject, next
        // to the caller's own metadata.
        var bytes = TelemetryEnvelope.Build(evt, 2, "413:ui.x");

        Assert.Equal("vpn.connect.fail", TelemetryWire.Prepare(bytes)?.EventType);
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        // ServerName was never set, so its key must be absent rather than written as null.
        Assert.False(root.TryGetProperty("server_name", out _));
        Assert.Equal(12, root.GetProperty("duration_ms").GetInt64());
        var md = root.GetProperty("metadata");
        Assert.Equal(2, md.GetProperty("tele_rejects").GetInt32());
        Assert.Equal("413:ui.x", md.GetProperty("tele_last_reject").GetString());
        Assert.Equal(1, md.GetProperty("escape").GetProperty("hop").GetInt32());
    }
}
