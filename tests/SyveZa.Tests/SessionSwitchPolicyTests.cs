using SyveZa.Services;

namespace SyveZa.Tests;

public class SessionSwitchPolicyTests
{
    [Fact]
    public void LeavingTheConsoleEndsTheTunnelOnceAndComingBackRestartsTheHost()
    {
        var away = SessionSwitchPolicy.Decide(SessionChange.ConsoleDisconnect, false);
        Assert.Equal(new SessionSwitchVerdict(true, SessionSwitchAction.SessionAway), away);
        // Remote Desktop taking the session while already away ends nothing more.
        Assert.Equal(new SessionSwitchVerdict(true, SessionSwitchAction.None), SessionSwitchPolicy.Decide(SessionChange.RemoteConnect, away.Away));
        // Lock and unlock keep the session at the console.
        Assert.Equal(new SessionSwitchVerdict(false, SessionSwitchAction.None), SessionSwitchPolicy.Decide(SessionChange.Lock, false));
        Assert.Equal(new SessionSwitchVerdict(false, SessionSwitchAction.Reconnect), SessionSwitchPolicy.Decide(SessionChange.ConsoleConnect, true));
    }
}
