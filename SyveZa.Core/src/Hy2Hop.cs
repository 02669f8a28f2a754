namespace SyveZa.Core;

/// <summary>
/// Validates the UDP port-hopping config and the hop interval.
/// </summary>
public static class Hy2Hop
{
    /// <summary>Default hop range when no hop ports are configured.</summary>
    public const string DefaultPorts = "20000:50000";

    /// <summary>Default seconds between port flips over a live tunnel.</summary>
    public const int DefaultIntervalSecs = 30;

    /// <summary>
    /// Validate a port-hopping range into canonical "lo:hi" with 1 &lt;= lo &lt;= hi &lt;= 65535.
    /// A null or malformed range gives DefaultPorts; a range that is empty after trimming
    /// gives null. The strict digit parse rejects signs, separators, and whitespace.
    /// </summary>
    /// <param name="raw">The raw port-hopping range from config.</param>
    public static string? Ports(string? raw)
    {
        if (raw is null) return DefaultPorts;
        string trimmed = SwiftWhitespace.Trim(raw);
        // An input that trims to nothing returns null, while a null input falls back to
        // DefaultPorts.
        if (trimmed.Length == 0) return null;

        static bool ok(long port) => port is >= 1 and <= 65535;
        // Exactly one colon is required, so "5000" or "1:2:3" falls back to DefaultPorts. Equal
        // bounds such as "443:443" are accepted as a single-port range.
        var parts = trimmed.Split(':');
        if (parts.Length != 2
            || !StrictInt.TryParse(parts[0], out long lo)
            || !StrictInt.TryParse(parts[1], out long hi)
            || !ok(lo) || !ok(hi) || lo > hi)
            return DefaultPorts;
        // Rebuilt from the parsed numbers, so " 20000:30000 " comes back as "20000:30000".
        return FormattableString.Invariant($"{lo}:{hi}");
    }

    /// <summary>
    /// Seconds between flips. A missing value or one outside 1...3600 gives
    /// DefaultIntervalSecs.
    /// </summary>
    /// <param name="raw">The raw interval setting, or null to use the default.</param>
    public static int IntervalSecs(long? raw) => raw is >= 1 and <= 3600 ? (int)raw.Value : DefaultIntervalSecs;
}
