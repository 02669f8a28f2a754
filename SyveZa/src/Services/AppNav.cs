using System;

namespace SyveZa.Services;

/// One-shot jumps to the settings tab, optionally to one of its sections. The nav host shows the
/// tab; the settings page takes the section when it loads.
internal static class AppNav
{
    public static event Action? SettingsRequested;

    // The section the next settings page scrolls to ("devices"), taken once.
    private static string? s_section;

    /// <summary>
    /// With no subscriber the tab is not shown, but the section still waits for the next settings
    /// page. Handlers run synchronously on the caller's thread.
    /// </summary>
    public static void OpenSettings(string section)
    {
        s_section = section;
        SettingsRequested?.Invoke();
    }

    /// <summary>The requested section, or null; cleared by the read.</summary>
    internal static string? TakeSection()
    {
        var section = s_section;
        s_section = null;
        return section;
    }
}
