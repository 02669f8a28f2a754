/*
 * Groups server names into regions by the logical name that NodeName.LogicalName derives, and
 * drops names for which it returns null. Groups come out in the order their first member appears.
 * Each group picks one representative member by a fixed protocol preference. IndexOf maps a server
 * id to its group through the same logical name, so any member of a group finds that group.
 */
namespace SyveZa.Core;

public sealed record RegionGroup(
    string Logical,
    string Representative,
    IReadOnlyList<string> Members);

public static class RegionGroups
{
    public static IReadOnlyList<RegionGroup> Build(IReadOnlyList<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // The order list records when each logical name is first seen, so the output follows input
        // order rather than the dictionary's enumeration order.
        var order = new List<string>();
        var members = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            var logical = NodeName.LogicalName(name);
            if (logical is null) continue;
            if (!members.TryGetValue(logical, out var list))
            {
                list = new List<string>();
                members[logical] = list;
                order.Add(logical);
            }
            list.Add(name);
        }
        var groups = new List<RegionGroup>(order.Count);
        foreach (var logical in order)
        {
            var list = members[logical];
            groups.Add(new RegionGroup(logical, Representative(list), list.AsReadOnly()));
        }
        return groups;
    }

    public static int IndexOf(IReadOnlyList<RegionGroup> groups, string serverId)
    {
        ArgumentNullException.ThrowIfNull(groups);
        var logical = NodeName.LogicalName(serverId);
        if (logical is null) return -1;
        for (var i = 0; i < groups.Count; i++)
            if (string.Equals(groups[i].Logical, logical, StringComparison.Ordinal))
                return i;
        return -1;
    }

    static string Representative(List<string> list)
    {
        // Preference is checked rail by rail, not member by member: if one member parses with
        // Proto "CDN" and a later one with "REALITY", the REALITY member wins because REALITY
        // comes earlier in RepresentativeOrder.
        foreach (var rail in RepresentativeOrder)
        {
            foreach (var m in list)
            {
                var p = NodeName.Parse(m);
                if (string.Equals(p?.Proto, rail, StringComparison.Ordinal))
                    return m;
            }
        }
        // Names that fail to parse or match no listed rail fall through to the first member; the
        // list is never empty because Build creates it only when adding a name.
        return list[0];
    }

    static readonly string[] RepresentativeOrder = ["HY2", "REALITY", "Naive", "CDN"];
}
