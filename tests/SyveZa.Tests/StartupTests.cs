/*
 * Checks startup decisions: the data folder rename under the single-instance lock, the stored
 * language against the Windows culture, and recovery from a corrupt settings file. The DataDirSlot
 * test uses its own temporary root and a real file system. The other tests share StartPath.Root,
 * whose state was settled before they run.
 */
using System.Globalization;
using System.Text.Json;
using SyveZa.Services;
using AppLanguage = SyveZa.Localization.AppLanguage;

namespace SyveZa.Tests;

public class StartupTests
{
    [Fact]
    public void SettleRenamesTheOldDataFolder()
    {
        // StartPath settled a root holding only the old folder, with the lock held.
        Assert.Equal(Path.Combine(StartPath.Root, "JalneZa"), AppPaths.DataDir);
        // After the rename, only the new folder name remains under the root.
        Assert.False(Directory.Exists(Path.Combine(StartPath.Root, "SyveZa")));
        Assert.Equal("app: data dir renamed (attempts 1), using the new folder", AppPaths.DataDirNote);
    }

    [Fact]
    public void StoredLanguageChoiceDecidesOverTheWindowsCulture()
    {
        // The stored code wins even though the culture passed in is en-US.
        var chosen = Localization.Load("zh-Hans", new CultureInfo("en-US"));
        Assert.Equal(AppLanguage.ZhHans, chosen.Current);
        Assert.Equal("zh-Hans", chosen.CodeForCurrent);

        // None stored, or "system", follows the culture and leaves the language override empty.
        var following = Localization.Load(null, new CultureInfo("zh-CN"));
        Assert.Equal(AppLanguage.ZhHans, following.Current);
        // An empty CodeForCurrent means no override is stored, so the culture keeps deciding.
        Assert.Equal("", following.CodeForCurrent);
        Assert.Equal(AppLanguage.En, Localization.Load("system", new CultureInfo("en-US")).Current);
    }

    [Fact]
    public void SettleLeavesTheOldFolderWhileAnotherCopyHoldsTheLock()
    {
        // A fresh GUID-named root keeps this test's folders apart from other runs and from the
        // shared root.
        var root = Path.Combine(Path.GetTempPath(), "syveza-slot-" + Guid.NewGuid().ToString("N"));
        var oldDir = Path.Combine(root, "SyveZa");
        Directory.CreateDirectory(oldDir);
        File.WriteAllText(Path.Combine(oldDir, "auth.dat"), "x");
        // Only the old folder exists here, holding one file.
        var slot = new DataDirSlot(root, "JalneZa", "SyveZa", new RealDataDirFs());
        // Without the single-instance lock the rename is skipped, even though no old version is
        // running. The old folder stays and is used.
        slot.Settle(holdsSingleInstance: false, legacyRunning: false);
        Assert.True(Directory.Exists(oldDir));
        Assert.Equal(oldDir, slot.Get());
        Assert.Equal("app: data dir not renamed (skipped: single instance), using the old folder", slot.Note);
    }

    [Fact]
    public void CorruptSettingsReadAsEmptyAndTheNextWriteReplacesThem()
    {
        // A file of its own: AppSettings is loaded once per run, and other tests use it too.
        var path = Path.Combine(StartPath.Root, "corrupt-settings.json");
        // The file is deliberately unparsable.
        File.WriteAllText(path, "this is not json {{{");
        var settings = new SettingsFile(path, true);
        // Unreadable content behaves as an empty store, so any key reads as null.
        Assert.Null(settings.GetString("a"));
        settings.SetString("x", "1");
        // Parsing and re-serialising strip formatting. The comparison then shows that the file
        // holds only the new key, with nothing kept from the corrupt text.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        Assert.Equal("{\"x\":\"1\"}", JsonSerializer.Serialize(doc.RootElement));
    }

    [Fact]
    public void StartupStopsOnlyWhenAnotherCopyHoldsOrGuardsTheLock()
    {
        // The first verdict value means startup continues and the second means the outcome is
        // logged.
        Assert.Equal(new InstanceVerdict(true, false), InstanceCheck.ShouldContinue(SingleInstanceOpen.NewlyCreated));
        Assert.Equal(new InstanceVerdict(false, false), InstanceCheck.ShouldContinue(SingleInstanceOpen.ExistingFound));
        // Denied access is treated like an existing copy, so startup stops.
        Assert.Equal(new InstanceVerdict(false, false), InstanceCheck.ShouldContinue(SingleInstanceOpen.AccessDenied));
        // A check that failed outright lets the user in, without the lock, and is logged.
        Assert.Equal(new InstanceVerdict(true, true), InstanceCheck.ShouldContinue(SingleInstanceOpen.Failed));
        Assert.True(InstanceCheck.HoldsInstance(SingleInstanceOpen.NewlyCreated));
        // Only a newly created lock counts as held. A failed check continues but holds nothing.
        Assert.False(InstanceCheck.HoldsInstance(SingleInstanceOpen.Failed));
    }

    [Fact]
    public void OldVersionCountsAsRunningUnlessItsMutexIsAbsent()
    {
        // Every outcome except NotFound counts the old version as running. Only Failed is also
        // logged.
        Assert.Equal(new LegacyVerdict(true, false), InstanceCheck.LegacyRunning(LegacyMutexProbe.Opened));
        Assert.Equal(new LegacyVerdict(false, false), InstanceCheck.LegacyRunning(LegacyMutexProbe.NotFound));
        Assert.Equal(new LegacyVerdict(true, false), InstanceCheck.LegacyRunning(LegacyMutexProbe.AccessDenied));
        Assert.Equal(new LegacyVerdict(true, true), InstanceCheck.LegacyRunning(LegacyMutexProbe.Failed));
    }
}
