using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace SyveZa.Core;

/// <summary>
/// Everything the anonymous telemetry path decides, as pure functions: the HTTP, the one-shot
/// timing and the one-time persistence live in the app. Keeping it here lets the engine host run
/// the same delivery loop and keeps the rules unit-testable.
/// </summary>
public static class TelemetrySendRules
{
    public const int BatchMax = 50;
    public const int BatchTriggerCount = 20;
    public const int BatchDelaySeconds = 5;
    public const int QueueCap = 200;
    public const int MaxBodyBytes = 512 * 1024;
    /// <summary>
    /// Length of the fixed frame {"events":[ (11 bytes) plus ]} (2 bytes); BatchBody and BodyBytes
    /// both depend on it.
    /// </summary>
    public const int BatchFrameBytes = 13;
    public const int MaxItemBytes = 64 * 1024;
    // 30 s unless Retry-After says otherwise (telemetry-reporting.md "Rate limit").
    public const int RateLimitDefaultSeconds = 30;
    public const int RetryAfterMaxSeconds = 300;
    // Rotation only starts at this tier. Tier 1 never fails over; this is the ladder-position
    // condition, not a failure-count condition.
    public const int MinRotationTier = 2;
    public const int MaxHosts = 3;
    public const string ApiPrefix = "/api/v2";
    public const string BatchPath = "/telemetry/events";
    public const string SinglePath = "/telemetry/event";

    private static readonly int[] BackoffTable = { 5, 30, 120 };

    /// <summary>
    /// The per-item limit leaves room for the frame. The default 512 KiB body gives min(65536,
    /// 524275) = 65536, and a 32 KiB body gives 32755. A maxBodyBytes below 13 yields a negative
    /// cap.
    /// </summary>
    public static int ItemCapBytes(int maxBodyBytes) => Math.Min(MaxItemBytes, maxBodyBytes - BatchFrameBytes);

    /// <summary>
    /// A missing / non-integer / 0 / negative value falls back to 30 s and the wait
    /// is capped at 300 s. A date-form value is not replayed.
    /// </summary>
    public static int RetryAfterSeconds(string? header)
    {
        if (header == null)
        {
            return RateLimitDefaultSeconds;
        }
        // Only spaces and tabs are trimmed. "120" gives 120, "900" gives 300 and "+10" gives 10;
        // "0", "-5", a date or a value beyond long all fall back to 30.
        if (!long.TryParse(header.Trim(' ', '\t'), NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out long seconds) || seconds < 1)
        {
            return RateLimitDefaultSeconds;
        }
        return (int)Math.Min(seconds, RetryAfterMaxSeconds);
    }

    /// <summary>5 s → 30 s → 2 min, three failures in a row (TelemetrySendRules.backoffSeconds).</summary>
    public static int BackoffAfter(int failures)
    {
        // Zero or negative counts are treated as one failure: 0 or 1 gives 5 s, 2 gives 30 s, and
        // 3 or more gives 120 s.
        int index = Math.Clamp(failures, 1, BackoffTable.Length) - 1;
        return BackoffTable[index];
    }

    /// <summary>
    /// A 5xx is indistinguishable from a strict CDN / WAF body-inspection reject of an HTTP 200 that
    /// the backend never sees, so it cannot stall the queue.
    /// </summary>
    public static TelemetryResponseKind Classify(int status)
    {
        // Anything not listed, including 1xx, 3xx, every 5xx and a status of 0, is Transient.
        if (status >= 200 && status < 300)
        {
            return TelemetryResponseKind.Delivered;
        }
        if (status == 404)
        {
            return TelemetryResponseKind.BatchMissing;
        }
        if (status == 413)
        {
            return TelemetryResponseKind.TooLarge;
        }
        if (status == 429)
        {
            return TelemetryResponseKind.RateLimited;
        }
        if (status >= 400 && status <= 499)
        {
            return TelemetryResponseKind.Rejected;
        }
        return TelemetryResponseKind.Transient;
    }

    /// <summary>
    /// The hosts to try this batch: below tier 2 only the first; at or above it the sticky preferred
    /// host and then the pool rotate, three attempts per batch.
    /// </summary>
    public static IReadOnlyList<string> RotationOrder(IReadOnlyList<string> pool, int tier, string? stickyHost)
    {
        // For example, pool [a, b, c, d] at tier 2 with sticky c gives [c, a, b]. A sticky host
        // not found in the pool by ordinal match is ignored, and a host repeated in the pool
        // appears once.
        ArgumentNullException.ThrowIfNull(pool);
        if (pool.Count == 0)
        {
            return Array.Empty<string>();
        }
        if (tier < MinRotationTier)
        {
            // Below the rotation tier the sticky host is ignored entirely.
            return new[] { pool[0] };
        }
        List<string> order = new(MaxHosts);
        if (stickyHost != null && IndexOf(pool, stickyHost) >= 0)
        {
            order.Add(stickyHost);
        }
        foreach (string host in pool)
        {
            if (order.Count >= MaxHosts)
            {
                break;
            }
            if (IndexOf(order, host) < 0)
            {
                order.Add(host);
            }
        }
        return order;
    }

    /// <summary>
    /// How many leading queue items (one-based item sizes, server-format JSON) fit one request
    /// body: 13 bytes of framing plus each item, comma-separated, never more than 50 and never more
    /// than the server would accept in the DECOMPRESSED body. Whole items, in order, so one send
    /// maps 1:1 onto the per-item results it gets back.
    /// </summary>
    public static int TakeCount(IReadOnlyList<int> sizes, int maxBodyBytes = MaxBodyBytes)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        long taken = BatchFrameBytes;
        int count = 0;
        // Returns 0 only for an empty list. With maxBodyBytes 300 and sizes [200, 100]: 13 + 200 =
        // 213, then 213 + 101 = 314 > 300, so the result is 1.
        for (; count < sizes.Count && count < BatchMax; count++)
        {
            // Every item after the first adds one comma byte. The sum is kept in long so large
            // sizes cannot wrap.
            long next = sizes[count] + (count > 0 ? 1 : 0);
            // The oldest item always goes out, even if it is over the cap on its own.
            if (count > 0 && taken + next > maxBodyBytes)
            {
                break;
            }
            taken += next;
        }
        return count;
    }

    /// <summary>
    /// The exact byte length BatchBody produces for these sizes, with no BatchMax or body cap.
    /// Sizes [10, 20] give 13 + 10 + 21 = 44.
    /// </summary>
    public static long BodyBytes(IReadOnlyList<int> sizes)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        long bytes = BatchFrameBytes;
        for (int i = 0; i < sizes.Count; i++)
        {
            bytes += sizes[i] + (i > 0 ? 1 : 0);
        }
        return bytes;
    }

    /// <summary>
    /// Ordinal comparison, so host matching is case-sensitive.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> list, string value)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (string.Equals(list[i], value, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }
}

/// <summary>
/// One event ready to queue: the exact v4-shaped JSON that goes on the wire, plus the two properties
/// the queue needs without re-parsing (<see cref="EventType"/> labels the snapshot, <see cref="NoRetry"/>
/// keeps lifecycle pings out of backlog retention).
/// </summary>
public readonly record struct TelemetryWireEvent(ReadOnlyMemory<byte> Wire, string EventType, bool NoRetry);

/// <summary>
/// Turns a built event dictionary's JSON into wire form: internal keys (leading `_`) are filtered
/// out (`_noRetry` is lifted into the queue item) and a null property removes itself, because the
/// backend decodes available values as String and turns JSON null into a missing-property 400 the
/// reporter would then see as a uniform-reject outage.
/// </summary>
public static class TelemetryWire
{
    public const string NoRetryKey = "_noRetry";
    public const string EventTypeKey = "event_type";

    /// <summary>
    /// An empty name is not internal and is written through.
    /// </summary>
    public static bool IsInternalKey(string name) => name.Length > 0 && name[0] == '_';

    /// <summary>
    /// Filters the wire object down to exactly the server schema (envelope without `_hash`, events
    /// without `_`-prefixed keys), lifts `_noRetry` and the event type out, and re-serialises
    /// compactly (no space after ':'). Null for anything that is not a JSON object.
    /// </summary>
    public static TelemetryWireEvent? Prepare(ReadOnlySpan<byte> eventJson)
    {
        try
        {
            // The same single-value rule as the queue file: trailing content after the object
            // rejects the whole event.
            Utf8JsonReader guard = new(eventJson, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Disallow });
            using JsonDocument document = JsonDocument.ParseValue(ref guard);
            if (guard.Read())
            {
                return null;
            }
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            bool noRetry = false;
            string eventType = string.Empty;
            ArrayBufferWriter<byte> buffer = new();
            using (Utf8JsonWriter writer = new(buffer, WriterOptions))
            {
                writer.WriteStartObject();
                foreach (JsonProperty property in root.EnumerateObject())
                {
                    if (IsInternalKey(property.Name))
                    {
                        // Every underscore key is dropped. Only _noRetry sets the flag, and its
                        // presence alone does so, whatever its value.
                        noRetry |= property.NameEquals(NoRetryKey);
                        continue;
                    }
                    // Only top-level nulls are removed; nulls nested inside objects or arrays are
                    // written unchanged.
                    if (property.Value.ValueKind == JsonValueKind.Null)
                    {
                        continue;
                    }
                    // A non-string event_type is still written but leaves EventType empty.
                    if (property.NameEquals(EventTypeKey) && property.Value.ValueKind == JsonValueKind.String)
                    {
                        eventType = property.Value.GetString() ?? string.Empty;
                    }
                    property.WriteTo(writer);
                }
                writer.WriteEndObject();
            }
            // Copied out so Wire does not depend on the writer's buffer.
            return new TelemetryWireEvent(buffer.WrittenMemory.ToArray(), eventType, noRetry);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The accepted batch body: `{"events":[` + comma-joined item wire + `]}` with no space after
    /// ':', exactly the shape the CLI and the Swift port's shared reporter send to the Worker.
    /// </summary>
    public static byte[] BatchBody(IReadOnlyList<TelemetryQueueItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        int size = BatchHead.Length + BatchTail.Length;
        for (int i = 0; i < items.Count; i++)
        {
            // Checked, so a total past int.MaxValue throws OverflowException rather than
            // allocating a short array.
            size = checked(size + items[i].Wire.Length + (i > 0 ? 1 : 0));
        }
        byte[] body = new byte[size];
        BatchHead.CopyTo(body);
        int offset = BatchHead.Length;
        for (int i = 0; i < items.Count; i++)
        {
            if (i > 0)
            {
                body[offset++] = (byte)',';
            }
            items[i].Wire.Span.CopyTo(body.AsSpan(offset));
            offset += items[i].Wire.Length;
        }
        BatchTail.CopyTo(body.AsSpan(offset));
        return body;
    }

    /// <summary>
    /// Per-item errors from a batch response body ("results": [{"error": ...}, ...]), keyed by
    /// zero-based item position. Results beyond the batch and null errors are dropped.
    /// </summary>
    public static IReadOnlyList<(int Index, string Error)> BatchErrors(byte[]? responseBody, int batchCount)
    {
        List<(int, string)> errors = new();
        if (responseBody == null || responseBody.Length == 0)
        {
            return errors;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(responseBody);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("results", out JsonElement resultsElement)
                || resultsElement.ValueKind != JsonValueKind.Array)
            {
                return errors;
            }
            int index = 0;
            foreach (JsonElement result in resultsElement.EnumerateArray())
            {
                // The position advances for every entry, including non-objects and entries without
                // an error, so indices stay aligned with the sent items: [{}, {"error":"bad"}]
                // gives (1, "bad"). A non-string error keeps its raw JSON, for example {"code":3}.
                if (index < batchCount
                    && result.ValueKind == JsonValueKind.Object
                    && result.TryGetProperty("error", out JsonElement errorElement)
                    && errorElement.ValueKind != JsonValueKind.Null)
                {
                    string text = errorElement.ValueKind == JsonValueKind.String
                        ? errorElement.GetString() ?? "?"
                        : errorElement.GetRawText();
                    errors.Add((index, text));
                }
                index++;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON discards errors already collected, so the result is all or nothing.
            errors.Clear();
        }
        return errors;
    }

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
        SkipValidation = false,
    };

    /// <summary>
    /// Each access returns a span over static UTF-8 data, so nothing is allocated.
    /// </summary>
    private static ReadOnlySpan<byte> BatchHead => "{\"events\":["u8;
    private static ReadOnlySpan<byte> BatchTail => "]}"u8;
}
