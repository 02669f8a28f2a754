namespace SyveZa.Core;

/// <summary>
/// The one "vpn.session.summary" record written when a connected session ends (stop, drop or
/// hot switch): how long it lasted, on which node and transport, and how it fared.
/// </summary>
public static class SessionSummary
{
    public static IReadOnlyDictionary<string, object?> Metadata(
        string reason,
        string? by,
        DateTimeOffset startedAt,
        DateTimeOffset endedAt,
        string? node,
        string? proto,
        int samples,
        int degradeds,
        int tzOffsetMin)
    {
        ArgumentNullException.ThrowIfNull(reason);
        // Times are seconds with a millisecond fraction, as in TunnelExit. A clock that stepped
        // back during the session gives a duration of 0, never a negative one.
        var seconds = (long)Math.Floor((endedAt - startedAt).TotalSeconds);
        var m = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["reason"] = reason,
            ["started_at"] = startedAt.ToUnixTimeMilliseconds() / 1000.0,
            ["ended_at"] = endedAt.ToUnixTimeMilliseconds() / 1000.0,
            ["duration_s"] = Math.Max(0L, seconds),
            ["samples"] = samples,
            ["degradeds"] = degradeds,
            ["tz_offset_min"] = tzOffsetMin,
        };
        // by, node and proto appear only when known.
        if (by != null) m["by"] = by;
        if (node != null) m["node"] = node;
        if (proto != null) m["proto"] = proto;
        return m;
    }
}
