namespace SyveZa.Core;

public static class ChainIntentSources
{
    /// <summary>
    /// Throws ArgumentOutOfRangeException for any value outside the four named sources, such as a
    /// cast integer.
    /// </summary>
    public static string ToWire(ChainIntentSource source) => source switch
    {
        ChainIntentSource.UserTap => "user_tap",
        ChainIntentSource.LaunchAuto => "launch_auto",
        ChainIntentSource.AutoRecover => "auto_recover",
        ChainIntentSource.ChainRetry => "chain_retry",
        _ => throw new ArgumentOutOfRangeException(nameof(source)),
    };

    /// <summary>
    /// Holds the four sources ToWire maps, in the same order. A source added to the enum must also
    /// go here, into ToWire and into the ChainIntent switches, which throw for values they do not
    /// list.
    /// </summary>
    public static IReadOnlyList<ChainIntentSource> All { get; } = Array.AsReadOnly(new[]
    {
        ChainIntentSource.UserTap,
        ChainIntentSource.LaunchAuto,
        ChainIntentSource.AutoRecover,
        ChainIntentSource.ChainRetry,
    });
}

/// <param name="Source">Who is walking this chain.</param>
/// <param name="Site">The caller's label for the surface this chain is about.</param>
public sealed record ChainIntent(ChainIntentSource Source, string Site)
{
    /// <summary>
    /// ChainRetry is the only source that does not start a chain and does not decide its own
    /// classification. It takes parentUserInitiated, so a retry under a user tap still surfaces
    /// terminal errors, but it never resets state or bumps the click index.
    /// </summary>
    public static ChainIntent UserTap(string site) => new(ChainIntentSource.UserTap, site);
    public static ChainIntent LaunchAuto(string site) => new(ChainIntentSource.LaunchAuto, site);
    public static ChainIntent AutoRecover(string site) => new(ChainIntentSource.AutoRecover, site);
    public static ChainIntent ChainRetry(string site) => new(ChainIntentSource.ChainRetry, site);

    /// <summary>False only for <see cref="ChainIntentSource.ChainRetry"/>.</summary>
    public bool StartsChain => Source != ChainIntentSource.ChainRetry;

    /// <summary><see cref="ChainIntentSource.ChainRetry"/> borrows the caller's classification.</summary>
    public bool UserInitiated(bool parentUserInitiated) => Source switch
    {
        ChainIntentSource.UserTap => true,
        ChainIntentSource.LaunchAuto => false,
        ChainIntentSource.AutoRecover => false,
        ChainIntentSource.ChainRetry => parentUserInitiated,
        _ => throw new InvalidOperationException("ChainIntentSource 不认得: " + Source),
    };

    /// <summary>UserTap and LaunchAuto reset everything, AutoRecover resets escape hops and one-shot budgets, ChainRetry resets nothing.</summary>
    public ChainResetScope ResetScope => Source switch
    {
        ChainIntentSource.UserTap => ChainResetScope.All,
        ChainIntentSource.LaunchAuto => ChainResetScope.All,
        ChainIntentSource.AutoRecover => ChainResetScope.EscapeHops | ChainResetScope.OneShotBudgets,
        ChainIntentSource.ChainRetry => ChainResetScope.None,
        _ => throw new InvalidOperationException("ChainIntentSource 不认得: " + Source),
    };

    /// <summary>Only user-initiated chains surface terminal errors.</summary>
    public bool SurfacesTerminalError(bool parentUserInitiated) => UserInitiated(parentUserInitiated);

    /// <summary>Only a user tap bumps the click index.</summary>
    public bool BumpsClickIndex => Source == ChainIntentSource.UserTap;

    /// <summary>
    /// The bundle the chain driver consumes.
    /// </summary>
    public Resolution Resolve(bool parentUserInitiated) =>
        new(UserInitiated(parentUserInitiated), ResetScope, SurfacesTerminalError(parentUserInitiated), BumpsClickIndex);

    /// <param name="UserInitiated">Whether the chain counts as started by the user.</param>
    /// <param name="Reset">What state this chain start resets.</param>
    /// <param name="SurfacesTerminalError">Whether a terminal error is shown to the user.</param>
    /// <param name="BumpsClickIndex">Whether this start updates the click index.</param>
    public sealed record Resolution(
        bool UserInitiated,
        ChainResetScope Reset,
        bool SurfacesTerminalError,
        bool BumpsClickIndex);
}
