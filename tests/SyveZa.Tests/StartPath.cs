using System.Runtime.CompilerServices;
using SyveZa.Services;

namespace SyveZa.Tests;

/// <summary>
/// What Program.Main does before anything reads the data folder, done once for the test run: the
/// local app data folder is a fresh temp folder holding only the old-named data folder, and the data
/// folder is settled with this process holding the single-instance lock.
/// </summary>
internal static class StartPath
{
    internal static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Settle()
    {
        Root = Path.Combine(Path.GetTempPath(), "syveza-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "SyveZa"));
        File.WriteAllText(Path.Combine(Root, "SyveZa", "auth.dat"), "old credential");
        // LocalApplicationData on Linux.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppPaths.SettleDataDir(holdsSingleInstance: true, legacyRunning: false);
    }
}
