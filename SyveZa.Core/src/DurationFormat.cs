using System.Globalization;

namespace SyveZa.Core;

/// <summary>
/// Timer text: whole-second elapsed, negative clamped to zero, hours:minutes:seconds
/// (hours unbounded, each part padded to 2 digits).
/// </summary>
public static class DurationFormat
{
    public static string Format(TimeSpan elapsed)
    {
        // Partial seconds are truncated. For example, 90061 s formats as "25:01:01", and hours
        // above 99 widen past two digits.
        long seconds = Math.Max(0, elapsed.Ticks / TimeSpan.TicksPerSecond);
        return string.Create(CultureInfo.InvariantCulture,
            $"{seconds / 3600:00}:{seconds % 3600 / 60:00}:{seconds % 60:00}");
    }
}
