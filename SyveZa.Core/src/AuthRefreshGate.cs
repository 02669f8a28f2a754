namespace SyveZa.Core;

/// <summary>
/// Throttle for credential refreshes: at most 3 attempts per hour, and at least 30s between attempts.
/// </summary>
public static class AuthRefreshGate
{
    public const int MaxPerWindow = 3;
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Decide whether a fetch may be attempted now, given the timestamps of prior attempts.
    /// Returns the stamps trimmed to the current hour window.
    /// </summary>
    public static (bool Allow, IReadOnlyList<DateTimeOffset> Stamps) Allow(IReadOnlyList<DateTimeOffset> stamps, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(stamps);
        // A stamp exactly one hour old has left the window. The returned stamps never include now,
        // so an allowed attempt must be recorded by the caller.
        var recent = stamps.Where(s => now - s < Window).ToArray();
        // Spacing is checked before the hourly count.
        if (recent.Length > 0 && now - recent.Max() < MinInterval)
        {
            return (false, recent);
        }

        return (recent.Length < MaxPerWindow, recent);
    }
}
