/*
 * Hands out a bounded series of retry delays (5, 10, 20, 30, then 45 seconds) through NextDelay,
 * one per call, while the current time is within 120 seconds of sign-in; Reset starts the series
 * over.
 */
using System;
using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>
/// Bounded retry schedule for a transient setup failure shortly after sign-in.
/// </summary>
public sealed class ProvisioningRetryPolicy
{
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(120);

    public static IReadOnlyList<TimeSpan> Schedule { get; } = Array.AsReadOnly(new[]
    {
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(45),
    });

    public static int MaxRetries => Schedule.Count;
    public static TimeSpan Spacing => Schedule[0];

    public int Used { get; private set; }

    public void Reset() => Used = 0;

    public static bool IsWithinWindow(DateTimeOffset? signedInAt, DateTimeOffset now)
    {
        if (signedInAt is not { } start) return false;
        // Inclusive: exactly 120 seconds after sign-in still counts.
        return now - start <= Window;
    }

    /// <summary>
    /// Returns null, meaning stop, when there is no sign-in time, the window has passed or all five
    /// delays are used. For example, the third call returns 20 seconds and leaves Used at 3.
    /// </summary>
    public TimeSpan? NextDelay(DateTimeOffset? signedInAt, DateTimeOffset now)
    {
        if (signedInAt is not { } start) return null;
        if (now - start > Window) return null;
        if (Used >= MaxRetries) return null;
        var d = Schedule[Used];
        Used++;
        return d;
    }
}
