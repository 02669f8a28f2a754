/*
 * Picks the first server whose Name equals id under ordinal comparison, falling back to the
 * selected server when none matches.
 */
namespace SyveZa.Core;

public static class ConnectRetargetPolicy
{
    public static PlanServer Resolve(string id, IReadOnlyList<PlanServer> servers, PlanServer selected)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(servers);
        foreach (var s in servers) if (string.Equals(s.Name, id, StringComparison.Ordinal)) return s;
        return selected;
    }
}
