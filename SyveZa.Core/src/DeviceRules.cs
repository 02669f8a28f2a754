/*
 * Pure checks that decide when to refetch the device list, whether a device id is this machine,
 * and which list controls to show.
 */
namespace SyveZa.Core;

/// Device-list throttle and identity rules.
public static class DeviceRules
{
    public const int ThrottleSeconds = 60;

    public static bool ShouldFetch(bool signedIn, bool force, long lastLoadUnix, long nowUnix)
    {
        if (!signedIn) return false;
        // A missing timestamp or a clock that went backwards fetches at once. With last 1000, now
        // 1059 waits and 1060 fetches.
        if (force || lastLoadUnix <= 0 || nowUnix < lastLoadUnix) return true;
        return nowUnix - lastLoadUnix >= ThrottleSeconds;
    }

    public static bool IsMachineId(string id)
    {
        // Requires exactly 32 lowercase hex characters; uppercase fails.
        if (id is null || id.Length != 32) return false;
        foreach (char c in id)
        {
            bool hex =
                c is >= '0' and <= '9'
                or >= 'a' and <= 'f';
            if (!hex) return false;
        }
        return true;
    }

    public static bool IsCurrent(string fingerprint, string deviceId) =>
        IsMachineId(deviceId) && string.Equals(fingerprint, deviceId, StringComparison.Ordinal);

    public static bool ShowResetAll(int count) => count > 1;

    /// <summary>
    /// The free tier shows the section only with more than one device.
    /// </summary>
    public static bool ShowSection(bool signedIn, bool freeTier, int count) =>
        signedIn && (!freeTier || count > 1);
}
