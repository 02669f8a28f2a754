namespace SyveZa.Core;


/// <summary>One listed device's display columns and which client app it runs:
/// how every device row, the count readout and the sign-out line are drawn.</summary>
public static class DeviceText
{
    /// <summary>Shown when there is nothing to show: no label, no client name,
    /// or no list at all.</summary>
    public const string Placeholder = "—";

    // Anything later than this is treated as "not recorded" rather than
    // converted, so out-of-range wire values never throw.
    private const long MaxUnix = 32_503_680_000L; // 3000-01-01 00:00:00 UTC

    /// <summary>Which client app a User-Agent names. A device label, when
    /// present, wins and is returned as the model. A User-Agent that names
    /// none of the known platforms is returned as its first 40 text elements,
    /// truncated on Unicode text elements so an emoji is never split; one that
    /// names this app but no known platform reads as unknown.</summary>
    public static (DeviceKind Kind, string Model) Name(string? deviceLabel, string? ua)
    {
        if (!string.IsNullOrEmpty(deviceLabel)) return (DeviceKind.Label, deviceLabel);
        if (string.IsNullOrEmpty(ua)) return (DeviceKind.Unknown, "");
        // Empty segments are dropped, so a User-Agent that starts with "/" still yields a
        // platform, and one made only of slashes falls back to the whole string.
        var slash = ua.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The "SyveZa-" prefix is removed case-sensitively before lowercasing, so
        // "SyveZa-macOS/2.1" gives "macos".
        var plat = (slash.Length > 0 ? slash[0] : ua)
            .Replace("SyveZa-", "", StringComparison.Ordinal).ToLowerInvariant();
        return plat switch
        {
            "mac" or "macos" => (DeviceKind.Mac, ""),
            "windows" => (DeviceKind.Windows, ""),
            "android" => (DeviceKind.Android, ""),
            "ios" => (DeviceKind.Ios, ""),
            _ => IsWindowsArch(plat) ? (DeviceKind.Windows, "")
                // Our own app with an unrecognized platform is never shown
                // as the raw string.
                : ua.Contains("SyveZa", StringComparison.Ordinal)
                    ? (DeviceKind.Unknown, "")
                    : (DeviceKind.Raw, Prefix(ua, 40)),
        };
    }

    /// <summary>The app version a User-Agent names (the text after the first
    /// "/"), or null. A tail that still names the app carries no real
    /// version, so it contributes none.</summary>
    public static string? AppVersion(string? ua)
    {
        var slash = ua?.IndexOf('/', StringComparison.Ordinal) ?? -1;
        // A "/" as the last character gives null rather than an empty version. ua is non-null here
        // because slash is only ≥ 0 when ua exists.
        var version = slash >= 0 && slash != ua!.Length - 1 ? ua[(slash + 1)..] : null;
        return version is not null && version.Contains("SyveZa",
            StringComparison.Ordinal)
            ? null
            : version;
    }

    /// <summary>Unix seconds → "when did this device last connect": local wall
    /// clock, year shown only when it differs from the current one, seconds
    /// dropped. A value that is 0, negative, or past <see cref="MaxUnix"/>
    /// reads as the placeholder.</summary>
    public static string When(long unixSeconds, DateTimeOffset now,
        TimeZoneInfo zone, bool zh)
    {
        ArgumentNullException.ThrowIfNull(zone);
        if (unixSeconds <= 0 || unixSeconds > MaxUnix) return Placeholder;
        var local = TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeSeconds(unixSeconds), zone);
        // Both moments are compared in the display zone, so the year shown is the local one even
        // on New Year's Eve in UTC.
        var sameYear =
            local.Year == TimeZoneInfo.ConvertTime(now, zone).Year;
        var format = zh
            ? sameYear ? "M月d日 HH:mm" : "yyyy年M月d日 HH:mm"
            : sameYear ? "MMM d, HH:mm" : "MMM d, yyyy, HH:mm";
        // With the invariant culture, "MMM" is always the English abbreviated month. The zh
        // patterns carry their 年/月/日 characters as literals.
        return local.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The row's small secondary line: app version joined with the
    /// last-connect time by "·", or the time alone.</summary>
    public static string Subtitle(string? version, string when) =>
        version is not null ? $"{version} · {when}" : when;

    /// <summary>The count line: "{n} {of} {max}" when the device list has
    /// answered and a limit is known, the placeholder otherwise.</summary>
    public static string CountValue(int? listCount, int maxDevices, string ofWord) =>
        listCount is { } n and >= 0 && maxDevices > 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{n} {ofWord} {maxDevices}")
            : Placeholder;

    private static string Prefix(string s, int max)
    {
        // Text-element segmentation keeps combined characters whole.
        var info = new System.Globalization.StringInfo(s);
        // A 45-element string becomes its first 40 text elements. A flag emoji made of two code
        // points counts as one element.
        return info.LengthInTextElements <= max
            ? s
            : info.SubstringByTextElements(0, max);
    }

    /// <summary>A Windows client that reports its architecture next to the
    /// platform name ("windows-arm64", "windows-x86").</summary>
    private static bool IsWindowsArch(string plat) =>
        plat.StartsWith("windows-", StringComparison.Ordinal) &&
        plat[8..] is "arm64" or "x86";
}
