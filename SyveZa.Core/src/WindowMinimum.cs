using System;

namespace SyveZa.Core;

/// <summary>The window's floor as two independent requirements, one per dimension.</summary>
public readonly record struct WindowMinimumSize(int Width, int Height);

/// <summary>
/// The window's physical floor per display scale, from the 800x540 design size,
/// capped to the usable work area.
/// </summary>
public static class WindowMinimum
{
    /// <summary>The one visual floor, effective (96-DPI) pixels.</summary>
    public const int MinWidth = 800;
    public const int MinHeight = 540;

    /// <summary>A window can't be floored past the screen's usable area.</summary>
    public const int MaxPercentOfWorkArea = 92;

    /// <summary>The base DPI: physical = effective x dpi / 96. A zero reading means no answer and falls back to this.</summary>
    public const uint BaseDpi = 96;

    /// <summary>The DPI to compute with; zero falls back to the base.</summary>
    public static uint EffectiveDpi(uint dpi) => dpi == 0 ? BaseDpi : dpi;

    /// <summary>One floor dimension at <paramref name="dpi"/>, rounded to the nearest pixel, in 64 bits; the caller clamps.</summary>
    public static long ToPhysical(int effective, uint dpi)
        => ((long)effective * EffectiveDpi(dpi) + BaseDpi / 2) / BaseDpi;

    /// <summary>Each dimension independently clamped to the work-area cap (each only when its extent is positive).</summary>
    public static WindowMinimumSize Compute(uint dpi, int workWidth, int workHeight)
    {
        // At 144 DPI: (800 × 144 + 48) / 96 = 1200. At 120 DPI the height is (540 × 120 + 48) / 96
        // = 675, with the .5 dropped by integer division.
        var width = ToPhysical(MinWidth, dpi);
        var height = ToPhysical(MinHeight, dpi);
        // A zero or negative work extent leaves that dimension uncapped. A 1000-pixel-wide work
        // area caps the width at 1000 × 92 / 100 = 920, whatever the DPI.
        if (workWidth > 0) width = Math.Min(width, (long)workWidth * MaxPercentOfWorkArea / 100);
        if (workHeight > 0) height = Math.Min(height, (long)workHeight * MaxPercentOfWorkArea / 100);
        return new WindowMinimumSize((int)width, (int)height);
    }

    /// <summary>The one floor-line format.</summary>
    public static string LogLine(uint dpi, WindowMinimumSize min)
        => FormattableString.Invariant($"window: minimum {min.Width}x{min.Height}, dpi {dpi}");
}
