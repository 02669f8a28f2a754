namespace SyveZa.Core;

/// <summary>
/// Given a failed server and the server list, returns the alternate to dial, or null to keep the
/// current tunnel. This class does not dial; the choice is AutoRoutePolicy.EscapeTarget's over the
/// automatically dialable servers.
/// </summary>
public sealed class EscapePicker
{
    private readonly IFlagSource flags;
    private readonly ISelectionStore store;
    private readonly IClock clock;

    public EscapePicker(IFlagSource flags, ISelectionStore store, IClock clock)
    {
        this.flags = flags ?? throw new ArgumentNullException(nameof(flags));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>The alternate to dial, or null to keep the current tunnel.</summary>
    public PlanServer? PickAlternate(PlanServer failed, IReadOnlyList<PlanServer> servers, bool autoRecoverRules)
    {
        ArgumentNullException.ThrowIfNull(failed);
        // A null server list throws inside AutoRailServers. Only auto-rail servers can be chosen,
        // with no random source and fresh-access stale entries kept.
        return AutoRoutePolicy.EscapeTarget(
            failed,
            selectable: DialPlanner.AutoRailServers(servers),
            health: store.Health,
            autoRails: AutoRoutePolicy.WindowsAutoRails,
            now: clock.UtcNow,
            skipFreshAccessStale: false,
            escapeBack: flags.IsOn("escape_back"),
            random: null,
            autoRecoverRules: autoRecoverRules);
    }
}
