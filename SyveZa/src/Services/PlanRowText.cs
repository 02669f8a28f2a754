using System;
using System.Collections.Generic;
using System.Globalization;
using SyveZa.Core;
using AppLanguage = SyveZa.Localization.AppLanguage;

namespace SyveZa.Services;

/// <summary>
/// The settings page's plan line: the plan's name and its expiry date, or only the date when the
/// plan has no known name. Lifetime and free plans never expire, so they show their name alone.
/// </summary>
internal static class PlanRowText
{
    /// <summary>
    /// <paramref name="expires"/> is shown as given (local wall clock). In grace the line uses the
    /// "expired" wording. English: "Monthly · expires Jan 5, 2027"; Chinese: "月付 · 2027年1月5日到期".
    /// </summary>
    public static string Line(string? planType, DateTime expires, bool grace, AppLanguage lang)
    {
        var table = lang == AppLanguage.ZhHans ? Strings.ZhHans : Strings.En;
        var nameKey = PlanNames.NameKey(planType);
        var name = nameKey is null ? null : Text(table, nameKey);
        if (nameKey is "plans.lifetime" or "plans.free") return name!;

        var date = lang == AppLanguage.ZhHans
            ? expires.ToString("yyyy年M月d日", CultureInfo.InvariantCulture)
            : expires.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        return name is null
            ? string.Format(CultureInfo.InvariantCulture,
                Text(table, grace ? "settings.plan.expired_only" : "settings.plan.expires_only"), date)
            : string.Format(CultureInfo.InvariantCulture,
                Text(table, grace ? "settings.plan.expired" : "settings.plan.expires"), name, date);
    }

    // Like Localization.T: an untranslated key stands for itself.
    private static string Text(Dictionary<string, string> table, string key)
        => table.TryGetValue(key, out var text) ? text : key;
}
