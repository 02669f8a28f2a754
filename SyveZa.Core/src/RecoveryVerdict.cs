namespace SyveZa.Core;

/// <summary>
/// What the runner should do next after a transport fails.
/// A verdict either continues, parks the run as "waiting", or ends it.
/// </summary>
public abstract record RecoveryVerdict
{
    /// <summary>
    /// The session died mid-stream; reconnect and resume on the given target.
    /// </summary>
    public sealed record Reconnect(RetryTarget Target) : RecoveryVerdict;

    /// <summary>
    /// This direction can't work; route to the given target instead.
    /// </summary>
    public sealed record Escape(RetryTarget Target) : RecoveryVerdict;

    /// <summary>
    /// Try the given target again after the delay, with a notice key.
    /// </summary>
    public sealed record RetryAfter(TimeSpan Delay, RetryTarget Target, string NoticeKey) : RecoveryVerdict;

    /// <summary>
    /// Park the run and retry after the delay; the wait key names the pause.
    /// </summary>
    public sealed record Wait(TimeSpan Delay, string WaitKey) : RecoveryVerdict;

    /// <summary>
    /// A baseline is needed for the listed hosts. Terminal.
    /// </summary>
    public sealed record NeedBaseline(IReadOnlyList<string> Hosts) : RecoveryVerdict;

    /// <summary>
    /// The credentials have to be refreshed before anything can succeed. Terminal.
    /// </summary>
    public sealed record NeedCredentialRefresh : RecoveryVerdict;

    /// <summary>
    /// Nothing to retry; settle for what the engine produced.
    /// </summary>
    public sealed record None : RecoveryVerdict;

    /// <summary>
    /// Land here, optionally with a notice key.
    /// </summary>
    public sealed record Land(string? NoticeKey = null) : RecoveryVerdict;

    /// <summary>
    /// Private, so only the records nested here can chain to this constructor. A new kind of
    /// verdict therefore has to be declared inside this record, and code that switches over
    /// verdicts needs a matching arm for it.
    /// </summary>
    private RecoveryVerdict() { }
}
