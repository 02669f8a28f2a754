/*
 * Turns a named server entry into the engine's JSON configuration and reports which routing was
 * picked. BuildAsync finds the server, derives its outbound and checks credentials. When signed
 * fields are needed, it prepares Hy2 material with the clock offset. It then asks the routing
 * decider, emits telemetry unless the request is quiet, builds the document, applies flags and
 * serializes it. Expected problems come back as a Failure holding a code and a field, and a usable
 * config comes back as a Success.
 */
using System.Text.Json.Nodes;
using SyveZa.Models;

namespace SyveZa.Core;

public abstract record EngineConfigResult
{
    /// <summary>
    /// Because the constructor is private, only the nested Success and Failure records can derive,
    /// so callers can match on exactly these two cases.
    /// </summary>
    private EngineConfigResult()
    {
    }

    public sealed record Success(string Json, int Mtu, string Outbound, RoutingSelection Selection, string Shape) : EngineConfigResult;

    public sealed record Failure(ConfigBuildError Code, string Field) : EngineConfigResult;
}

public sealed class EngineConfigService : IEngineConfigBuilder
{
    public const string BuildFailedCode = "engine.config_build_failed";

    public const string RoutingFallbackEvent = "vpn.routing.fallback_global";

    public const string RoutingPackEvent = "vpn.routing.pack";

    public const string ConnectFailEvent = "vpn.connect.fail";

    public const string UserGlobalDegrade = "user_global";

    public const string ShapeLogPrefix = "engine config ";

    /// <summary>
    /// A clock measurement older than seven days counts as stale and triggers a refresh.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(7);

    private readonly Func<IReadOnlyList<ServerInfo>> servers;

    private readonly CredentialStore credentials;

    private readonly ClockSync clock;

    private readonly IFlagSource flags;

    private readonly IRoutingDecider routing;

    private readonly ITelemetrySink telemetry;

    private readonly Action<string> shapeLog;

    public EngineConfigService(
        Func<IReadOnlyList<ServerInfo>> servers,
        CredentialStore credentials,
        ClockSync clock,
        IFlagSource flags,
        IRoutingDecider routing,
        ITelemetrySink telemetry,
        Action<string> shapeLog)
    {
        this.servers = servers ?? throw new ArgumentNullException(nameof(servers));
        this.credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.flags = flags ?? throw new ArgumentNullException(nameof(flags));
        this.routing = routing ?? throw new ArgumentNullException(nameof(routing));
        this.telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        this.shapeLog = shapeLog ?? throw new ArgumentNullException(nameof(shapeLog));
    }

    /// <summary>
    /// Produces the snake_case names used in connect-fail telemetry; any code besides the five
    /// listed throws.
    /// </summary>
    public static string ErrorName(ConfigBuildError code) => code switch
    {
        ConfigBuildError.NoCredentials => "no_credentials",
        ConfigBuildError.EntryNotFound => "entry_not_found",
        ConfigBuildError.UnsupportedLine => "unsupported_line",
        ConfigBuildError.MalformedServer => "malformed_server",
        ConfigBuildError.RulesPathMissing => "rules_path_missing",
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "未知的 ConfigBuildError"),
    };

    public async Task<EngineConfigResult> BuildAsync(EngineConfigRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // servers() is called on each build, and the first non-null entry whose Name matches
        // EntryName exactly (case-sensitive, ordinal) wins, so later duplicates are ignored.
        ServerInfo? server = null;
        foreach (var s in servers())
        {
            if (s is not null && string.Equals(s.Name, request.EntryName, StringComparison.Ordinal))
            {
                server = s;
                break;
            }
        }

        if (server is null)
        {
            return new EngineConfigResult.Failure(ConfigBuildError.EntryNotFound, string.Empty);
        }

        var outbound = EngineConfigBuilder.OutboundOf(server);
        if (outbound is null)
        {
            return new EngineConfigResult.Failure(ConfigBuildError.UnsupportedLine, "outbound");
        }

        // Credentials are checked only after the entry and its outbound, so an unknown entry
        // reports EntryNotFound even when no credentials exist.
        var c = credentials.Current;
        if (c is null || !c.HasUsableCredentials)
        {
            return new EngineConfigResult.Failure(ConfigBuildError.NoCredentials, string.Empty);
        }

        var userUuid = c.UserUuid;
        var wrapped = c.Hy2KeyWrapped;

        Hy2SignedMaterial? hy2 = null;
        if (EngineConfigBuilder.WritesSignedFields(server, !string.IsNullOrEmpty(wrapped)))
        {
            // With an existing measurement, a stale one is refreshed in the background without
            // awaiting, and the current offset is used as-is. With no measurement, the refresh is
            // awaited, honouring ct, so OffsetSecs has a measured value first.
            if (clock.HasMeasurement)
            {
                if (clock.IsStale(StaleAfter))
                {
                    _ = clock.RefreshIfStaleAsync();
                }
            }
            else
            {
                await clock.RefreshIfStaleAsync(ct: ct).ConfigureAwait(false);
            }

            hy2 = new Hy2SignedMaterial(wrapped!, clock.OffsetSecs);
        }

        var decision = routing.Decide();
        // The selection's own Degrade takes precedence, and the decision-level one fills it only
        // when empty. For example, decision Degrade "user_global" with a selection Degrade of null
        // yields a selection carrying "user_global".
        var selection = decision.Degrade is not null && decision.Selection.Degrade is null
            ? decision.Selection with { Degrade = decision.Degrade }
            : decision.Selection;

        if (!request.Quiet)
        {
            var degrade = decision.Degrade;
            if (degrade is not null)
            {
                // Logged at "info" only when the degrade equals UserGlobalDegrade, and at "warn"
                // for any other value; the detail reports "global" for any non-null routing.
                telemetry.Log(new TelemetryRecord(
                    RoutingFallbackEvent,
                    string.Equals(degrade, UserGlobalDegrade, StringComparison.Ordinal) ? "info" : "warn",
                    server.Name,
                    degrade,
                    "engine host-side; routing=" + (decision.Routing is null ? "off" : "global"),
                    DurationMs: null));
            }

            // Labels are "off" without routing, "rules" for Rules mode and "global" for anything
            // else; the generation time below is formatted invariantly, or "-" when absent.
            var mode = decision.Routing is null ? "off" : decision.Routing.Mode == EngineRoutingMode.Rules ? "rules" : "global";
            telemetry.Log(new TelemetryRecord(
                RoutingPackEvent,
                "info",
                server.Name,
                selection.CountryTag,
                "source=" + selection.Source + ";mode=" + mode + ";gen=" + (selection.GeneratedAt is { } g ? g.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-")));
        }

        JsonObject document;
        // Only EngineConfigBuildException becomes a Failure carrying its code and field; other
        // exceptions propagate to the caller.
        try
        {
            document = EngineConfigBuilder.Build(server, userUuid, decision.Routing, hy2);
            EngineConfigAssembly.Apply(document, flags);
        }
        catch (EngineConfigBuildException e)
        {
            if (!request.Quiet)
            {
                telemetry.Log(new TelemetryRecord(
                    ConnectFailEvent,
                    "error",
                    server.Name,
                    BuildFailedCode,
                    ErrorName(e.Code) + " field=" + e.Field,
                    DurationMs: 0));
            }

            return new EngineConfigResult.Failure(e.Code, e.Field);
        }

        // Serialization and shape both read the document after the flags are applied, and the
        // shape line is logged even for quiet requests.
        var json = EngineConfigAssembly.Serialize(document);
        var shape = ConfigShape.Of(document);
        shapeLog(ShapeLogPrefix + shape);

        // The MTU is always the builder's default, whatever server was chosen.
        return new EngineConfigResult.Success(json, EngineConfigBuilder.DefaultMtu, outbound, selection, shape);
    }
}
