/*
 * Keeps the signed-in account's subscription, server list and server selection in one observable
 * singleton that views bind to. At construction it loads canned smoke-screen data or a saved
 * snapshot that is checked against the current account. RefreshAsync fetches /me, and /sub when
 * /me carries no list, applying only answers from the current session and the newest issued
 * request, then saves a new snapshot. An account with no subscription may start a background free
 * claim, which refreshes again on success or erases the entitlement when it stops. StartCadence
 * arms a timer whose ticks poll /me cheaply and run a full refresh only on a material change;
 * CadenceTickAsync and PollAsync share the polling and timing fields.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Services;

public partial class SubscriptionStore : ObservableObject
{
    // Initialization is thread-safe by construction: `Lazy<T>` defaults to
    // `LazyThreadSafetyMode.ExecutionAndPublication`, so the instance is built
    // exactly once even if `Instance` is first touched from a background thread.
    private static readonly Lazy<SubscriptionStore> _instance = new(() => new SubscriptionStore());
    /// <summary>
    /// The constructor is private, so every caller shares this one instance.
    /// </summary>
    public static SubscriptionStore Instance => _instance.Value;

    /// <summary>
    /// The toolkit generates a public Subscription property with change notification;
    /// HasSubscription and IsFree read it.
    /// </summary>
    [ObservableProperty]
    private SubscriptionPayload? _subscription;

    /// <summary>
    /// Holds the subscription block of the last applied /me. IsGrace, IsFree, IsThrottled and the
    /// cadence read it, and only this class can set it.
    /// </summary>
    private SubscriptionInfo? _info;
    public SubscriptionInfo? Info
    {
        get => _info;
        private set => SetProperty(ref _info, value);
    }

    // Whether the server says this account has already used its trial.
    private bool? _trial7Used;
    /// <summary>
    /// Null means not known yet. Only an applied /me sets it and only Clear resets it, so a failed
    /// /me leaves the last known value.
    /// </summary>
    public bool? Trial7Used
    {
        get => _trial7Used;
        private set => SetProperty(ref _trial7Used, value);
    }

    /// <summary>
    /// A plain property that raises no change notification. Each refresh resets it to false, and
    /// only the newest issued request may set it to true.
    /// </summary>
    public bool LastRefreshReachedServer { get; private set; }

    // Sequencing lives in Core — see RefreshSequence.
    private readonly RefreshSequence _refreshSeq = new();

    /// <summary>
    /// Read-only views of the counters in _refreshSeq, which decide whether a result may still
    /// apply.
    /// </summary>
    public long RefreshIssuedSeq => _refreshSeq.Issued;
    public long RefreshAppliedSeq => _refreshSeq.Applied;

    public bool HasSubscription => Subscription?.CanConnect ?? false;
    public bool IsGrace => Info?.State == "grace";
    /// <summary>
    /// Info's own flag comes first; only when Info is null, as after a snapshot restore before any
    /// /me, does the plan type decide.
    /// </summary>
    public bool IsFree => Info?.IsFree ?? PlanTypes.IsFree(Subscription?.PlanType);
    /// <summary>
    /// Comparing with true makes a missing Info or FreeTier read as not throttled.
    /// </summary>
    public bool IsThrottled => Info?.FreeTier?.Throttled == true;

    /// <summary>
    /// Refresh, restore and erase clear this collection and refill it in place rather than
    /// assigning a new one.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ServerInfo> _servers = new();

    /// <summary>
    /// Starts as Auto. A manual choice names one server id, and PersistSnapshot saves it through
    /// ServerSelectionRules.ToSnapshot.
    /// </summary>
    [ObservableProperty]
    private ServerSelection _selection = new ServerSelection.Auto();

    /// <summary>
    /// Derived from Selection by HighlightedServer. SelectAuto, EraseEntitlement and Clear set it
    /// to null directly.
    /// </summary>
    [ObservableProperty]
    private ServerInfo? _selectedServer;

    /// <summary>
    /// Always copied from AuthStore rather than from a payload, so it matches the stored
    /// credentials.
    /// </summary>
    [ObservableProperty]
    private string? _userUUID;

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    private string? _lastError;

    /// <summary>
    /// Clear swaps in a new gate. ClaimAsync keeps the gate it began with and treats itself as
    /// stale once this field points elsewhere.
    /// </summary>
    private FreeClaimGate _claimGate = new();

    /// <summary>Unix seconds of the last free activation that granted, 0 if none.</summary>
    public long ClaimedAtUnix => Volatile.Read(ref _claimedAtUnix);
    /// <summary>
    /// Written only with Volatile.Write, in ClaimAsync after awaits and in Clear, and read with
    /// Volatile.Read.
    /// </summary>
    private long _claimedAtUnix;

    [ObservableProperty]
    private bool _isClaiming;

    [ObservableProperty]
    private string? _lastErrorCode;

    /// <summary>True if Servers is a saved list, not a successful fetch.</summary>
    [ObservableProperty]
    private bool _usingCachedConfig;

    /// <summary>True when the last failure was transport-class
    /// rather than a verdict from the server.</summary>
    [ObservableProperty]
    private bool _lastErrorTransport;

    /// <summary>
    /// Stays at its default until something completes, so the first RefreshIfNeededAsync always
    /// runs. Clear resets it.
    /// </summary>
    private DateTimeOffset _lastRefresh;

    /// <summary>
    /// Both parts are needed. For example, five servers with a null UUID do not count as a usable
    /// cache.
    /// </summary>
    private bool HasUsableCache => Servers.Count > 0 && !string.IsNullOrEmpty(UserUUID);

    /// <summary>
    /// Smoke-screen mode takes precedence; otherwise the saved snapshot seeds the state before any
    /// refresh.
    /// </summary>
    private SubscriptionStore()
    {
        if (SmokeScreenMode.Active is { } screen)
            ApplySmokeScreen(screen);
        else
            RestoreSnapshot();
    }

    private void ApplySmokeScreen(SmokeScreen screen)
    {
        // A null canned payload models an account with nothing: it sets only the error code and
        // leaves Servers empty.
        var canned = SmokeScreenData.Subscription(screen);
        AppLog.Info($"subscription: smoke screen data, plan {(canned == null ? "none" : canned.PlanType)}");
        if (canned == null)
        {
            LastErrorCode = "no_subscription";
            return;
        }
        Subscription = canned;
        UserUUID = AuthStore.Instance.UserUuid;
        foreach (var s in canned.Servers) Servers.Add(s);
    }

    /// <summary>
    /// The checks run in order: not signed in, then no snapshot, then wrong owner. Each ends the
    /// restore, and the first and third also delete the saved file.
    /// </summary>
    private void RestoreSnapshot()
    {
        if (!AuthStore.Instance.IsSignedIn)
        {
            // A previous session's snapshot must not survive into a signed-out start.
            SubSnapshotStore.Clear();
            return;
        }
        var snap = SubSnapshotStore.Load();
        if (snap == null) return;
        // A plan cached by one login must not greet the next account that lands on this machine.
        if (!CredentialStore.SnapshotBelongsTo(snap.Owner, AuthStore.Instance.AccountId))
        {
            AppLog.Info("subscription: snapshot belongs to another account, dropped");
            SubSnapshotStore.Clear();
            return;
        }
        // A snapshot taken with other caps is still used. This only logs, because the next refresh
        // replaces it.
        if (CredentialStore.SnapshotNeedsRefresh(snap.Caps, "hy2,hy2sig1,week7"))
            AppLog.Info("subscription: snapshot was fetched with other caps, the first refresh replaces it");
        // The rebuilt payload carries only plan type, expiry and device limit. Every other
        // subscription field stays at its default until a refresh.
        if (snap.Plan != null)
            Subscription = new SubscriptionPayload
            {
                PlanType = snap.Plan.PlanType,
                ExpiresAt = snap.Plan.ExpiresAt,
                MaxDevices = snap.Plan.MaxDevices
            };
        UserUUID = AuthStore.Instance.UserUuid;
        Servers.Clear();
        foreach (var s in snap.Servers) Servers.Add(s);
        // Selection is set before the highlight is computed, and after Servers is filled, because
        // HighlightedServer looks ids up in Servers.
        Selection = ServerSelectionRules.FromSnapshot(snap.SelectionMode, snap.SelectedServerId);
        SelectedServer = HighlightedServer();
        // The migrated selection is written back to disk, so the legacy form is converted only
        // once.
        if (ServerSelectionRules.IsLegacySnapshot(snap.SelectionMode, snap.SelectedServerId))
        {
            AppLog.Info("subscription: legacy selection migrated to auto");
            snap.SelectionMode = "auto";
            snap.SelectedServerId = null;
            SubSnapshotStore.Save(snap);
        }
    }

    // Plain id list for Core — keeps the rules free of Models and testable headless.
    private string[] ServerIds() => Servers.Select(x => x.Id).ToArray();

    /// <summary>
    /// Each server is mapped to its dial-plan form, and the names of the servers
    /// DialPlanner.AutoRailServers keeps serve as ids.
    /// </summary>
    private string[] PlannableIds()
    {
        var all = Servers.Select(ServerHintMap.ToPlanServer).ToArray();
        // Auto plans from the same rail set the dialer picks from, so an auto pill
        // shows the server auto would actually take.
        return DialPlanner.AutoRailServers(all).Select(p => p.Name).ToArray();
    }

    /// <summary>
    /// HighlightedId picks an id from the selection and the plannable ids. An id that is absent
    /// from Servers gives null instead of a stale entry.
    /// </summary>
    private ServerInfo? HighlightedServer()
    {
        var id = ServerSelectionRules.HighlightedId(Selection, PlannableIds());
        return id == null ? null : Servers.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Skipped in smoke-screen mode, so canned data never reaches disk. The stored owner lets
    /// RestoreSnapshot reject it for another account.
    /// </summary>
    private void PersistSnapshot()
    {
        if (SmokeScreenMode.Active != null) return;
        var snap = new SubSnapshotStore.SubSnapshot();
        snap.Plan = Subscription == null ? null : new SubSnapshotStore.PlanSnap
        {
            PlanType = Subscription.PlanType,
            ExpiresAt = Subscription.ExpiresAt,
            MaxDevices = Subscription.MaxDevices
        };
        // ToList copies the items, so later edits to Servers do not change the snapshot object.
        snap.Servers = Servers.ToList();
        (snap.SelectionMode, snap.SelectedServerId) = ServerSelectionRules.ToSnapshot(Selection);
        snap.Owner = AuthStore.Instance.AccountId;
        // Must equal the caps string that RestoreSnapshot checks, or every restore logs that it
        // needs a refresh.
        snap.Caps = "hy2,hy2sig1,week7";
        SubSnapshotStore.Save(snap);
    }

    /// <summary>
    /// Issues a sequence number, fetches /me and maybe /sub, and then takes one of several
    /// outcomes. It can discard the result, erase the entitlement, start a claim, keep the cached
    /// servers or apply the new list. Every outcome still clears IsRefreshing and records at most
    /// one telemetry outcome.
    /// </summary>
    public async Task RefreshAsync(string trigger = "refresh")
    {
        if (SmokeScreenMode.Active != null) return;
        var seq = _refreshSeq.Issue();
        IsRefreshing = true;
        LastRefreshReachedServer = false;
        // The /config fetch is fire-and-forget; its failure is only logged and never changes the
        // refresh outcome.
        _ = Task.Run(async () =>
        {
            try
            {
                var cfg = await APIClient.Instance.ConfigAsync();
                ControlPlane.Learn(cfg.Domains.Select(d => "https://" + d));
            }
            catch (Exception e)
            {
                // The next refresh learns instead: the hosts to ask move slowly.
                AppLog.Info($"control-plane: /config not fetched ({e.GetType().Name})");
            }
        });
        // Captured before any await. Each later IsCurrentSession check compares against it, so a
        // logout or relogin mid-fetch discards the result.
        var tokenAtRequest = AuthStore.Instance.GetCurrentToken();
        // One fetch, one outcome record.
        // Only authed fetches count: the pre-login boot one has nothing a funnel can use.
        var fetchOn = !string.IsNullOrEmpty(tokenAtRequest);
        var fetchTrigger = trigger;
        // Captured before the fetch, so the failure record reports the cache state at the start.
        var hadCache = HasUsableCache;
        var fetchWatch = System.Diagnostics.Stopwatch.StartNew();
        // Switched to "sub" just before the second call, so fetchFail names the step that failed
        // and reads that step's transport record.
        var fetchStep = "me";
        if (fetchOn)
            LogFetch(SubscriptionFetchTelemetry.Attempt(fetchTrigger, hadCache));
        // "me,sub" means a second round trip, so its transport record is "me/sub". Both "me+sub"
        // and "me" read the "me" record.
        void fetchOk(string steps, bool hasSub, int servers)
        {
            if (!fetchOn) return;
            var t = APIClient.Instance.Transport(steps == "me,sub" ? "me/sub" : "me");
            LogFetch(SubscriptionFetchTelemetry.Ok(fetchTrigger, steps, hasSub, servers,
                t?.HostIdx ?? -1, fetchWatch.ElapsedMilliseconds));
        }
        void fetchFail(string kind)
        {
            if (!fetchOn) return;
            var t = APIClient.Instance.Transport(fetchStep == "sub" ? "me/sub" : "me");
            LogFetch(SubscriptionFetchTelemetry.Fail(fetchTrigger, fetchStep, kind,
                t?.Http, t?.UrlError, t?.HostIdx ?? -1, fetchWatch.ElapsedMilliseconds,
                hadCache));
        }
        try
        {
            var me = await APIClient.Instance.MeInlineAsync();
            // Only the newest issued request may report that the server was reached; an older
            // request that finishes later leaves the flag alone.
            if (_refreshSeq.IsNewest(seq)) LastRefreshReachedServer = true;
            if (!AuthStore.Instance.IsCurrentSession(tokenAtRequest))
            {
                AppLog.Info("subscription: refresh result arrived after the session changed, discarded");
                fetchFail("session_changed");
                return;
            }
            // Only the newest issued request may apply, or erase for lack of subscription.
            if (_refreshSeq.IsSuperseded(seq))
            {
                AppLog.Info("subscription: refresh result older than the applied one, discarded");
                fetchFail("superseded");
                return;
            }
            // The account flag arrives on every /me answer, entitlement or not.
            // It stays cached when /me fails outright.
            Trial7Used = me.Account.Trial7Used;
            Info = me.Subscription;
            // Recorded as applied before the branch, so the no-entitlement outcome below also
            // counts as this request's applied result.
            _refreshSeq.Advance(seq);
            var branch = MeDecode.Branch(me.Subscription, me.Sub != null);
            // Expired and Suspended erase at once. NoSubscription first asks HoldForClaim; when it
            // returns true, nothing is erased now and the claim later refreshes or erases.
            if (branch is MeBranch.NoSubscription or MeBranch.Expired or MeBranch.Suspended)
            {
                // An account with nothing first tries the free claim; one attempt per gate.
                if (!(branch == MeBranch.NoSubscription && HoldForClaim(tokenAtRequest)))
                {
                    AppLog.Info($"subscription: /me says no entitlement ({branch}), erased");
                    UsingCachedConfig = false;
                    LastError = Localization.T("error.no_subscription");
                    LastErrorCode = "no_subscription";
                    LastErrorTransport = false;
                    EraseEntitlement(tokenAtRequest);
                }
                // Set on both the claim and erase paths, so RefreshIfNeededAsync waits two minutes
                // before asking again.
                _lastRefresh = DateTimeOffset.UtcNow;
                fetchOk("me", false, 0);
                return;
            }
            // /me may carry the server list inline; otherwise a second round trip fetches it.
            var steps = me.Sub != null ? "me+sub" : "me,sub";
            var sub = me.Sub;
            if (sub == null)
            {
                fetchStep = "sub";
                sub = await APIClient.Instance.SubAsync();
                if (!AuthStore.Instance.IsCurrentSession(tokenAtRequest))
                {
                    AppLog.Info("subscription: refresh result arrived after the session changed, discarded");
                    fetchFail("session_changed");
                    return;
                }
                if (_refreshSeq.IsSuperseded(seq))
                {
                    AppLog.Info("subscription: refresh result older than the applied one, discarded");
                    fetchFail("superseded");
                    return;
                }
            }
            // An empty list never replaces a usable cache. For example, with 12 cached servers and
            // 0 returned, Servers keeps 12 and telemetry reports 0; the plan is updated but the
            // credentials are not rewritten.
            if (sub.Servers.Count == 0 && HasUsableCache)
            {
                AppLog.Warn($"subscription: server returned 0 nodes, keeping {Servers.Count} cached nodes");
                Subscription = sub;
                _refreshSeq.Advance(seq);
                ClearRefreshError();
                UsingCachedConfig = true;
                _lastRefresh = DateTimeOffset.UtcNow;
                PersistSnapshot();
                fetchOk(steps, true, 0);
                return;
            }
            Subscription = sub;
            _refreshSeq.Advance(seq);
            // Stored under the token of this request. A vault write failure is only logged and the
            // refresh continues.
            var credResult = AuthStore.Instance.Credentials.TryStoreCredentials(tokenAtRequest, sub.UserUuid, sub.Hy2KeyWrapped);
            if (credResult.Status == CredentialWriteStatus.WriteFailed)
                AppLog.Warn($"subscription: credentials not saved, vault {credResult.FailureKind}");
            // Read back from AuthStore after the store, so the UUID shown matches what the vault
            // holds.
            UserUUID = AuthStore.Instance.UserUuid;
            Servers.Clear();
            foreach (var server in sub.Servers) Servers.Add(server);
            // AfterRefresh reconciles the old selection with the new ids before the highlight is
            // recomputed.
            Selection = ServerSelectionRules.AfterRefresh(Selection, ServerIds());
            SelectedServer = HighlightedServer();
            ClearRefreshError();
            UsingCachedConfig = false;
            _lastRefresh = DateTimeOffset.UtcNow;
            PersistSnapshot();
            fetchOk(steps, true, sub.Servers.Count);
            AppLog.Info($"subscription: refreshed, plan {sub.PlanType}, {Servers.Count} nodes, grace {IsGrace}");
        }
        catch (APIException ex)
        {
            // A status of 0 means no HTTP response came back, so only a non-zero status counts as
            // reaching the server.
            if (_refreshSeq.IsNewest(seq)) LastRefreshReachedServer = ex.StatusCode > 0;
            if (!AuthStore.Instance.IsCurrentSession(tokenAtRequest))
            {
                AppLog.Info("subscription: refresh failed after the session changed, ignored");
                fetchFail("session_changed");
                return;
            }
            // Applied, so on screen — a result that loses this fight must not
            // make a still-valid plan look strained.
            if (_refreshSeq.IsSuperseded(seq))
            {
                AppLog.Info("subscription: refresh failed but a newer result was applied, ignored");
                fetchFail("superseded");
                return;
            }
            AppLog.Warn($"subscription: refresh failed, {(ex.ServerCode.Length > 0 ? ex.ServerCode : ex.ErrorKey)} (HTTP {ex.StatusCode})");
            fetchFail(SubscriptionFetchTelemetry.KindFor(ex.ErrorKey, ex.StatusCode));
            // A 503 with a usable cache is shown as cached config with no error, and it also
            // starts the two-minute wait. Without a cache it falls through to the error below.
            if (ex.StatusCode == 503 && HasUsableCache)
            {
                ClearRefreshError();
                UsingCachedConfig = true;
                _lastRefresh = DateTimeOffset.UtcNow;
                return;
            }
            UsingCachedConfig = false;
            LastError = ex.UserMessage();
            LastErrorCode = ex.ServerCode.Length > 0 ? ex.ServerCode : null;
            // A failure counts as transport-class on no response (status 0), on 429, or on the
            // generic HTTP error key.
            LastErrorTransport = ex.StatusCode is 0 or 429 || ex.ErrorKey == "error.http_generic";
            // Only server codes that FailureAdvances accepts count as a verdict: they apply, clear
            // Info and erase. Other failures keep the cached state and only show the error.
            if (RefreshSequence.FailureAdvances(ex.ServerCode))
            {
                _refreshSeq.Advance(seq);
                // The server's answer is a verdict on this account: erase.
                Info = null;
                EraseEntitlement(tokenAtRequest);
            }
        }
        catch (Exception ex)
        {
            // TCP drop mid-read, cache write failure, JSON decode, unexpected
            // status code.
            if (!AuthStore.Instance.IsCurrentSession(tokenAtRequest))
            {
                AppLog.Info($"subscription: refresh failed after the session changed, ignored ({ex.GetType().Name})");
                fetchFail("session_changed");
                return;
            }
            if (_refreshSeq.IsSuperseded(seq))
            {
                AppLog.Info($"subscription: refresh failed but a newer result was applied, ignored ({ex.GetType().Name})");
                fetchFail("superseded");
                return;
            }
            // This path never advances the sequence or erases anything, so the cached servers
            // stay. Only a JSON decode failure is marked transport-class.
            AppLog.Error("subscription: refresh failed with an unexpected error", ex);
            fetchFail(ex is System.Text.Json.JsonException ? "error.decode" : "error.unknown");
            UsingCachedConfig = false;
            LastError = ex is System.Text.Json.JsonException
                ? Localization.T("error.decode")
                : Localization.T("error.unexpected");
            LastErrorCode = null;
            LastErrorTransport = ex is System.Text.Json.JsonException;
        }
        finally
        {
            // Runs on every path, including discarded and superseded results.
            IsRefreshing = false;
        }
    }

    /// <summary>True if a free claim is in flight or was just started for this session.</summary>
    private bool HoldForClaim(string? tokenAtRequest)
    {
        // No free claim is tried without a session token; returning false lets the caller erase.
        if (string.IsNullOrEmpty(tokenAtRequest)) return false;
        // A claim already running keeps the erase on hold, and no second claim starts.
        if (_claimGate.InFlight) return true;
        // The gate is copied to a local so ClaimAsync can later tell whether Clear replaced it.
        var gate = _claimGate;
        // A gate that refuses to begin makes the caller erase as normal.
        if (!gate.TryBegin()) return false;
        IsClaiming = true;
        // Deliberately not awaited: the refresh that asked finishes on its own.
        _ = ClaimAsync(tokenAtRequest, gate);
        return true;
    }

    /// <summary>True if this task no longer owns the claim — logout or relogin.</summary>
    private bool ClaimStale(string? token, FreeClaimGate gate) =>
        !ReferenceEquals(gate, _claimGate) || !AuthStore.Instance.IsCurrentSession(token);

    /// <summary>
    /// Loops through attempts until the verdict is final, the gate stops giving delays, or the
    /// session or gate changes. A result is acted on only while this task still owns the claim.
    /// </summary>
    private async Task ClaimAsync(string token, FreeClaimGate gate)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var attempts = 0;
        try
        {
            ClaimVerdict verdict;
            bool granted;
            string outcomeName;
            do
            {
                attempts++;
                (verdict, outcomeName, granted) = await AttemptClaimAsync();
                if (ClaimStale(token, gate))
                {
                    AppLog.Info("subscription: free claim result arrived after the session changed, discarded");
                    return;
                }
                if (verdict != ClaimVerdict.Retry) break;
                // No next delay means the retries are used up, and that is treated as a stop.
                if (gate.NextDelaySecs() is not { } delay) { verdict = ClaimVerdict.Stop; break; }
                AppLog.Info($"subscription: free claim failed ({outcomeName}), retry in {delay} s");
                await Task.Delay(TimeSpan.FromSeconds(delay));
            } while (!ClaimStale(token, gate));
            // A Retry verdict remains only when the loop ended because the claim went stale during
            // the delay, so the method leaves without touching any state.
            if (verdict == ClaimVerdict.Retry) return;
            // Refresh is the success verdict. The stored claim time is set only when the outcome
            // name is exactly "granted", since other outcomes can also be judged Refresh.
            var ok = verdict == ClaimVerdict.Refresh;
            LogFetch(FreeClaimGate.OutcomeRecord(ok, outcomeName, attempts, watch.ElapsedMilliseconds));
            AppLog.Info($"subscription: free claim finished ({outcomeName}), {(ok ? "refreshing" : "stopped, erased")}");
            if (ok)
            {
                if (granted) Volatile.Write(ref _claimedAtUnix, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                gate.End(granted: true);
                IsClaiming = false;
                // IsClaiming is cleared before the refresh, so the UI stops showing the claim
                // while the new entitlement loads.
                await RefreshAsync("claim");
            }
            else
            {
                // A stopped claim ends the same way as a no-entitlement refresh: it sets the
                // error, erases and persists.
                gate.Stop();
                IsClaiming = false;
                UsingCachedConfig = false;
                LastError = Localization.T("error.no_subscription");
                LastErrorCode = "no_subscription";
                LastErrorTransport = false;
                EraseEntitlement(token);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"subscription: free claim failed unexpectedly ({ex.GetType().Name})");
            // When stale, IsClaiming is left alone, because it now belongs to the next session and
            // Clear has already reset it.
            if (!ClaimStale(token, gate)) { gate.Stop(); IsClaiming = false; }
        }
    }

    /// <summary>
    /// Never throws; every failure becomes a verdict. For example, an API error with status 502 is
    /// named "http_502" and retried only if IsTransient accepts 502, while status 0 is named
    /// "transport".
    /// </summary>
    private async Task<(ClaimVerdict, string, bool)> AttemptClaimAsync()
    {
        try
        {
            var claim = await APIClient.Instance.FreeActivateAsync();
            // With no embedded /me, Judge gets a null branch and decides from the outcome alone.
            var me = claim.Me == null
                ? (MeBranch?)null
                : MeDecode.Branch(claim.Me.Subscription, claim.Sub != null);
            var verdict = FreeClaimGate.Judge(claim.Outcome, me);
            var name = claim.Outcome.Length > 0 ? claim.Outcome : "unknown";
            return (verdict, name, string.Equals(claim.Outcome, "granted", StringComparison.Ordinal));
        }
        catch (APIException ex)
        {
            var verdict = FreeClaimGate.IsTransient(ex.StatusCode) ? ClaimVerdict.Retry : ClaimVerdict.Stop;
            return (verdict, ex.StatusCode != 0 ? $"http_{ex.StatusCode}" : "transport", false);
        }
        catch (Exception ex)
        {
            return (ClaimVerdict.Retry, ex is System.Text.Json.JsonException ? "decode" : "error", false);
        }
    }

    /// <summary>Used when the account has nothing.</summary>
    private void EraseEntitlement(string? tokenAtRequest)
    {
        // Clears the entitlement in memory and in the vault, then persists, so the saved snapshot
        // also shows an empty account. Selection and Info are left to the caller.
        Subscription = null;
        Servers.Clear();
        SelectedServer = null;
        UserUUID = null;
        var result = AuthStore.Instance.Credentials.TryClearCredentials(tokenAtRequest);
        if (result.Status == CredentialWriteStatus.WriteFailed)
            AppLog.Warn($"subscription: credentials not cleared on disk, vault {result.FailureKind}");
        PersistSnapshot();
    }

    private void ClearRefreshError()
    {
        // UsingCachedConfig is left to each caller, which sets it by its own outcome.
        LastError = null;
        LastErrorCode = null;
        LastErrorTransport = false;
    }

    /// <summary>One analytics record, never a user-visible failure.</summary>
    private static void LogFetch(TelemetryRecord record)
    {
        // Every exception is caught here, so telemetry can never fail a refresh or a claim.
        try { ((ITelemetrySink)Telemetry.Instance).Log(record); }
        catch (Exception ex) { AppLog.Warn($"subscription: fetch telemetry not queued ({ex.GetType().Name})"); }
    }

    public async Task RefreshIfNeededAsync()
    {
        // For example, a refresh completed 90 seconds ago skips this call. Failures that do not
        // set _lastRefresh allow an immediate retry.
        if ((DateTimeOffset.UtcNow - _lastRefresh).TotalMinutes < 2) return;
        await RefreshAsync("if_needed");
    }

    /// <summary>Server time, corrected — the cadence timer works in it.</summary>
    private static long CorrectedNow() =>
        DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ControlPlaneHttp.Clock.OffsetSecs;

    /// <summary>Arms the foreground cadence: a 30 s tick.
    /// Does nothing twice and only on a thread with a dispatcher queue.</summary>
    public void StartCadence()
    {
        // The timer exists at most once, and in smoke-screen mode it is never armed.
        if (_cadenceTimer != null || SmokeScreenMode.Active != null) return;   // screens keep single data
        var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        // Without a dispatcher queue it returns having done nothing, so a later call from a UI
        // thread can still arm it.
        if (queue == null) return;
        // Seeding the tick time means the first tick compares against the start, not against zero.
        _lastTickUnix = CorrectedNow();
        _cadenceTimer = queue.CreateTimer();
        _cadenceTimer.Interval = TimeSpan.FromSeconds(RefreshCadence.TickSecs);
        // The handler is async void, but CadenceTickAsync catches everything, so a tick can never
        // throw into the dispatcher.
        _cadenceTimer.Tick += async (_, _) => await CadenceTickAsync();
        _cadenceTimer.Start();
        // Address changes arrive off the UI thread and are queued onto the dispatcher. The guard
        // above ensures this is subscribed only once.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged +=
            (_, _) => queue.TryEnqueue(NotifyWake);
    }

    /// <summary>Wake hook: first thing after return to foreground or regained network.</summary>
    public void NotifyWake()
    {
        // Fire-and-forget, and the two-minute check in RefreshIfNeededAsync limits how often a
        // wake can refresh.
        if (AuthStore.Instance.IsSignedIn) _ = RefreshIfNeededAsync();
    }

    /// <summary>The 30 s tick: decide from what we already have, one rule object.</summary>
    private async Task CadenceTickAsync()
    {
        try
        {
            var now = CorrectedNow();
            // Computed and stored before any early return, so the tick time advances even when
            // signed out or busy.
            var woke = RefreshCadence.WokeFromSleep(now, _lastTickUnix);
            _lastTickUnix = now;
            // Ticks during a refresh or poll are skipped rather than queued.
            if (!AuthStore.Instance.IsSignedIn || IsRefreshing || _polling) return;
            if (woke)
            {
                AppLog.Info("subscription: wake after suspended clock, refreshing");
                await RefreshIfNeededAsync();
                return;
            }
            var tunnel = TunnelManager.Instance;
            var connected = tunnel.State == TunnelManager.Status.Connected;
            // A null result means no poll is scheduled under the current facts.
            var next = RefreshCadence.NextPollAt(
                new RefreshCadence.PollFacts(Info?.State, IsFree, IsThrottled, connected,
                    Info?.ExpiresAt ?? 0, Info?.GraceUntil),
                _lastPollUnix,
                tunnel.ConnectedSince?.ToUnixTimeSeconds() ?? 0);
            // A due poll still waits for any backoff set by a previous poll.
            if (next is long due && due <= now && now >= _deferUntilUnix)
                await PollAsync(now);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"subscription: cadence tick failed ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Set and cleared only in PollAsync, so ticks never start a second poll.
    /// </summary>
    private bool _polling;
    private long _lastPollUnix;
    /// <summary>
    /// The previous tick's corrected time, which WokeFromSleep compares with now.
    /// </summary>
    private long _lastTickUnix;
    private long _deferUntilUnix;               // backoff: no poll before this time
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _cadenceTimer;

    /// <summary>One cheap /me; the full refresh runs only when it actually saw a change.
    /// Network failures are swallowed silently — the next tick or wake retries, and a
    /// poll that cannot reach the server must never flip the connection UI.</summary>
    private async Task PollAsync(long now)
    {
        _polling = true;
        // Recorded before the call, so a failed poll still counts as the last poll for NextPollAt.
        _lastPollUnix = now;
        var tokenAtRequest = AuthStore.Instance.GetCurrentToken();
        try
        {
            var me = await APIClient.Instance.MeAsync();
            // Like refresh, the poll must not act on an answer from a previous session.
            if (!AuthStore.Instance.IsCurrentSession(tokenAtRequest))
                return;
            // The poll never sets Info itself. Only a material change triggers the full refresh,
            // which applies the new state.
            if (!RefreshCadence.ChangedMaterially(Info, me.Subscription)) return;
            AppLog.Info("subscription: poll saw a change, full refresh");
            await RefreshAsync("poll");
            // The backoff follows the refresh outcome: cached config defers by BusyDeferSecs and
            // an upgrade-required code by UpgradeDeferSecs. Any other result leaves the old
            // deadline, which is already past.
            if (UsingCachedConfig) _deferUntilUnix = now + RefreshCadence.BusyDeferSecs;
            else if (LastErrorCode == "client_upgrade_required") _deferUntilUnix = now + RefreshCadence.UpgradeDeferSecs;
        }
        catch (Exception ex)
        {
            AppLog.Info($"subscription: poll failed ({ex.GetType().Name})");
        }
        finally { _polling = false; }
    }

    /// <summary>Raised after a code typed here was redeemed.</summary>
    public event Action? RedeemedLocally;

    public async Task RedeemAsync(string code)
    {
        // A failed redeem throws to the caller before the event or the refresh runs.
        await APIClient.Instance.RedeemAsync(code);
        RedeemedLocally?.Invoke();
        await RefreshAsync();
    }

    /// <summary>Resets every device under this account on the server.</summary>
    public async Task ResetAllDevicesAsync()
    {
        // Changes no local state; the effect shows only after a later refresh.
        await APIClient.Instance.ResetDevicesAsync();
    }

    public void SelectServer(ServerInfo s)
    {
        var next = new ServerSelection.Manual(s.Id);
        // An equal selection returns early, so the snapshot is not rewritten.
        if (Selection == next) return;
        Selection = next;
        SelectedServer = HighlightedServer();
        PersistSnapshot();
    }

    public void SelectAuto()
    {
        if (Selection is ServerSelection.Auto) return;
        Selection = new ServerSelection.Auto();
        // In Auto the highlight is set straight to null rather than computed by HighlightedServer.
        SelectedServer = null;
        PersistSnapshot();
    }

    public void Clear()
    {
        // The sequence counters are not reset, so an in-flight refresh is stopped by its session
        // check instead. The saved snapshot is deleted at the end.
        Subscription = null;
        Info = null;
        Trial7Used = null;
        Servers.Clear();
        SelectedServer = null;
        Selection = new ServerSelection.Auto();
        UserUUID = null;
        LastError = null;
        LastErrorCode = null;
        LastErrorTransport = false;
        UsingCachedConfig = false;
        _lastRefresh = default;
        // Depends on the account, not on a cache: a previous account's claim
        // must not carry over to the next login.
        _claimGate = new FreeClaimGate();
        IsClaiming = false;
        Volatile.Write(ref _claimedAtUnix, 0);
        SubSnapshotStore.Clear();
    }
}
