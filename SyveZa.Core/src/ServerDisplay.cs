/*
 * Splits a server name into a logical base name, a stem and a trailing digit run, then builds
 * localisation keys from the stem. Name and City look those keys up and fall back to the raw parts
 * when no translation comes back.
 */
namespace SyveZa.Core;

public static class ServerDisplay
{
    public const string BadgeNewKey = "server.badge.new";

    public readonly record struct Parts(
        string BaseName,
        string Stem,
        string Seq,
        string NameKey,
        string CityKey);

    public static Parts Split(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var baseName = NodeName.LogicalName(name) ?? name;
        var i = baseName.Length;
        while (i > 0 && baseName[i - 1] is >= '0' and <= '9') i--;
        // An all-digit or empty base name leaves i at 0, so it has no Seq and the whole base name
        // is the stem.
        var hasSeq = i > 0 && i < baseName.Length;
        var stem = hasSeq ? baseName[..i] : baseName;
        // For "New York3" the slug is "new_york", giving keys "server.name.new_york" and
        // "server.city.new_york".
        var slug = stem.ToLowerInvariant().Replace(' ', '_');
        return new Parts(baseName, stem, hasSeq ? baseName[i..] : string.Empty,
            "server.name." + slug, "server.city." + slug);
    }

    public static string Name(string name, string? badge, Func<string, string?> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        var parts = Split(name);
        var text = (lookup(parts.NameKey) ?? parts.Stem) + parts.Seq;
        // The suffix is added only for the exact badge "new"; a missing badge translation appends
        // nothing.
        return string.Equals(badge, "new", StringComparison.Ordinal)
            ? text + (lookup(BadgeNewKey) ?? string.Empty)
            : text;
    }

    public static string City(string name, Func<string, string?> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        var parts = Split(name);
        return lookup(parts.CityKey) ?? parts.BaseName;
    }
}
