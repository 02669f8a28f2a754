using System;
using System.IO;

namespace SyveZa.Services;

/// <summary>
/// Account data the old version left behind: when this run uses the new data folder and the old
/// one is still there (found under both names), the old folder's credential and subscription
/// snapshot are stale copies. They are removed at startup and at sign-out, so no sign-in outlives
/// the one the app shows.
/// </summary>
internal static class LegacyCleanup
{
    private static readonly string[] AccountFiles = ["auth.dat", "ns-sub-cache.dat"];

    public static void Run(string trigger)
    {
        var dataDir = AppPaths.DataDir;
        var parent = Path.GetDirectoryName(dataDir);
        if (string.IsNullOrEmpty(parent) || !string.Equals(Path.GetFileName(dataDir), AppPaths.NewName, StringComparison.Ordinal))
            return;
        var oldDir = Path.Combine(parent, AppPaths.OldName);
        if (!Directory.Exists(oldDir)) return;

        int removed = 0;
        foreach (var name in AccountFiles)
        {
            var path = Path.Combine(oldDir, name);
            try
            {
                if (!File.Exists(path)) continue;
                File.Delete(path);
                removed++;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"legacy: {name} in the old folder not removed ({trigger}, {ex.GetType().Name})");
            }
        }
        if (removed > 0) AppLog.Info($"legacy: removed {removed} stale account file(s) from the old folder ({trigger})");
    }
}
