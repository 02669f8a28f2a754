namespace SyveZa.Core;

/// <summary>
/// Decides whether a tunnel that died unexpectedly may be redialed: a limited number of attempts per
/// hour, and no redial when the session did not stay up long enough.
/// </summary>
public sealed class AutoReconnectPolicy
{
    public const int MaxAttemptsPerWindow = 3;

    public static readonly TimeSpan MinStableUptime = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly List<DateTimeOffset> attempts = [];

    /// <summary>Recorded attempt timestamps, oldest first.</summary>
    public IReadOnlyList<DateTimeOffset> Attempts => attempts.AsReadOnly();

    /// <summary>
    /// Decide whether an unexpected death may schedule another connect.
    /// <paramref name="uptime"/> is how long the session survived; returns null when a reconnect is allowed.
    /// </summary>
    public AutoReconnectDenial? Verdict(TimeSpan uptime, DateTimeOffset now)
    {
        // The rate limit is checked first, so a short-lived session at the cap reports
        // RateLimited, not CrashLoop.
        if (AttemptsInWindow(now) >= MaxAttemptsPerWindow)
        {
            return AutoReconnectDenial.RateLimited;
        }

        if (uptime < MinStableUptime)
        {
            return AutoReconnectDenial.CrashLoop;
        }

        return null;
    }

    public int AttemptsInWindow(DateTimeOffset now)
    {
        var cutoff = now - Window;
        var count = 0;
        foreach (var a in attempts)
        {
            // Strict comparison: an attempt exactly one hour old no longer counts, matching the
            // pruning in RecordAttempt.
            if (a > cutoff)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The tunnel was stable — forget all recorded attempts.
    /// </summary>
    public void NoteStableSession(DateTimeOffset now) => attempts.Clear();

    public void RecordAttempt(DateTimeOffset now)
    {
        var cutoff = now - Window;
        // Keeps the list to the last hour only. With a one-hour Window, recording at 2:00 drops an
        // attempt stamped 1:00. Verdict never records, so only this method adds attempts.
        attempts.RemoveAll(a => a <= cutoff);
        attempts.Add(now);
    }

    public static string DenialWire(AutoReconnectDenial denial) => denial switch
    {
        AutoReconnectDenial.CrashLoop => "crash_loop",
        AutoReconnectDenial.RateLimited => "rate_limited",
        _ => throw new ArgumentOutOfRangeException(nameof(denial)),
    };
}
