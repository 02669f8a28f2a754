/*
 * Drives the desktop connection as a process-wide singleton. User actions such as tap, server
 * switch, disconnect and sign-out are forwarded to a ConnectOrchestrator. Orchestrator snapshots
 * come back through OnSnapshot, which records status edges on the calling thread and then applies
 * the snapshot to observable properties on the dispatcher. Subscription data is copied from
 * SubscriptionStore into an immutable SubscriptionView, so readers on any thread see servers,
 * selection and flags from a single rebuild, and bursts of store changes collapse into one
 * low-priority sync. Windows session switches feed a policy that can mark the session away or ask
 * the host for a manual start.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Services;

// Desktop connection lifecycle. The orchestrator and host supervisor live in
// Core; this class supplies the platform parts and raises UI state on the
// dispatcher. The host waits for a tap before starting anything; switching
// servers while connected restarts it on the chosen endpoint.
public partial class TunnelManager : ObservableObject
{
	/// <summary>
	/// Apply folds Degraded into Connected and any TunnelStatus it does not list into Disconnected.
	/// </summary>
	public enum Status { Disconnected, Connecting, Connected, Disconnecting, Error }

	[ObservableProperty] private Status _state = Status.Disconnected;
	[ObservableProperty] private DateTimeOffset? _connectedSince;
	// Localized text for _lastErrorKey, which carries the stable error key so
	// tests can match without parsing prose.
	[ObservableProperty] private string? _lastError;
	[ObservableProperty] private ServerInfo? _connectedServer;
	[ObservableProperty] private string? _lastErrorKey;
	[ObservableProperty] private string? _noticeKey;
	[ObservableProperty] private ConnectOrchestratorSnapshot.NoticeTone _noticeTone;
	[ObservableProperty] private NSStatus _presented;

	/// <summary>
	/// Lazy defaults to thread-safe creation, so every caller of Instance shares one manager built
	/// on first access.
	/// </summary>
	private static readonly Lazy<TunnelManager> _instance = new(() => new TunnelManager());
	public static TunnelManager Instance => _instance.Value;

	internal static IClock Clock { get; } = new SystemClock();

	internal const string HostExeRelativePath = @"Resources\nono-windows-host.exe";

	/// <summary>
	/// Upper bound on how long DisconnectWithAsync waits for the orchestrator to go idle.
	/// </summary>
	private static readonly TimeSpan IdleWait = TimeSpan.FromMilliseconds(5000);

	private readonly object _startGate = new();
	private ConnectOrchestrator? _orchestrator;
	private HostSupervisor? _supervisor;
	private DispatcherQueue? _ui;
	private CancellationTokenSource? _lifetime;
	private ConnectHistory? _history;
	private RecentLines? _routingLines;
	/// <summary>
	/// True while a low-priority sync is pending on the dispatcher, so a burst of change events
	/// runs SyncSubscription once.
	/// </summary>
	private bool _syncQueued;
	// Host-reported server id while connecting or connected, else null.
	private volatile string? _connectedName;
	// Unix time SyncSubscription last saw the connected server leave the pool,
	// 0 when never; read by LeftSlowPoolAt.
	private long _leftSlowPoolUnix;
	/// <summary>
	/// The starting value lies far in the past, so before any disconnect the elapsed time in
	/// NoteStatusEdges is large; at TickCount64 = 60,000 it is 1,060,000 ms.
	/// </summary>
	private long _lastDisconnectTick = -1_000_000;

	/// <summary>
	/// Raised from Tap with the result of App.ProbeLegacy; an exception from a handler is logged
	/// and the tap still goes through.
	/// </summary>
	internal event Action<bool>? LegacyProbed;
	// Prior status for edge detection in NoteStatusEdges.
	private TunnelStatus? _prevStatus;

	// Subscription as the UI sees it. Rebuilt by SyncSubscription so readers
	// see one consistent set.
	private sealed record SubscriptionView(
		IReadOnlyList<PlanServer> Servers,
		IReadOnlyList<ServerInfo> Infos,
		ServerSelection Selection,
		bool HasCredentials,
		bool HasSubscription)
	{
		/// <summary>
		/// Starting view: no servers, Auto selection, no credentials and no subscription.
		/// </summary>
		public static SubscriptionView Empty { get; } = new(
			Array.Empty<PlanServer>(), Array.Empty<ServerInfo>(), new ServerSelection.Auto(),
			false, false);
	}
	/// <summary>
	/// The record is replaced whole and never mutated; volatile lets any thread read the latest
	/// reference without a lock.
	/// </summary>
	private volatile SubscriptionView _subscription = SubscriptionView.Empty;

	internal IHostDiagnostics? HostDiagnostics => _supervisor;
	internal HostReadiness? HostReadinessNow => _supervisor?.Readiness;
	internal IReadOnlyList<string> RecentConnections => _history?.Snapshot() ?? Array.Empty<string>();
	internal IReadOnlyList<string> RecentRouting => _routingLines?.Snapshot() ?? Array.Empty<string>();

	private HostInfo? CurrentHostInfo() => (_supervisor?.Readiness as HostReadiness.Ready)?.Info;
	private string? ConnectedName() => _connectedName;
	private IReadOnlyList<PlanServer> CurrentServers() => _subscription.Servers;
	private IReadOnlyList<ServerInfo> ServerInfos() => _subscription.Infos;
	/// <summary>
	/// The sync runs only after the work succeeds, because an exception from the await skips it.
	/// </summary>
	private Task<bool> RunOnUiThenSync(Func<Task<bool>> work) =>
		OnUiAsync(async () =>
		{
			var accepted = await work();
			SyncSubscription();
			return accepted;
		});
	private IReadOnlyList<PlanServer> PlanServers() => _subscription.Servers;
	private ServerSelection CurrentSelection() => _subscription.Selection;
	private bool HasCredentialsNow() => _subscription.HasCredentials;
	private ConnectTelemetryEnv TelemetryEnv() =>
		new(_subscription.HasSubscription, null, null, Telemetry.AppVersion);

	private void OnServersCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueueSyncSubscription();

	// User tapped connect: refresh the subscription view and hand the tap to
	// the orchestrator.
	public void Tap()
	{
		// Clearing the flag makes a later SignOutAsync start a new disconnect instead of returning
		// the finished one.
		_signedOut = false;
		if (_orchestrator is null)
		{
			AppLog.Warn("connect: tap before StartHost");
			return;
		}
		// Syncing first means the orchestrator acts on the current server list and selection.
		SyncSubscription();
		try { LegacyProbed?.Invoke(App.ProbeLegacy()); }
		catch (Exception ex) { AppLog.Warn("app: legacy notice failed (" + ex.GetType().Name + ")"); }
		_orchestrator.Tap();
	}

	// User chose a server. Switching within the same region only changes the
	// selection; anything else asks the orchestrator to switch.
	public void SwitchTo(ServerInfo server)
	{
		ArgumentNullException.ThrowIfNull(server);
		_signedOut = false;
		SubscriptionStore store = SubscriptionStore.Instance;
		// Checked before SelectServer, because it compares the old selection with the new manual
		// one. A same-region pick is still saved and synced, but the orchestrator is not told.
		bool sameRegion = ServerSelectionRules.SameRegion(store.Selection, new ServerSelection.Manual(server.Id));
		store.SelectServer(server);
		SyncSubscription();
		if (sameRegion) return;
		_orchestrator?.SwitchTo(server.Id);
	}

	public void SwitchToAuto()
	{
		_signedOut = false;
		SubscriptionStore store = SubscriptionStore.Instance;
		// SelectAuto still runs when Auto is already chosen, but the sync and the orchestrator
		// call are skipped.
		bool changed = store.Selection is not ServerSelection.Auto;
		store.SelectAuto();
		if (!changed) return;
		SyncSubscription();
		_orchestrator?.SwitchToAuto();
	}

	public void PickerOpened() => _orchestrator?.PickerOpened();

	// Stops the tunnel and waits up to IdleWait for it to land.
	public Task DisconnectAsync() => DisconnectWithAsync("user");
	public Task SignOutAsync()
	{
		// A sign-out still in flight is joined. After one finishes, repeat calls get the same task
		// until Tap or a switch clears _signedOut.
		if (_signOut is { IsCompleted: false } running) return running;
		if (_signedOut && _signOut is { } done) return done;
		_signedOut = true;
		return _signOut = DisconnectWithAsync("sign_out");
	}
	// The running or last sign-out disconnect; a repeat call joins it.
	private Task? _signOut;
	private bool _signedOut;

	private async Task DisconnectWithAsync(string reason)
	{
		ConnectOrchestrator? orchestrator = _orchestrator;
		if (orchestrator is null) return;
		// Recorded before asking for the disconnect, so NoteStatusEdges can measure how soon the
		// landing followed a deliberate disconnect.
		Volatile.Write(ref _lastDisconnectTick, Environment.TickCount64);
		orchestrator.Disconnect(reason);
		try
		{
			// Wait failures are logged and swallowed, so callers always see the disconnect
			// complete.
			await orchestrator.WhenIdleAsync(IdleWait, CancellationToken.None);
		}
		catch (Exception e) { AppLog.Warn("disconnect: wait failed (" + e.GetType().Name + ")"); }
	}

	// App exit: drops the tunnel and waits for it to land, then stops the
	// host within 10 s.
	public async Task ShutdownAsync()
	{
		// The tunnel is dropped before the host is stopped. Session-switch handling is detached
		// next, so a Reconnect verdict cannot start the host during shutdown. The lifetime token
		// is cancelled last.
		await DisconnectWithAsync("app_exit");
		DetachSessionSwitch();
		try
		{
			if (_supervisor is not null)
			{
				using var cap = new CancellationTokenSource(TimeSpan.FromSeconds(10));
				await _supervisor.ShutdownAsync(cap.Token);
			}
		}
		catch (Exception e) { AppLog.Warn("app: host shutdown did not finish (" + e.GetType().Name + ")"); }
		_sessionEnding.Detach();
		_lifetime?.Cancel();
	}

	// System shutdown or logoff: drop the tunnel, release the host pipe, then
	// ask the app to exit.
	internal async Task SystemCloseAsync()
	{
		// Unlike ShutdownAsync, this only requests the disconnect and does not wait for idle; the
		// bounded wait is on the host session end.
		DetachSessionSwitch();
		_orchestrator?.Disconnect("app_exit");
		try
		{
			await WaitSessionEndingAsync().ConfigureAwait(false);
			_sessionEnding.Detach();
			_lifetime?.Cancel();
		}
		catch (Exception e)
		{
			AppLog.Warn("app: system close teardown failed (" + e.GetType().Name + ")");
		}
		var ui = _ui;
		// After ConfigureAwait(false) this may run off the UI thread, so Exit is queued to the
		// dispatcher. If there is no dispatcher or the queue refuses, only a warning is logged.
		if (ui is null || !ui.TryEnqueue(() => Microsoft.UI.Xaml.Application.Current.Exit()))
			AppLog.Warn("app: system close could not queue exit");
	}

	internal Task ClosePipeAsync() => WaitSessionEndingAsync();

	/// <summary>
	/// Never throws. A timeout from HostTimeouts.SessionEndingWait is logged as the pipe not
	/// closing; any other failure is logged by type name.
	/// </summary>
	private async Task WaitSessionEndingAsync()
	{
		HostSupervisor? sup = _supervisor;
		if (sup is null) return;
		try
		{
			using var cap = new CancellationTokenSource(HostTimeouts.SessionEndingWait);
			await sup.SessionEndingAsync(cap.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) { AppLog.Warn("app: host pipe not closed within 3 s, the service tears down on pipe loss"); }
		catch (Exception e) { AppLog.Warn("app: host session end failed (" + e.GetType().Name + ")"); }
	}

	/// <summary>
	/// Fire and forget: the returned task is already complete before the refresh runs, and refresh
	/// failures are logged on the UI thread.
	/// </summary>
	private Task RefreshSubscriptionOnUi()
	{
		var ui = _ui;
		if (ui is null) return Task.CompletedTask;
		ui.TryEnqueue(async () =>
		{
			try { await SubscriptionStore.Instance.RefreshAsync("refresh"); }
			catch (Exception e) { AppLog.Warn("connect: refresh after connect failed (" + e.GetType().Name + ")"); }
		});
		return Task.CompletedTask;
	}

	private Task<T> OnUiAsync<T>(Func<Task<T>> work)
	{
		var ui = _ui;
		// Runs inline with no dispatcher or when already on the UI thread. Otherwise the result
		// travels back through a TaskCompletionSource whose continuations do not run inside the
		// dispatcher callback.
		if (ui is null || ui.HasThreadAccess) return work();
		var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		if (!ui.TryEnqueue(async () =>
			{
				try { done.TrySetResult(await work()); }
				catch (Exception e) { done.TrySetException(e); }
			}))
			done.TrySetException(new InvalidOperationException("ui queue closed"));
		return done.Task;
	}

	private void OnSubscriptionChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only these store properties trigger a sync; other property changes are ignored.
		if (e.PropertyName is "Servers" or "SelectedServer" or "UserUUID" or "Selection" or "Subscription")
			QueueSyncSubscription();
	}

	private void QueueSyncSubscription()
	{
		var ui = _ui;
		if (ui is null)
		{
			// With no dispatcher there is nothing to coalesce on, so the sync runs on the caller's
			// thread.
			SyncSubscription();
			return;
		}
		if (_syncQueued) return;
		_syncQueued = true;
		// If the queue refuses the item, the flag is reset and the sync runs inline so the change
		// is not lost.
		if (!ui.TryEnqueue(DispatcherQueuePriority.Low, () =>
			{
				_syncQueued = false;
				SyncSubscription();
			}))
		{
			_syncQueued = false;
			SyncSubscription();
		}
	}

	private void SyncSubscription()
	{
		SubscriptionStore store = SubscriptionStore.Instance;
		// One array copy feeds both the PlanServer list and the ServerInfo list, so they always
		// match.
		ServerInfo[] infos = store.Servers.ToArray();
		PlanServer[] servers = infos.Select(ServerHintMap.ToPlanServer).ToArray();
		SubscriptionView prev = _subscription;
		IReadOnlyList<PlanServer> prevServers = prev.Servers;
		// Compares names in order only: [a, b] to [b, a] counts as changed, while the same names
		// with other fields edited do not.
		bool serversChanged = servers.Length != prevServers.Count
			|| !servers.Select(s => s.Name).SequenceEqual(prevServers.Select(s => s.Name));
		ServerSelection selection = store.Selection;
		// Pool facts use the previous infos and the current connected name. Item3 marks the
		// connected server leaving the pool; Item1 and Item2 go to SubscriptionServersChanged.
		var pool = SubscriptionReconnectPolicy.PoolFacts(prev.Infos, _connectedName, infos);
		// The new view is published before the orchestrator is notified, so its callbacks read the
		// updated servers and selection.
		_subscription = new SubscriptionView(servers, infos, selection,
			!string.IsNullOrEmpty(store.UserUUID), store.HasSubscription);
		AuthStore auth = AuthStore.Instance;
		if (SubscriptionErasePolicy.IsEraseWhileSignedIn(prev.HasSubscription, store.HasSubscription, auth.IsSignedIn, auth.IsSigningOut))
			_orchestrator?.SubscriptionErased();
		if (pool.Item3)
			Volatile.Write(ref _leftSlowPoolUnix, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
		if (serversChanged)
		{
			_orchestrator?.UpdateServers(servers);
			_orchestrator?.SubscriptionServersChanged(servers, pool.Item1, pool.Item2);
		}
	}

	private void OnSnapshot(ConnectOrchestratorSnapshot snap)
	{
		// Set on the calling thread before marshaling, so ConnectedName() and the next
		// SyncSubscription see it at once.
		_connectedName = snap.ConnectedServer;
		NoteStatusEdges(snap);
		var ui = _ui;
		if (ui is null || ui.HasThreadAccess)
		{
			Apply(snap);
			return;
		}
		ui.TryEnqueue(() => Apply(snap));
	}

	private void NoteStatusEdges(ConnectOrchestratorSnapshot snap)
	{
		TunnelStatus? prev = _prevStatus;
		_prevStatus = snap.Status;
		// On the Connecting to Connected edge, pool facts are recomputed for the newly connected
		// server using the current infos as both old and new. It then returns without the refresh
		// check.
		if (prev is TunnelStatus.Connecting && snap.Status is TunnelStatus.Connected)
		{
			SubscriptionView view = _subscription;
			var pool = SubscriptionReconnectPolicy.PoolFacts(view.Infos, snap.ConnectedServer, view.Infos);
			_orchestrator?.SubscriptionServersChanged(view.Servers, pool.Item1, pool.Item2);
			return;
		}
		bool wasConnecting = prev is TunnelStatus.Connecting;
		bool landed = snap.Status is TunnelStatus.Disconnected or TunnelStatus.Error;
		// Otherwise RefreshCadence decides whether a landing in Disconnected or Error right after
		// Connecting warrants a refresh, given the milliseconds since the last deliberate
		// disconnect.
		if (RefreshCadence.ShouldRefreshOnLanding(wasConnecting, landed,
			Environment.TickCount64 - Volatile.Read(ref _lastDisconnectTick)))
			RefreshSubscriptionOnUi();
	}

	private static DateTimeOffset? ClaimedAt()
	{
		long claimed = SubscriptionStore.Instance.ClaimedAtUnix;
		// Zero or a negative value means no claim time and gives null; LeftSlowPoolAt follows the
		// same rule.
		return claimed <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(claimed);
	}

	private DateTimeOffset? LeftSlowPoolAt()
	{
		long left = Volatile.Read(ref _leftSlowPoolUnix);
		return left <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(left);
	}

	private void Apply(ConnectOrchestratorSnapshot snap)
	{
		State = snap.Status switch
		{
			TunnelStatus.Connecting => Status.Connecting,
			TunnelStatus.Connected or TunnelStatus.Degraded => Status.Connected,
			TunnelStatus.Disconnecting => Status.Disconnecting,
			TunnelStatus.Error => Status.Error,
			_ => Status.Disconnected
		};
		ConnectedSince = snap.ConnectedSince;
		string? name = snap.ConnectedServer;
		ServerInfo? server = null;
		if (name is not null)
			server = SubscriptionStore.Instance.Servers.FirstOrDefault(s => s.Id == name)
				?? new ServerInfo { Name = name };
		ConnectedServer = server;
		LastErrorKey = snap.ErrorKey;
		// LastError and LastErrorKey are null together; otherwise LastError is the localized text
		// for the key.
		LastError = snap.ErrorKey is { } key ? Localization.T(key) : null;
		NoticeKey = snap.NoticeKey;
		NoticeTone = snap.Tone;
		Presented = snap.Presented;
	}

	internal static string StatusErrorFor(Exception e, Func<string, string> t)
	{
		string noTunnel = t("connect.err.no_tunnel");
		// Only an exact match with the localized no_tunnel text is passed through; any other
		// message becomes the generic start_failed text.
		return e.Message == noTunnel ? noTunnel : t("connect.err.start_failed");
	}

	internal static string TelemetryMessage(Exception e) =>
		TelemetryMessage(e, s => AppLog.Redact(s, false));

	internal static string TelemetryMessage(Exception e, Func<string, string> redact)
	{
		try
		{
			// A Win32Exception reports just its native code, not its message. Other messages are
			// redacted, and if redaction throws, the type name is returned.
			if (e is Win32Exception w)
				return $"Win32Exception (native error {w.NativeErrorCode})";
			return redact(e.Message ?? "");
		}
		catch
		{
			return e.GetType().Name;
		}
	}

	private readonly HostSessionEndingHook _sessionEnding = new();

	private readonly object _sessionGate = new();
	private bool _sessionSwitchAttached;
	/// <summary>
	/// Carried between events so the policy knows whether the session is already away; guarded by
	/// _sessionGate.
	/// </summary>
	private bool _sessionAway;

	private void AttachSessionSwitch()
	{
		// The flag is flipped under the lock so attach and detach each take effect once. The event
		// subscription itself is made outside the lock.
		lock (_sessionGate)
		{
			if (_sessionSwitchAttached) return;
			_sessionSwitchAttached = true;
		}
		HostSessionEndingHook.Subscribe(() =>
		{
			SystemEvents.SessionSwitch += OnSessionSwitch;
		});
	}

	private void DetachSessionSwitch()
	{
		lock (_sessionGate)
		{
			if (!_sessionSwitchAttached) return;
			_sessionSwitchAttached = false;
		}
		SystemEvents.SessionSwitch -= OnSessionSwitch;
	}

	private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
	{
		try
		{
			// Any reason not listed maps to SessionChange.Unknown.
			var change = e.Reason switch
			{
				SessionSwitchReason.ConsoleConnect => SessionChange.ConsoleConnect,
				SessionSwitchReason.ConsoleDisconnect => SessionChange.ConsoleDisconnect,
				SessionSwitchReason.RemoteConnect => SessionChange.RemoteConnect,
				SessionSwitchReason.RemoteDisconnect => SessionChange.RemoteDisconnect,
				SessionSwitchReason.SessionLogon => SessionChange.Logon,
				SessionSwitchReason.SessionLogoff => SessionChange.Logoff,
				SessionSwitchReason.SessionLock => SessionChange.Lock,
				SessionSwitchReason.SessionUnlock => SessionChange.Unlock,
				SessionSwitchReason.SessionRemoteControl => SessionChange.RemoteControl,
				_ => SessionChange.Unknown
			};
			SessionSwitchVerdict v;
			// Deciding and storing the away state under one lock keeps concurrent switch events
			// from reading a stale value.
			lock (_sessionGate)
			{
				v = SessionSwitchPolicy.Decide(change, _sessionAway);
				_sessionAway = v.Away;
			}
			AppLog.Info($"app: session switch {change} action={v.Action}");
			// Unlock is a wake edge: let the subscription store know on the UI
			// thread.
			if (change == SessionChange.Unlock)
				_ui?.TryEnqueue(SubscriptionStore.Instance.NotifyWake);
			// SessionAway goes to the orchestrator and Reconnect asks the supervisor for a manual
			// start; any other action is only logged.
			if (v.Action == SessionSwitchAction.SessionAway)
				_orchestrator?.SessionAway();
			else if (v.Action == SessionSwitchAction.Reconnect)
				_supervisor?.RequestManualStart();
		}
		catch (Exception ex) { AppLog.Warn("app: session switch failed (" + ex.GetType().Name + ")"); }
	}

	// Effective tunnel routing, from the orchestrator.
	public RoutingSelection? ActiveRouting => _orchestrator?.ActiveRouting;

	/// <summary>
	/// Does nothing until an orchestrator exists.
	/// </summary>
	public void ReconnectForRoutingChange()
	{
		_orchestrator?.ReconnectForRoutingChange();
	}
}
