using System.Globalization;

namespace SyveZa.Core;

/// <summary>The closed, order-preserving host-watchdog bijection.</summary>
public static class HostEventKinds
{
    public static IReadOnlyList<HostEventKind> All { get; } = Array.AsReadOnly(new HostEventKind[]
    {
        HostEventKind.Suspend,
        HostEventKind.Resume,
        HostEventKind.DefaultRouteChanged,
        HostEventKind.Offline,
        HostEventKind.Online,
    });

    public static string ToWire(HostEventKind kind) => kind switch
    {
        HostEventKind.Suspend => "suspend",
        HostEventKind.Resume => "resume",
        HostEventKind.DefaultRouteChanged => "default_route_changed",
        HostEventKind.Offline => "offline",
        HostEventKind.Online => "online",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    public static bool TryParse(string wire, out HostEventKind kind)
    {
        // Parsing is driven by All and ToWire, so a new kind must be added to both or it can never
        // be parsed. Matching is exact and case-sensitive, and a null wire matches nothing.
        foreach (var candidate in All)
        {
            if (string.Equals(ToWire(candidate), wire, StringComparison.Ordinal))
            {

                kind = candidate;
                return true;
            }
        }

        // The default value is not a parsed kind, so callers must check the return value.
        kind = default;
        return false;
    }
}

/// <summary>
/// UI text keys for the closed <see cref="HostNotReadyReason"/> set. `TapErrorKey`
/// feeds the tray's error banner; `OtherSession` gets the session-boundary hint
/// instead.
/// </summary>
public static class HostNotReadyText
{
    public const string ServiceMissingKey = "windows.host.svc_missing";
    public const string ServiceStuckKey = "windows.host.svc_stuck";
    public const string OtherSessionKey = "windows.host.svc_other_session";
    public const string ReopenAppKey = "windows.host.svc_reopen_app";

    public const string ServiceStoppingKey = "windows.host.svc_stopping";
    public const string SessionInactiveKey = "windows.host.svc_session_inactive";

    /// <summary>
    /// Reasons not listed here, including OtherSession, yield no error banner.
    /// </summary>
    public static string? TapErrorKey(HostNotReadyReason reason) => reason switch
    {
        HostNotReadyReason.ServiceMissing => ServiceMissingKey,
        HostNotReadyReason.ServiceCannotStart or HostNotReadyReason.PipeUntrusted => ServiceStuckKey,
        HostNotReadyReason.UiUntrusted => ReopenAppKey,
        _ => null,
    };

    public static string? TapHintKey(HostNotReadyReason reason) =>
        reason == HostNotReadyReason.OtherSession ? OtherSessionKey : null;

    /// <summary>
    /// Maps a stop/disconnect cause code to its text key. Unknown codes return
    /// null, the same rule `TapErrorKey` uses.
    /// </summary>
    public static string? StopHintKey(string cause) => cause switch
    {
        "service_stopping" => ServiceStoppingKey,
        "session_inactive" => SessionInactiveKey,
        _ => null,
    };
}

/// <summary>
/// Tracks in-flight query ids and synthesizes `HostInbound.QueryUnavailable`
/// for each one a child loss strands.
/// </summary>
public sealed class HostQueryTracker
{
    private readonly object gate = new();
    private readonly List<(string ReqId, long Instance, HostQueryKind Kind)> inFlight = [];
    private long next;

    /// <summary>
    /// The count is read under the gate, so it never reflects a half-finished Register or
    /// ComposeLoss.
    /// </summary>
    public int InFlightCount { get { lock (gate) { return inFlight.Count; } } }

    /// <summary>
    /// One counter for every id; both query kinds share it, only the prefix differs.
    /// </summary>
    public string Register(long instance, HostQueryKind kind)
    {
        lock (gate)
        {
            next += 1;
            // Both kinds share one counter, so ids stay unique across kinds. Registering Probe
            // and then another kind yields "p1" and then "b2". Any kind other than Probe gets
            // the "b" prefix.
            var reqId = (kind == HostQueryKind.Probe ? "p" : "b") + next.ToString(CultureInfo.InvariantCulture);
            inFlight.Add((reqId, instance, kind));
            return reqId;
        }
    }

    /// <summary>
    /// Removes a completed query's id. Returns `true` when the id was in flight;
    /// `false` means nothing was here to complete (already answered, or never issued).
    /// </summary>
    public bool Complete(string reqId)
    {
        ArgumentNullException.ThrowIfNull(reqId);
        lock (gate)
        {
            // The counter only grows, so ids are unique and the first ordinal match is the only
            // one.
            var index = inFlight.FindIndex(entry => string.Equals(entry.ReqId, reqId, StringComparison.Ordinal));
            if (index < 0) return false;
            inFlight.RemoveAt(index);
            return true;
        }
    }

    /// <summary>
    /// Builds the ordered list of inbounds for a child loss on `instance`: the
    /// `HostInbound.Lost` itself, followed by one `HostInbound.QueryUnavailable`
    /// per still-in-flight id of that instance (registration order). Removes
    /// exactly those ids from the in-flight set.
    /// </summary>
    public IReadOnlyList<HostInbound> ComposeLoss(long instance, int exitCode, HostLossKind kind)
    {
        var terminal = new HostInbound.Lost(instance, exitCode, kind);
        var unavailable = new List<HostInbound>();
        lock (gate)
        {
            foreach (var query in inFlight)
            {
                if (query.Instance == instance)
                {
                    unavailable.Add(new HostInbound.QueryUnavailable(instance, query.ReqId, query.Kind));
                }
            }

            // Only this instance's ids are dropped, and queries of other instances stay in flight.
            // A late answer for a dropped id makes Complete return false.
            inFlight.RemoveAll(query => query.Instance == instance);
        }

        // Lost always comes first, followed by one QueryUnavailable per stranded query in the
        // order the queries were registered.
        return [terminal, .. unavailable];
    }
}

/// <summary>Successful host readiness product, distinct from the STATE `hello` handshake.</summary>
/// <param name="EngineBuildId">Bundled engine build identity.</param>
/// <param name="OsArch">Detected OS architecture.</param>
/// <param name="ProcessArch">Child process architecture.</param>
/// <param name="WintunVersion">Bundled Wintun version.</param>
/// <param name="Instance">The host child instance this snapshot belongs to.</param>
public sealed record HostInfo(
    int V,
    string HostVersion,
    string EngineBuildId,
    string OsArch,
    string ProcessArch,
    string WintunVersion,
    string Adapter,
    IReadOnlyList<string> Cleaned,
    long Instance)
{
}

/// <summary>A command sent to the host service on the HOST channel.</summary>
public abstract record HostCommand
{
    /// <summary>
    /// Only derived records in this assembly can extend it.
    /// </summary>
    private protected HostCommand() { }
}
