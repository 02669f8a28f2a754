using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI.Xaml;
using SyveZa.Services;

namespace SyveZa;

/// <summary>
/// The app's language, taken from the Windows display language at startup (Chinese gives
/// Simplified Chinese, anything else English), and its text lookup over <see cref="Strings"/>.
/// </summary>
public sealed class Localization
{
    public enum AppLanguage { En, ZhHans }

    public static Localization Instance { get; } = new(
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? AppLanguage.ZhHans : AppLanguage.En);

    private readonly Dictionary<string, string> _table;

    private Localization(AppLanguage current)
    {
        Current = current;
        _table = current == AppLanguage.ZhHans ? Strings.ZhHans : Strings.En;
    }

    public AppLanguage Current { get; }

    /// <summary>The BCP-47 tag of <see cref="Current"/>.</summary>
    public string CodeForCurrent => Current == AppLanguage.ZhHans ? "zh-Hans" : "en";

    /// <summary>The text for a key in the current language; the key itself when it has none.</summary>
    public static string T(string key) => Instance._table.TryGetValue(key, out var text) ? text : key;

    /// <summary>Tags a subtree with the app language, so text is shaped and fonts fall back for it.</summary>
    public static void ApplyTextLanguage(FrameworkElement element) => element.Language = Instance.CodeForCurrent;
}
