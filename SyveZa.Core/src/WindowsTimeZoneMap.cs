/*
 * Maps a Windows time zone id plus an optional territory to an IANA id by looking up (id,
 * territory) rows, falling back to the world row "001".
 */
using System;

namespace SyveZa.Core;

public static class WindowsTimeZoneMap
{
    public const string World = "001";
    public const string ChinaStandardTime = "China Standard Time";
    public const string RussianStandardTime = "Russian Standard Time";

    public static string? ToIana(string windowsId, string? territory)
    {
        ArgumentNullException.ThrowIfNull(windowsId);
        // Only two uppercase ASCII letters count as a territory, so "cn" is treated as absent.
        // China and Russian Standard Time then return null, as does China Standard Time with TW.
        var terr = IsTwoUpperAscii(territory) ? territory! : null;
        if ((string.Equals(windowsId, ChinaStandardTime, StringComparison.Ordinal) ||
             string.Equals(windowsId, RussianStandardTime, StringComparison.Ordinal))
            && terr is null)
            return null;
        if (string.Equals(windowsId, ChinaStandardTime, StringComparison.Ordinal) &&
            string.Equals(terr, "TW", StringComparison.Ordinal))
            return null;
        if (terr is not null && WindowsTimeZoneTable.Rows.TryGetValue((windowsId, terr), out var iana))
            return iana;
        return WindowsTimeZoneTable.Rows.TryGetValue((windowsId, World), out iana) ? iana : null;
    }

    private static bool IsTwoUpperAscii(string? s) =>
        s is { Length: 2 } && s[0] is >= 'A' and <= 'Z' && s[1] is >= 'A' and <= 'Z';
}
