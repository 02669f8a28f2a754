namespace SyveZa.Services;

/// <summary>A Windows session switch, as SystemEvents.SessionSwitch reports it.</summary>
public enum SessionChange
{
    ConsoleConnect,
    ConsoleDisconnect,
    RemoteConnect,
    RemoteDisconnect,
    Logon,
    Logoff,
    Lock,
    Unlock,
    RemoteControl,
    Unknown,
}

/// <summary>What the tunnel does about one session switch.</summary>
public enum SessionSwitchAction
{
    None,
    SessionAway,
    Reconnect,
}

/// <summary>The session's away state after the switch, and the action to take.</summary>
public readonly record struct SessionSwitchVerdict(bool Away, SessionSwitchAction Action);

/// <summary>
/// The host serves only the console session. A session that leaves the console (another user at
/// the console, Remote Desktop, logoff) ends the tunnel once; coming back to the console asks the
/// host link to start again. Lock and unlock keep the session at the console and change nothing.
/// </summary>
public static class SessionSwitchPolicy
{
    public static SessionSwitchVerdict Decide(SessionChange change, bool away) => change switch
    {
        SessionChange.ConsoleDisconnect or SessionChange.RemoteConnect or SessionChange.RemoteDisconnect
            or SessionChange.Logoff => new(true, away ? SessionSwitchAction.None : SessionSwitchAction.SessionAway),
        SessionChange.ConsoleConnect => new(false, away ? SessionSwitchAction.Reconnect : SessionSwitchAction.None),
        _ => new(away, SessionSwitchAction.None),
    };
}
