using System;
using SyveZa.Core;

namespace SyveZa.Services;

/// <summary>
/// The main window's first placement: the default size scaled to the screen's DPI, each
/// dimension capped to 92% of the work area, centred in it. Pure arithmetic, so the self-test
/// runs the same numbers the window does.
/// </summary>
internal static class WindowSizing
{
    /// <summary>A rectangle in physical pixels; prints as "X,Y WxH".</summary>
    public readonly record struct Rect(int X, int Y, int Width, int Height)
    {
        public override string ToString() => FormattableString.Invariant($"{X},{Y} {Width}x{Height}");
    }

    // The design size the log line reports as wanted, in effective (96-DPI) pixels.
    internal const int DefaultWidth = 1280;
    internal const int DefaultHeight = 800;

    /// <summary>The DPI to compute with; an unreadable 0 counts as 96.</summary>
    public static uint EffectiveDpi(uint dpi) => WindowMinimum.EffectiveDpi(dpi);

    /// <summary>
    /// The rectangle to ask for, or null when the work area is empty and the window should stay
    /// where the system put it. At 144 DPI on a 1920x1032 area, 1280x800 becomes 1920x1200, capped
    /// to 1766x949, at 77,41.
    /// </summary>
    public static Rect? Compute(uint dpi, Rect work, int defaultWidth, int defaultHeight)
    {
        if (work.Width <= 0 || work.Height <= 0) return null;
        var width = Math.Min(WindowMinimum.ToPhysical(defaultWidth, dpi),
            (long)work.Width * WindowMinimum.MaxPercentOfWorkArea / 100);
        var height = Math.Min(WindowMinimum.ToPhysical(defaultHeight, dpi),
            (long)work.Height * WindowMinimum.MaxPercentOfWorkArea / 100);
        // Integer halves: a spare 59 px puts 29 above and 30 below.
        return new Rect(
            (int)(work.X + (work.Width - width) / 2),
            (int)(work.Y + (work.Height - height) / 2),
            (int)width,
            (int)height);
    }

    /// <summary>The placement line the window logs: what it was given, what it asked for, and the
    /// bounds it has afterwards.</summary>
    public static string LogLine(uint dpi, Rect work, Rect? target, Rect now)
    {
        var effective = EffectiveDpi(dpi);
        var dpiText = dpi == 0
            ? FormattableString.Invariant($"dpi 0 (unreadable, using {effective})")
            : FormattableString.Invariant($"dpi {dpi}");
        var wanted = FormattableString.Invariant(
            $"{WindowMinimum.ToPhysical(DefaultWidth, dpi)}x{WindowMinimum.ToPhysical(DefaultHeight, dpi)}");
        var placed = target is { } t ? "set " + t : "not moved (empty work area)";
        return FormattableString.Invariant(
            $"window: {dpiText}, scale {effective * 100 / WindowMinimum.BaseDpi}%, work area {work}, wanted {wanted}, {placed}, now {now}");
    }
}
