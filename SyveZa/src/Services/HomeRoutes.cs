using System;
using System.Linq;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Services;

/// One-shot jumps from a nav host to HomePage's sections. The event fires once per request.
internal static class HomeRoutes
{
    public static event Action<HomeRoute>? Requested;

    /// <summary>
    /// With no subscriber the request is dropped. Handlers run synchronously on the caller's
    /// thread.
    /// </summary>
    public static void Request(HomeRoute route) => Requested?.Invoke(route);
}

/// L10n-keyed helpers shared by every Home-family page (server names, cities).
internal static class HomeText
{
    /// Returns the translated copy, or null if the key is untranslated in the active language
    /// (the caller then keeps its server-supplied default).
    public static string? CopyOrNull(string key)
    {
        string t = Localization.T(key);
        // A result equal to the key counts as untranslated, so a translation identical to its key
        // also yields null.
        return string.Equals(t, key, StringComparison.Ordinal) ? null : t;
    }

    /// Localised name for a node; falls back to the API strings when none is translated.
    public static string ServerName(ServerInfo s) => ServerDisplay.Name(s.Name, s.Badge, CopyOrNull);

    /// City shown under a node.
    public static string ServerCity(ServerInfo s) => ServerDisplay.City(s.Name, CopyOrNull);
}
