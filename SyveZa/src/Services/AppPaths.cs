using System;
using System.IO;
using SyveZa.Core;

namespace SyveZa.Services;

/// <summary>
/// Where the app keeps its state: %LOCALAPPDATA%\JalneZa, moved there from the old
/// %LOCALAPPDATA%\SyveZa by <see cref="SettleDataDir"/> at startup, with the logs inside it.
/// </summary>
public static class AppPaths
{
    internal const string NewName = "JalneZa";
    internal const string OldName = "SyveZa";

    private static readonly DataDirSlot Slot = new(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NewName, OldName, new RealDataDirFs());

    /// <summary>
    /// Renames the old data folder to the new name unless another copy holds the single-instance
    /// lock or an older version runs. Called once, after the lock is taken and before anything
    /// reads <see cref="DataDir"/>.
    /// </summary>
    public static void SettleDataDir(bool holdsSingleInstance, bool legacyRunning) =>
        Slot.Settle(holdsSingleInstance, legacyRunning);

    /// <summary>The data folder, fixed for the run at its first use.</summary>
    public static string DataDir => Slot.Get();

    /// <summary>What the settle found, for the startup log; empty when there is nothing to say.</summary>
    public static string DataDirNote => Slot.Note;

    public static string LogsDir => Path.Combine(DataDir, "logs");

    /// <summary>The logs folder as shown to the user: no profile path in it.</summary>
    public static string LogsDirDisplay => @"%LOCALAPPDATA%\" + Slot.Name + @"\logs";

    /// <summary>
    /// Offline smoke (no network, canned screens, the self-test): on when JALNEZA_OFFLINE_SMOKE is
    /// "1" or "true". Read once per run.
    /// </summary>
    public static bool OfflineSmoke { get; } = IsOn(Environment.GetEnvironmentVariable(TelemetryProcessGate.OfflineSmokeVariable));

    private static bool IsOn(string? value)
    {
        var trimmed = value?.Trim();
        return trimmed == "1" || string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase);
    }
}
