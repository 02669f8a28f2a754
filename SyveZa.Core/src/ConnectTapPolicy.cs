/*
 * Maps a connect tap and the current state to one action, checked in a fixed priority order.
 */
namespace SyveZa.Core;

public static class ConnectTapPolicy
{
    public enum Action { Absorb, Cancel, Busy, Connect }
    public static readonly double AbsorbWindowSeconds = 0.7;
    public static Action Decide(bool serving, bool connecting, bool busy, double? sinceLastTapSeconds)
    {
        // Repeat taps under 0.7 s are absorbed, e.g. 0.5 gives Absorb, while 0.7, negative or null
        // fall through.
        if (sinceLastTapSeconds is { } s && s >= 0 && s < AbsorbWindowSeconds) return Action.Absorb;
        if (serving || connecting) return Action.Cancel;
        if (busy) return Action.Busy;
        return Action.Connect;
    }
}
