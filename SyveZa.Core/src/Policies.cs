/*
 * Closed value sets for node health sources, smoke-test screens, payment outcomes, routes and
 * timers, recovery stages, routing settings, service control steps and readings, pipe trust,
 * telemetry responses, theme tokens and update architectures. No member has an explicit value, so
 * each number is its position, and reordering members changes stored or compared values.
 */
using SyveZa.Models;

namespace SyveZa.Core;

public enum NodeHealthSource
{
    TcpProbe, Engine
}

public enum SmokeScreen
{
    Home, HomeNoSub, Picker, Settings, SettingsDevices, Plans, PlansOpened, PlansPaid, PlansUnavailable
}

public enum PayOutcome
{
    Paid, Unpaid, RefreshFailed, Unknown
}

public enum PayRoute
{
    Primary, Background
}

public enum PayTimerKind
{
    Background, Poll, Card
}

/// <summary>
/// None is 0, so a PaylinkFailure field left unset reads as None.
/// </summary>
public enum PaylinkFailure
{
    None, Unauthorized, RateLimited, Network, Other
}

public enum MeBranch
{
    NoSubscription, Expired, Suspended, InlineSub, PullSub
}

public enum PackCountry
{
    Cn, Ru, Ir
}

/// <summary>
/// NoSession is 0 and G0 to G3 are 1 to 4, so any numeric comparison puts NoSession below G0.
/// </summary>
public enum RecoveryHealthStage
{
    NoSession, G0, G1, G2, G3
}

public enum RecoveryChainStage
{
    L0, L1, L2, L3, L4
}

public enum RoutingCountrySetting
{
    Auto, Cn, Ru, Ir, Other
}

public enum RoutingModeSetting
{
    Smart, Global
}

public enum ScmStep
{
    ConnectPipe, WaitRunning, CallStartService, NotInstalled, StoppedNoStart, ScmUnavailable, CannotStart
}

public enum ScmReading
{
    NotInstalled, Unreadable, Stopped, StartPending, StopPending, Running, DeadlineReached
}

public enum StdioOrigin
{
    Unrequested, Recycle, Shutdown, SessionEnding
}

public enum StdioFollowUp
{
    Restart, KillStaleThenRestart, Down, Incompatible, Stop
}

public enum TapGate
{
    Tap, GoPlans, NoNodes, Wait, Refresh
}

public enum TcpLossSource
{
    TcpRetx, StreamFail
}

public enum PipeTrustVerdict
{
    Trusted, Untrusted, RecheckScm, ScmUnavailable
}

public enum TelemetryResponseKind
{
    Delivered, BatchMissing, TooLarge, RateLimited, Rejected, Transient
}

/// <summary>
/// None is 0, so default(ThemeToken) is None.
/// </summary>
public enum ThemeToken
{
    None, Panel, Text, Muted, Connected, OnConnected, Warning, Error
}

/// <summary>
/// Undetermined is 0, so an unset field reads as Undetermined.
/// </summary>
public enum UpdatePackageArch
{
    Undetermined, X64, Arm64
}
