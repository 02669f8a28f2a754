namespace SyveZa.Core;

/// <summary>The server clock offset and where and when it was measured; times are epoch seconds.</summary>
public sealed record ClockState(int OffsetSecs, double? MeasuredAt, string? Origin, double? AttemptedAt)
{
    public static ClockState Empty { get; } = new(0, null, null, null);
}

/// <summary>One telemetry event as the core logs it.</summary>
public sealed record TelemetryRecord(
    string Type,
    string Level,
    string? ServerName,
    string? ErrorCode,
    string? ErrorMessage,
    long? DurationMs = null,
    IReadOnlyDictionary<string, object?>? Metadata = null);

/// <summary>A telemetry POST's answer; default (status 0) stands for a transport error.</summary>
public readonly record struct TelemetryHttpResult(int Status, string? RetryAfter, byte[]? Body);
