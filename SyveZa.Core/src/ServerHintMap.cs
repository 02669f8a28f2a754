/*
 * Maps wire-level server info and hints into plan records. It derives the rail from the protocol,
 * network and naive host fields, and the probe port from that rail.
 */
using SyveZa.Models;

namespace SyveZa.Core;

public static class ServerHintMap
{
    public static PlanServerHint? ToPlan(ServerHint? hint)
        => hint is null ? null
        : new PlanServerHint(hint.Health, hint.Asof, hint.Load is long l ? (int?)Math.Clamp(l, int.MinValue, int.MaxValue) : null);

    public static PlanServer ToPlanServer(ServerInfo s)
    {
        ArgumentNullException.ThrowIfNull(s);
        var rail = AutoRoutePolicy.RailFromWire(s.Protocol, s.Network, s.NaiveHost);
        var server = new PlanServer(
            s.Name, rail, s.Host, s.Port, s.Port,
            NodeName.LogicalName(s.Name) ?? s.Name,
            ToPlan(s.Hint));
        // The record is built first so RailOf can read it, then ProbePort is replaced with the
        // port that AutoRoutePolicy derives for that rail.
        return server with { ProbePort = AutoRoutePolicy.ProbePort(AutoRoutePolicy.RailOf(server), s.Port) };
    }
}
