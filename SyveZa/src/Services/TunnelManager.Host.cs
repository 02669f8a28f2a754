using System.Globalization;
using Microsoft.UI.Dispatching;
using Sentry;
using SyveZa.Core;

namespace SyveZa.Services;

// Host start: the supervisor over the tunnel host (the Windows service, or the helper exe as a
// child process) and the orchestrator over the supervisor, built once at app start.
public partial class TunnelManager
{
	public void StartHost()
	{
		lock (_startGate)
		{
			if (_supervisor is not null) return;
			_ui = DispatcherQueue.GetForCurrentThread();
			string hostPath = Path.Combine(AppContext.BaseDirectory, HostExeRelativePath);
			var sink = new AppHostLogSink(AppLog.Info, AppLog.Host,
				(message, tags) => CrashReporter.CaptureMessage(message, tags, SentryLevel.Warning), CurrentHostInfo);
			ServiceForm? form = HostFormChoice.IsService
				? new ServiceForm(new ServiceHostLauncher(new PipeNative(), sink, Clock))
				: null;
			StartHost(new HostProcessLauncher(hostPath, Path.GetDirectoryName(hostPath) ?? AppContext.BaseDirectory, sink),
				new StaleHostKiller(hostPath), sink, form);
			AttachSessionSwitch();
			_sessionEnding.Attach(_ => SessionCleanup.SystemExitAsync());
		}
		SubscriptionStore.Instance.StartCadence();
	}

	/// <summary>
	/// Builds the supervisor over the launcher (or over the service form when given) and the
	/// orchestrator over the supervisor, then starts both. A second call does nothing.
	/// </summary>
	internal void StartHost(IHostLauncher launcher, IStaleHostKiller staleKiller, AppHostLogSink sink, ServiceForm? serviceForm)
	{
		lock (_startGate)
		{
			if (_supervisor is not null) return;
			var flags = WindowsFlags.Shared;
			var scheduler = new SystemScheduler();
			var store = new SelectionStore(Clock);
			var settings = new HostSettingsStore();
			var extras = new ControlPlaneExtras();
			var history = _history = new ConnectHistory(Telemetry.Instance, Clock);
			var routingLines = _routingLines = new RecentLines(ConnectHistory.Capacity, Clock);
			var supervisor = new HostSupervisor(launcher, staleKiller, settings, Clock, scheduler, sink, sink,
				Telemetry.AppVersion, Environment.ProcessId, null, serviceForm);
			var recovery = new RecoveryPolicy(flags, Clock, history, extras, new EscapePicker(flags, store, Clock), CurrentServers,
				() => SubscriptionReconnectPolicy.Latest(SignedInAt(), ClaimedAt(), LeftSlowPoolAt()), ListRefreshWanted);
			var deps = new ConnectOrchestratorDeps(
				new DialPlanner(flags, store, Clock, DeviceSpreadSeed(Telemetry.DeviceId), ConnectedName),
				recovery,
				new EngineConfigService(ServerInfos, AuthStore.Instance.Credentials, ControlPlaneHttp.Clock, flags,
					new RoutingDecider(RoutingNow, PackPath, flags, Clock), history, AppLog.Info),
				extras,
				new CredentialRefresher(RunOnUiThenSync),
				supervisor,
				Clock,
				scheduler,
				history,
				(timers, send) => new ProbeScheduler(send, timers, Clock, store),
				new RoutingReportSink(history, line =>
				{
					routingLines.Add(line);
					AppLog.Info(line);
				}),
				PlanServers,
				CurrentSelection,
				HasCredentialsNow,
				() => settings.AdapterReadySeen,
				ConnectRetargetPolicy.Resolve,
				RefreshSubscriptionOnUi,
				line => AppLog.Info("connect: " + line))
			{
				TelemetryEnv = TelemetryEnv,
				ServiceHostForm = serviceForm is not null,
			};
			var orchestrator = new ConnectOrchestrator(deps);
			_supervisor = supervisor;
			_orchestrator = orchestrator;
			Telemetry.HostInfoSource = CurrentHostInfo;
			orchestrator.SnapshotChanged += OnSnapshot;
			SubscriptionStore subs = SubscriptionStore.Instance;
			subs.PropertyChanged += OnSubscriptionChanged;
			subs.Servers.CollectionChanged += OnServersCollectionChanged;
			SyncSubscription();
			_lifetime = new CancellationTokenSource();
			CancellationToken lifetime = _lifetime.Token;
			_ = Task.Run(async () =>
			{
				try { await orchestrator.RunAsync(lifetime); }
				catch (OperationCanceledException) { }
				catch (Exception e) { AppLog.Error("connect: orchestrator stopped", e); }
			});
			supervisor.Start();
			AppLog.Info("app: host started (" + (serviceForm is null ? "child" : "service") + " form)");
		}
	}

	private static DateTimeOffset? SignedInAt() =>
		AuthStore.Instance.Credentials.Current?.SignedInAt is long at ? DateTimeOffset.FromUnixTimeSeconds(at) : null;

	private static bool ListRefreshWanted()
	{
		SubscriptionStore store = SubscriptionStore.Instance;
		var info = store.Info;
		return SubscriptionReconnectPolicy.ListRefreshWanted(store.IsFree, info is not null, info?.State,
			info?.ExpiresAt ?? 0, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
	}

	// The first 16 hex digits of the device id; none (spread off) when the id is not hex.
	private static ulong? DeviceSpreadSeed(string deviceId) =>
		deviceId.Length >= 16 && ulong.TryParse(deviceId.AsSpan(0, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong seed)
			? seed : null;

	/// <summary>The country the routing decision resolves from the inputs the decider is given now.</summary>
	internal static CountryResolution ResolvedCountry() => RoutingDecider.Resolve(RoutingNow(), WindowsFlags.Shared, Clock.UtcNow);

	private static RoutingInputs RoutingNow() => new(
		RoutingSettings.ParseMode(AppSettings.GetString(RoutingSettings.ModeKey)),
		RoutingSettings.ParseCountry(AppSettings.GetString(RoutingSettings.CountryKey)),
		CultureInfo.CurrentUICulture.Name,
		TimeZoneInfo.Local.Id,
		RegionInfo.CurrentRegion.TwoLetterISORegionName,
		null,
		null);

	// The rule pack ships next to the app; a missing one leaves the decision to degrade.
	private static string? PackPath(PackCountry country)
	{
		string path = Path.Combine(AppContext.BaseDirectory, RulePackCatalog.DirectoryName, RulePackCatalog.FileName(country));
		return File.Exists(path) ? path : null;
	}
}
