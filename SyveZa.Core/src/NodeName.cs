using System.Collections.Frozen;
using System.Text.RegularExpressions;

namespace SyveZa.Core;

/// <summary>
/// Display and matching helpers for Hiddify "connected outbound" names. They look
/// like <c>HK；BWG202p1209201 -CDN</c>: a region label, a node, then a suffix
/// naming the protocol layered on top. Pure string work, independent of the
/// connection manager and the UI.
/// </summary>
public static partial class NodeName
{
    /// <summary>
    /// Sentinel values the connection manager's group selector reports while no real node is
    /// connected. None of them is a node, so all three are treated the same.
    /// <c>?</c> is the no-selection default; <c>(pre-existing-tunnel)</c> is what it
    /// reports after adopting a tunnel it had no part in creating.
    /// </summary>
    public static IReadOnlySet<string> NoNode { get; } = FrozenSet.ToFrozenSet(
        ["", "?", "(pre-existing-tunnel)"], StringComparer.Ordinal);

    /// <summary>
    /// Null counts as no node, like the sentinels. The match is ordinal, so only exact sentinel
    /// spellings are caught.
    /// </summary>
    public static bool IsNoNode(string? name) => name is null || NoNode.Contains(name);

    // Hiddify appends "-rNNN" to a URLTest child. It says nothing about which protocol is
    // active, so it is stripped before matching.
    [GeneratedRegex(@"-r[0-9]{9,}")]
    private static partial Regex HealSegment();

    /// <summary>
    /// Protocol suffixes Hiddify appends to a node name.
    /// </summary>
    public static IReadOnlyList<string> SuffixProtos { get; } = ["CDN", "HY2", "Naive"];

    /// <summary>
    /// Strips Hiddify's healing segment and splits the name for matching:
    /// <c>HK；BWG202p1209201 -CDN</c> becomes <c>(HK；BWG202p1209201 , CDN)</c>.
    /// </summary>
    /// <remarks>
    /// Healing runs first so that a healed name still resolves to a known protocol.
    /// <c>null</c> means the name names no node.
    /// </remarks>
    public static (string Logical, string Proto)? Parse(string? name)
    {
        if (IsNoNode(name)) return null;

        // The check above rules out null here. Healing runs before the suffix test:
        // "HK-r123456789-CDN" becomes "HK-CDN", then ("HK", "CDN"). A name made only of healing
        // segments ends up empty and yields null below.
        var s = StripHeal(name!);

        // "base-PROTO" with a dash. A name that is nothing but the suffix has no base and
        // is not split.
        foreach (var p in SuffixProtos)
        {
            var suffix = "-" + p;
            // The length test keeps a bare "-CDN" from splitting into an empty base. It falls
            // through as ("-CDN", "REALITY"). The suffix match is case-sensitive, so "-cdn" is not
            // split.
            if (s.EndsWith(suffix, StringComparison.Ordinal) && s.Length > suffix.Length)
                return (s[..^suffix.Length], p);
        }

        // A sentinel group output is already filtered above. Anything else still to hand is
        // treated as REALITY.
        return s.Length > 0 ? (s, "REALITY") : null;
    }

    /// <summary>
    /// The node before its protocol suffix: <c>HK；BWG202p1209201 -CDN</c> becomes
    /// <c>HK；BWG202p1209201 </c>. <c>null</c> when the name does not name a node at all.
    /// </summary>
    public static string? LogicalName(string? name) => Parse(name)?.Logical;

    /// <summary>
    /// Removes every Hiddify healing segment from the node's name.
    /// </summary>
    /// <remarks>
    /// Not to be confused with <see cref="ApproxPriceText.Bare"/>, which strips a price
    /// prefix.
    /// </remarks>
    public static string StripHeal(string name) => HealSegment().Replace(name ?? "", "");
}
