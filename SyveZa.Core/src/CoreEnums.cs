namespace SyveZa.Core;

/// <summary>Why an unexpected death may not reconnect; null from the gate means it may.</summary>
public enum AutoReconnectDenial
{
    CrashLoop, RateLimited
}

/// <summary>Declaration order is the order of <see cref="ChainIntentSources.All"/>.</summary>
public enum ChainIntentSource
{
    UserTap, LaunchAuto, AutoRecover, ChainRetry
}

[Flags]
public enum ChainResetScope
{
    None = 0,
    EscapeHops = 1,
    OneShotBudgets = 2,
    All = EscapeHops | OneShotBudgets,
}

public enum ClaimVerdict
{
    Stop, Refresh, Retry
}

public enum CleanupNext
{
    Proceed, RunAgain, KillStaleThenRunAgain
}

public enum ConfigBuildError
{
    NoCredentials, EntryNotFound, UnsupportedLine, MalformedServer, RulesPathMissing
}

public enum CountrySource
{
    Manual, Geo, Timezone, Node, Language, None
}

public enum DecidedByBucket
{
    RaceFree, Raced, Manual, Unclassified
}

/// <summary>Unknown takes 0, so a default value is never taken for a race source.</summary>
public enum DecidedByKind
{
    Unknown, Manual, Verdict, Preprobe, Race, Score, Predec, Retry, Routeendpoint
}

public enum DeviceKind
{
    Label, Unknown, Mac, Windows, Android, Ios, Raw
}

public enum EngineRoutingFallback
{
    Proxy, Fail
}

public enum EngineRoutingMode
{
    Global, Rules
}

public enum FailureExit
{
    ExitBegin, OpenRetry, Async, SyncManagerNotReady, SilentTeardown
}

/// <summary>Declaration order is the order of <see cref="FailureLoci.All"/>.</summary>
public enum FailureLocus
{
    Local, Remote, Unknown
}

public enum FailureOrigin
{
    EngineTable, Host, Ui
}

public enum FlagKind
{
    On, Off, Value, Level
}

public enum FlagOwner
{
    None, Mainline, Config, Ui, Phase3, ConfigGate
}

public enum FlagUse
{
    Absent, NotApplicable, Set
}

public enum GateRejectionClass
{
    Busy, OtherSession, UntrustedUi
}

public enum HomeLineKind
{
    None, PreparingFree, StaleError, CachedConfig, Loading, LoadError, NoSubscription
}

/// <summary>Declaration order is the order of <see cref="HostEventKinds.All"/>.</summary>
public enum HostEventKind
{
    Suspend, Resume, DefaultRouteChanged, Offline, Online
}

public enum HostIncidentKind
{
    CleanupPanicked, HostPanicked, HostOutputFailed, HostUsageError, HostCrashed, HostMissing,
    ProtocolMismatch, PipeUntrusted, ServiceCannotStart, UiUntrusted, PipeProtocolViolation
}

public enum HostLossKind
{
    Shutdown, Recycled, Unexpected, TakenOver, Crashed, Framed, UserStop, Superseded
}

/// <summary>
/// Preparing is 0, the machine's first state. A tap may start the host by hand for the reasons
/// 1 to 3 and 6 to 11.
/// </summary>
public enum HostNotReadyReason
{
    Preparing = 0,
    CrashLoop = 1,
    HostMissing = 2,
    TakenOver = 3,
    Incompatible = 4,
    ShuttingDown = 5,
    ServiceMissing = 6,
    ServiceStopped = 7,
    ServiceCannotStart = 8,
    PipeUntrusted = 9,
    OtherSession = 10,
    UiUntrusted = 11,
}

public enum HostQueryKind
{
    Probe, Baseline
}
