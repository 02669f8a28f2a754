using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI.Xaml;
using SyveZa.Services;

namespace SyveZa;

/// <summary>
/// The app's language, read once at startup: the in-app choice when one is stored, else the
/// Windows display language (Chinese gives Simplified Chinese, anything else English), and its
/// text lookup over <see cref="Strings"/>.
/// </summary>
public sealed class Localization
{
    public enum AppLanguage { En, ZhHans }

    /// <summary>The in-app choice, "en" or "zh-Hans"; absent or "system" follows Windows, as
    /// ThemePrefs keeps "ns.theme".</summary>
    private const string ChoiceKey = "ns.language";

    public static Localization Instance { get; } = Load(AppSettings.GetString(ChoiceKey), CultureInfo.CurrentUICulture);

    private readonly Dictionary<string, string> _table;

    private Localization(AppLanguage? choice, AppLanguage current)
    {
        Choice = choice;
        Current = current;
        _table = current == AppLanguage.ZhHans ? Strings.ZhHans : Strings.En;
    }

    /// <summary>The language for a stored choice; none follows <paramref name="windows"/>.</summary>
    internal static Localization Load(string? stored, CultureInfo windows)
    {
        var choice = Parse(stored);
        return new(choice, choice ?? (windows.TwoLetterISOLanguageName == "zh" ? AppLanguage.ZhHans : AppLanguage.En));
    }

    /// <summary>The in-app choice this run started with; null while following Windows.</summary>
    public AppLanguage? Choice { get; }

    public AppLanguage Current { get; }

    /// <summary>The BCP-47 tag of the in-app choice; empty while following Windows.</summary>
    public string CodeForCurrent => Choice is { } choice ? Tag(choice) : "";

    /// <summary>The BCP-47 tag of a language.</summary>
    public static string Tag(AppLanguage language) => language == AppLanguage.ZhHans ? "zh-Hans" : "en";

    /// <summary>The stored choice, which applies from the next start; null follows Windows.</summary>
    public static AppLanguage? StoredChoice => Parse(AppSettings.GetString(ChoiceKey));

    /// <summary>Stores the choice for the next start; null follows Windows.</summary>
    public static void Choose(AppLanguage? choice) =>
        AppSettings.SetString(ChoiceKey, choice is { } c ? Tag(c) : "system");

    private static AppLanguage? Parse(string? stored) => stored switch
    {
        "en" => AppLanguage.En,
        "zh-Hans" => AppLanguage.ZhHans,
        _ => null,
    };

    /// <summary>The text for a key in the current language; the key itself when it has none.</summary>
    public static string T(string key) => Instance._table.TryGetValue(key, out var text) ? text : key;

    /// <summary>Tags a subtree with the app language, so text is shaped and fonts fall back for it.</summary>
    public static void ApplyTextLanguage(FrameworkElement element) => element.Language = Tag(Instance.Current);
}
