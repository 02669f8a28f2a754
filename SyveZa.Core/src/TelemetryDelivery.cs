using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SyveZa.Core;

/// <summary>
/// Persists the managed delivery queue. Intentionally file-based and synchronous: the caller owns
/// serialisation of read/modify/write, and failures must leave the previous queue usable.
/// </summary>
public static class TelemetryQueueFile
{
    public const int Version = 1;
    // A corrupt oversized file must fail closed instead of allocating until the app runs out of memory.
    public const int MaxBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Writes {"v":1,"items":[{"id":…,"no_retry":…,"body":…}]}, the exact shape Parse accepts.
    /// Items keep their list order.
    /// </summary>
    public static byte[] Serialize(IReadOnlyList<TelemetryQueueItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArrayBufferWriter<byte> buffer = new();
        using (Utf8JsonWriter writer = new(buffer, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", Version);
            writer.WriteStartArray("items");
            foreach (TelemetryQueueItem item in items)
            {
                writer.WriteStartObject();
                writer.WriteNumber("id", item.Id);
                writer.WriteBoolean("no_retry", item.NoRetry);
                writer.WritePropertyName("body");
                // The stored bytes are embedded verbatim but still validated, so a Wire that is
                // not one complete JSON value throws here instead of producing a file that Parse
                // would discard whole.
                writer.WriteRawValue(item.Wire.Span, skipInputValidation: false);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return buffer.WrittenMemory.ToArray();
    }

    /// <summary>
    /// Parses a queue file defensively: a torn / pre-existing / foreign file is treated as empty
    /// rather than thrown, because being unable to restore an anonymous queue must not block the
    /// engine from starting. Items that no longer parse are dropped one at a time.
    /// </summary>
    public static IReadOnlyList<TelemetryQueueItem> Parse(ReadOnlySpan<byte> utf8Json)
    {
        TelemetryQueueItem[] empty = Array.Empty<TelemetryQueueItem>();
        if (utf8Json.IsEmpty || utf8Json.Length > MaxBytes)
        {
            return empty;
        }
        try
        {
            // Comments are rejected, and ParseValue consumes exactly one value. Anything after it
            // either makes Read return true or throws, and both paths return an empty queue.
            Utf8JsonReader guard = new(utf8Json, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Disallow });
            using JsonDocument document = JsonDocument.ParseValue(ref guard);
            if (guard.Read())
            {
                return empty;
            }
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("v", out JsonElement versionElement)
                || versionElement.ValueKind != JsonValueKind.Number
                || !versionElement.TryGetInt32(out int version)
                || version != Version
                || !root.TryGetProperty("items", out JsonElement itemsElement)
                || itemsElement.ValueKind != JsonValueKind.Array)
            {
                return empty;
            }
            List<TelemetryQueueItem> recovered = new();
            // Ids must be unique: the first row carrying an id wins, and later duplicates are
            // dropped even if their bodies differ.
            HashSet<long> seen = new();
            foreach (JsonElement row in itemsElement.EnumerateArray())
            {
                TelemetryQueueItem? item = ReadItem(row);
                if (item is not null && seen.Add(item.Id))
                {
                    recovered.Add(item);
                }
            }
            // A corrupt file should not be able to manufacture a queue larger than a fresh one.
            if (recovered.Count > TelemetrySendRules.QueueCap)
            {
                // Drops rows from the front and keeps the last QueueCap rows in file order, so 250
                // recovered items lose the first 50.
                recovered.RemoveRange(0, recovered.Count - TelemetrySendRules.QueueCap);
            }
            return recovered;
        }
        catch (JsonException)
        {
            // Only these three exception types become an empty queue; any other exception
            // propagates to the caller.
            return empty;
        }
        catch (ArgumentException)
        {
            return empty;
        }
        catch (InvalidOperationException)
        {
            return empty;
        }
    }

    private static TelemetryQueueItem? ReadItem(JsonElement row)
    {
        // A row needs a positive 64-bit id and an object body; no_retry is optional.
        if (row.ValueKind != JsonValueKind.Object
            || !row.TryGetProperty("id", out JsonElement idElement)
            || idElement.ValueKind != JsonValueKind.Number
            || !idElement.TryGetInt64(out long id)
            || id < 1
            || !row.TryGetProperty("body", out JsonElement bodyElement)
            || bodyElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Only the literal true counts; a missing, string or numeric no_retry reads as false. The
        // result is OR'd with the body's own _noRetry, so a reload can set the flag but never
        // clear it.
        bool noRetry = row.TryGetProperty("no_retry", out JsonElement retryElement) && retryElement.ValueKind == JsonValueKind.True;
        // Re-prepare instead of trusting the stored bytes: the file is written by us but the wire
        // shape (hash stripping, _noRetry extraction) belongs to one place.
        TelemetryWireEvent? prepared = TelemetryWire.Prepare(Encoding.UTF8.GetBytes(bodyElement.GetRawText()));
        if (prepared is not { } event_)
        {
            return null;
        }
        return new TelemetryQueueItem(id, event_.EventType, noRetry || event_.NoRetry, event_.Wire);
    }

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        // The body is already compact JSON; escaping only helps stock-.NET readers stay byte-for-byte
        // comparable and never changes the server-side decode.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
    };
}

/// <summary>A <see cref="ITelemetryQueueStore"/> that keeps the whole queue in one file.</summary>
public sealed class TelemetryQueueFileStore : ITelemetryQueueStore
{
    public TelemetryQueueFileStore(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Path = path;
    }

    public string Path { get; }

    public byte[]? ReadAll()
    {
        // Missing and oversized files both yield null, which the caller treats alike.
        if (!File.Exists(Path))
        {
            return null;
        }
        // Fail closed on an oversized file: the caller treats null the same as missing, and the
        // next WriteAll replaces it with a well-formed queue.
        if (new FileInfo(Path).Length > TelemetryQueueFile.MaxBytes)
        {
            return null;
        }
        return File.ReadAllBytes(Path);
    }

    public void WriteAll(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // A fixed sibling name keeps File.Move on one volume. Two concurrent WriteAll calls on the
        // same path would share this file, which is one reason callers must serialise them.
        string temp = Path + ".tmp";
        try
        {
            string? directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Write + flush to a sibling temp file, then replace. A crash or a full disk mid-write can
            // only ever corrupt ".tmp": writing the destination directly would truncate it first and
            // could leave a half-written queue file that the next start parses as empty, silently
            // dropping every queued event.
            using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(content, 0, content.Length);
                stream.Flush(flushToDisk: true);
            }
            // Replaces an existing queue file in one step. On any failure the catch removes the
            // temp file and rethrows, leaving the previous queue in place.
            File.Move(temp, Path, overwrite: true);
        }
        catch (Exception)
        {
            DeleteQuietly(temp);
            throw;
        }
    }

    private static void DeleteQuietly(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception)
        {
            // The orphan ".tmp" is harmless: the next start only reads this path, and the next
            // WriteAll truncates it via FileMode.Create.
        }
    }
}
