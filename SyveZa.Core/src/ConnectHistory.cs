namespace SyveZa.Core;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>The connection history a session keeps: one line for each of the
/// last <see cref="Capacity"/> vpn./engine. records passing to the telemetry
/// sink. Lines are a UTC stamp, type, level, and only allow-listed
/// metadata.</summary>
public sealed partial class ConnectHistory : ITelemetrySink
{
    public const int Capacity = 30;
    private readonly ITelemetrySink inner;
    private readonly IClock clock;
    private readonly object gate = new();
    private readonly Queue<string> lines = new();

    private static readonly string[] SafeKeys =
    {
        "attempt_id", "transport", "rail", "outbound", "chosen_server", "phase",
        "result", "reason", "fail_class", "kind", "by", "decided_by", "switch",
        "surfaced", "serving", "slept", "loss_kind", "host_crashed", "handshake_ok",
        "handshake_verified", "engine_started", "adapter_configured", "proof",
        "proof_ttfb_ms", "ttfb_ms", "wallclock_suspect", "next_attempt_id",
    };

    public ConnectHistory(ITelemetrySink inner, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(clock);
        this.inner = inner;
        this.clock = clock;
    }

    /// <summary>The single seam: every record crosses here. The history step
    /// is best-effort and never throws into the app; the record is always
    /// passed on to the inner sink.</summary>
    public void Log(TelemetryRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            // Only these two prefixes enter the history, matched case-sensitively. Every other
            // record only reaches the inner sink.
            if (record.Type.StartsWith("vpn.", StringComparison.Ordinal)
                || record.Type.StartsWith("engine.", StringComparison.Ordinal))
            {
                // The line is formatted before taking the lock, so the lock covers only the queue
                // update.
                var line = Format(clock.UtcNow, record);
                lock (gate)
                {
                    lines.Enqueue(line);
                    // Trimming from the front keeps the newest Capacity lines in arrival order.
                    while (lines.Count > Capacity)
                        lines.Dequeue();
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Best-effort: a failed history line is dropped.
        }
        // This call sits outside the try, so it happens even when the history step failed. An
        // exception from the inner sink is not swallowed.
        inner.Log(record);
    }

    /// <summary>The kept lines, oldest first.</summary>
    public IReadOnlyList<string> Snapshot()
    {
        // The copy lets callers enumerate without holding the lock while Log keeps running.
        lock (gate)
            return lines.ToArray();
    }

    // Safe values survive verbatim, anything else becomes the "<text>"
    // marker — the history never carries an arbitrary string.
    [GeneratedRegex(@"^[\p{L}\p{N}_+()#-]{1,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex SafeRe();

    [GeneratedRegex(@"^[a-z0-9_.]{1,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex TypeRe();

    internal static string Format(DateTimeOffset at, TelemetryRecord record)
    {
        var sb = new StringBuilder();
        sb.Append(at.UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
        // A type outside lowercase letters, digits, '_' and '.' (or longer than 64) is written as
        // "<text>".
        sb.Append(' ').Append(TypeRe().IsMatch(record.Type) ? record.Type : "<text>");
        sb.Append(" level=").Append(Safe(record.Level));
        if (record.ErrorCode is { Length: > 0 } code)
            sb.Append(" code=").Append(Safe(code));
        if (record.DurationMs is { } d)
            sb.Append(" duration_ms=")
                .Append(d.ToString(CultureInfo.InvariantCulture));
        if (record.ServerName is { Length: > 0 } server)
            sb.Append(" server=")
                .Append(Safe(server.Replace(' ', '_')));
        // Keys are written in SafeKeys order, whatever order the metadata has. A key not on the
        // list never appears.
        if (record.Metadata is { } meta)
            foreach (var key in SafeKeys)
                // Non-string scalars are written invariantly; other objects
                // are left out.
                if (meta.TryGetValue(key, out var raw) && Text(raw) is { } text)
                    sb.Append(' ').Append(key)
                        .Append('=').Append(Safe(text));
        return sb.ToString();
    }

    /// <summary>
    /// Booleans are written lowercase, which bool.ToString would not do ("True").
    /// </summary>
    private static string? Text(object? value) => value switch
    {
        string text => text,
        bool flag => flag ? "true" : "false",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// A null value also degrades to the marker.
    /// </summary>
    private static string Safe(string value) =>
        value is not null && SafeRe().IsMatch(value) ? value : "<text>";
}
