using System;
using System.IO;

namespace SyveZa.Services;

/// <summary>The app's settings: settings.json in the data folder, loaded at first use.</summary>
internal static class AppSettings
{
    private static readonly Lazy<SettingsFile> Store =
        new(() => new SettingsFile(Path.Combine(AppPaths.DataDir, "settings.json"), true));

    public static string? GetString(string key) => Store.Value.GetString(key);

    public static void SetString(string key, string value) => Store.Value.SetString(key, value);

    public static void Remove(string key) => Store.Value.SetString(key, null);
}
