/*
 * Turns attempt failures, unexpected drops and post-connect health reports into RecoveryVerdict
 * values for the caller to act on. Per-chain state (keyed by chain id, else attempt id) tracks
 * which one-shot recoveries a chain has already spent: credential refresh, list refresh and one
 * escape to an alternate node. A single health watch follows the connected session: OnConnected
 * sets G0, a degraded report moves it to G1 with a Wait, OnWaitElapsed moves it to G2 with a
 * baseline request (or to G3), and OnBaselineResult ends in G3. Drop reconnects, escapes and
 * post-connect reconnects are checked against Gate, and each one granted records an attempt there.
 */
using System.Globalization;

namespace SyveZa.Core;

/// <summary>
/// 恢复闸：把首连失败、意外断线与连接后降级三类恢复收拢成一张可独立测试的表。
/// 它是纯策略：只看注入的旗标来源、单调时钟、服务器列表与附加信息；不碰文件、环境变量、进程或网络。
/// 所有自动重连都经 <see cref="Gate"/> 限流。
/// </summary>
public sealed class RecoveryPolicy : IRecoveryPolicy {
    /// <summary>同时保留的链状态上限；超出时按插入序淘汰最旧的链。</summary>
    public const int ChainCapacity = 8;

    /// <summary>"安装被拒"的枚举码——唯一凭它走许可开通重试，永不用本地化消息文本。</summary>
    public const string AuthRejectedCode = "engine.auth_rejected";

    /// <summary>临时开通通知的正文键。</summary>
    public const string ProvisioningNoticeKey = "connect.provisioning";

    /// <summary>切节点被闸限流时，给连接页的诚实正文键。</summary>
    public const string EscapeRateLimitedNoticeKey = "connect.escape.rate_limited";

    /// <summary>本地基准探测最多带的主机数。</summary>
    public const int BaselineMaxHosts = 3;

    /// <summary>基准探测没有可用路径时的原因码；此时不下结论。</summary>
    public const string NoPathReason = "no_path";

    /// <summary>唯一被当作硬证据的降级原因。</summary>
    public const string HardEvidenceCause = "engine_handshake_failed";

    /// <summary>本地网络基准失败时记录的降级原因。</summary>
    public const string BaselineFailedCause = "local_network_baseline_failed";

    readonly IFlagSource flags;
    readonly IClock clock;
    readonly ITelemetrySink telemetry;
    readonly IConnectExtras extras;
    readonly EscapePicker escapePicker;
    /// <summary>
    /// Read afresh on every lookup, so a server list refreshed by the caller is seen by the next
    /// FindServer or PickAlternate call.
    /// </summary>
    readonly Func<IReadOnlyList<PlanServer>> servers;
    readonly Func<DateTimeOffset?> provisioningWindowStart;
    /// <summary>
    /// The default always returns false, which switches off the list-refresh branch of
    /// OnAttemptFailed.
    /// </summary>
    readonly Func<bool> listRefreshWanted;
    readonly Dictionary<string, ChainState> chains = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds keys in insertion order for eviction; looking up an existing chain does not reorder
    /// it, so eviction is first-in-first-out rather than least-recently-used.
    /// </summary>
    readonly Queue<string> chainOrder = new();
    /// <summary>
    /// Timestamps of granted credential refreshes, shared by all chains; AuthRefreshGate.Allow
    /// prunes it on every check.
    /// </summary>
    readonly List<DateTimeOffset> authRefreshStamps = new();
    /// <summary>
    /// Same scheme as the credential stamps but a separate window, so list refreshes and credential
    /// refreshes do not consume each other's allowance.
    /// </summary>
    readonly List<DateTimeOffset> listRefreshStamps = new();
    readonly ProvisioningRetryPolicy provisioning = new();
    /// <summary>
    /// Last provisioning window start seen; SyncProvisioningBudget compares against it to decide
    /// when the shared provisioning budget restarts.
    /// </summary>
    DateTimeOffset? provisioningStartSeen;
    /// <summary>
    /// The key of the one outstanding G1 wait; OnWaitElapsed rejects any other key, which is how
    /// superseded waits are ignored.
    /// </summary>
    string? healthWaitKey;
    SessionRef? healthSession;
    /// <summary>
    /// Cause from the degraded report, kept until the baseline result decides between hard-evidence
    /// and soft handling.
    /// </summary>
    string degradedCause = string.Empty;

    /// <summary>经此闸做的所有自动恢复的闸门。</summary>
    public AutoReconnectPolicy Gate { get; } = new();

    /// <summary>注入旗标来源、单调时钟、日志记录器、连接附加信息、切节点服务、服务器列表与开通窗口起点。</summary>
    public RecoveryPolicy(
        IFlagSource flags,
        IClock clock,
        ITelemetrySink telemetry,
        IConnectExtras extras,
        EscapePicker escapePicker,
        Func<IReadOnlyList<PlanServer>> servers,
        Func<DateTimeOffset?> provisioningWindowStart,
        Func<bool>? listRefreshWanted = null) {
        this.flags = flags ?? throw new ArgumentNullException(nameof(flags));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        this.extras = extras ?? throw new ArgumentNullException(nameof(extras));
        this.escapePicker = escapePicker ?? throw new ArgumentNullException(nameof(escapePicker));
        this.servers = servers ?? throw new ArgumentNullException(nameof(servers));
        this.provisioningWindowStart = provisioningWindowStart ?? throw new ArgumentNullException(nameof(provisioningWindowStart));
        // A null argument is allowed here only; the fallback is static, so it captures nothing.
        this.listRefreshWanted = listRefreshWanted ?? (static () => false);
    }

    /// <summary>本地网络可疑旗标——由本地基准失败置位。</summary>
    public bool LocalNetworkSuspect { get; private set; }

    /// <summary>健康观察阶段（G0/G1/G2/G3）。</summary>
    public RecoveryHealthStage HealthStage { get; private set; }

    /// <summary>被监护的会话标识。</summary>
    public string? HealthSessionId { get; private set; }

    /// <summary>卡顿不触发恢复。</summary>
    public RecoveryVerdict OnStall(AttemptBirth birth, string lastPhase) => new RecoveryVerdict.None();

    /// <summary>
    /// 连接成功：链收口为 L4，重置健康观察并从 G0 开始监护本次会话。
    /// </summary>
    public void OnConnected(AttemptBirth birth, HostConnected connected) {
        ArgumentNullException.ThrowIfNull(birth);
        // May create the chain here if no failure was seen first, subject to the same capacity
        // eviction.
        ChainOf(birth).Stage = RecoveryChainStage.L4;
        // Clears the previous session's wait key, session and cause before the new id is set, so a
        // late Wait or baseline result from the old session no longer matches.
        ResetHealth();
        HealthSessionId = birth.AttemptId;
        HealthStage = RecoveryHealthStage.G0;
        // The Connected status carries the clock's current time as its connect moment.
        ClearSuspectEntering(new TunnelStatus.Connected(clock.UtcNow));
    }

    /// <summary>
    /// 断开：清除隧道这一侧的健康关联，并按断开状态清网络问诊旗标。
    /// </summary>
    public void OnDisconnected() {
        // Same clearing as the start of OnUnexpectedDrop, but with no reconnect decision.
        ResetHealth();
        ClearSuspectEntering(new TunnelStatus.Disconnected());
    }

    /// <summary>
    /// Host events are accepted and ignored.
    /// </summary>
    public void OnHostEvent(HostEvent hostEvent) { }

    /// <summary>
    /// 清空隧道这一侧的健康关联。<b>唯一清零点</b>——<i>请勿</i>退化成散落的赋值。
    /// </summary>
    void ResetHealth() {
        HealthStage = RecoveryHealthStage.NoSession;
        HealthSessionId = null;
        healthWaitKey = null;
        healthSession = null;
        degradedCause = string.Empty;
    }

    /// <summary>按 <see cref="NoticeFlagPolicy.ClearsLocalNetworkSuspect"/> 决定进入该状态时是否清旗标。</summary>
    void ClearSuspectEntering(TunnelStatus entering) {
        // Only ever clears the flag; it is set only by a failed baseline in OnBaselineResult.
        if (NoticeFlagPolicy.ClearsLocalNetworkSuspect(entering)) LocalNetworkSuspect = false;
    }

    PlanServer? FindServer(string name) {
        // Linear scan with exact, case-sensitive name match; returns null when the name is absent
        // from the current list.
        foreach (var s in servers()) if (string.Equals(s.Name, name, StringComparison.Ordinal)) return s;
        return null;
    }

    /// <summary>
    /// Truncates toward zero: 59.9 s logs as 59 s.
    /// </summary>
    static long WholeSeconds(TimeSpan span) => (long)span.TotalSeconds;

    /// <summary>
    /// 隧道意外断开：主动停止或被替换的断开不恢复；其余经闸决定是否以原节点重连。
    /// </summary>
    public RecoveryVerdict OnUnexpectedDrop(SessionRef session, DropInfo drop) {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(drop);
        // Health is reset before the stop check, so even a user stop or a superseded drop ends the
        // current watch.
        ResetHealth();
        ClearSuspectEntering(new TunnelStatus.Disconnected());
        // These loss kinds return before Gate is consulted, so they neither use nor log an
        // attempt.
        if (drop.LossKind is HostLossKind.UserStop or HostLossKind.Superseded) return new RecoveryVerdict.None();
        var now = clock.UtcNow;
        // Uptime is passed to Gate so it can judge from how long the session lasted as well as
        // from the attempt window.
        var uptime = TimeSpan.FromSeconds(drop.UptimeS);
        var secs = WholeSeconds(uptime);
        // A non-null denial is logged with its wire text and no attempt is recorded.
        if (Gate.Verdict(uptime, now) is { } denial) {
            telemetry.Log(RecoveryTelemetry.AutoReconnect(session.Target, ok: false, AutoReconnectPolicy.DenialWire(denial),
                string.Create(CultureInfo.InvariantCulture, $"uptime={secs}s attempts_in_window={Gate.AttemptsInWindow(now)}")));
            return new RecoveryVerdict.None();
        }
        // Only a granted reconnect counts toward the window that later Verdict calls see.
        Gate.RecordAttempt(now);
        telemetry.Log(RecoveryTelemetry.AutoReconnect(session.Target, ok: true, "attempt",
            string.Create(CultureInfo.InvariantCulture, $"uptime={secs}s")));
        return new RecoveryVerdict.Reconnect(new RetryTarget(session.Target, ChainIntent.AutoRecover("drop_reconnect")));
    }

    /// <summary>同一次尝试报告会话已稳定时，通知闸门。</summary>
    public void OnStableSession(SessionRef session, HostStableSession report) {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(report);
        // Reports from a different attempt are ignored, so a stale attempt cannot mark the current
        // one stable.
        if (!string.Equals(session.AttemptId, report.AttemptId, StringComparison.Ordinal)) return;
        Gate.NoteStableSession(clock.UtcNow);
    }

    /// <summary>链键对应的阶段；未知链为 <c>null</c>。</summary>
    public RecoveryChainStage? ChainStageOf(string chainKey)
        => chains.TryGetValue(chainKey, out var state) ? state.Stage : null;

    /// <summary>链键是 ChainId ?? AttemptId。</summary>
    public static string ChainKeyOf(AttemptBirth birth) {
        ArgumentNullException.ThrowIfNull(birth);
        // Attempts that share a ChainId share one state; an attempt without one gets its own chain
        // keyed by its attempt id.
        return birth.ChainId ?? birth.AttemptId;
    }

    /// <summary>
    /// 尝试失败：HY2 鉴权被拒先走开通重试、再走一次凭据刷新；非 HY2 的可切换失败在自动恢复链里
    /// 可刷新一次服务器列表；其余交给切节点或落地。
    /// </summary>
    public RecoveryVerdict OnAttemptFailed(AttemptBirth birth, AttemptFailure failure) {
        ArgumentNullException.ThrowIfNull(birth); ArgumentNullException.ThrowIfNull(failure);
        var chain = ChainOf(birth);
        var now = clock.UtcNow;
        // The rail match is exact and case-sensitive.
        var isHy2 = string.Equals(birth.Rail, "hy2", StringComparison.Ordinal);
        var isAuthRejected = string.Equals(failure.ErrorCode, AuthRejectedCode, StringComparison.Ordinal);

        if (isAuthRejected && isHy2)
        {
            // Must run before NextDelay so a changed provisioning window first restarts the
            // budget.
            SyncProvisioningBudget();
            // A null delay means the provisioning budget is spent; control then falls through to
            // the credential-refresh step.
            if (provisioning.NextDelay(provisioningStartSeen, now) is { } waitWithAllowance) {
                telemetry.Log(RecoveryTelemetry.AutoReconnect(birth.Target, ok: true, "provisioning_retry",
                    string.Create(CultureInfo.InvariantCulture, $"n={provisioning.Used} delay={WholeSeconds(waitWithAllowance)}s")));
                chain.Stage = RecoveryChainStage.L1;
                return new RecoveryVerdict.RetryAfter(waitWithAllowance,
                    new RetryTarget(birth.Target, ChainIntent.ChainRetry("provisioning_retry")), ProvisioningNoticeKey);
            }
        }

        // 开通重试预算用尽后，每条链至多一次凭据刷新，并受刷新闸限速。
        if (isAuthRejected && isHy2 && !chain.Refreshed) {
            // Allow returns whether a refresh is permitted plus the stamps still in the window;
            // the list is replaced even on denial, so expired stamps are pruned either way.
            var (permitted, kept) = AuthRefreshGate.Allow(authRefreshStamps, now);
            authRefreshStamps.Clear();
            authRefreshStamps.AddRange(kept);
            if (permitted) {
                authRefreshStamps.Add(now);
                chain.Refreshed = true;
                // The failure is kept so OnCredentialRefreshed can still escape or land with it if
                // the refresh does not help.
                chain.PendingRefresh = failure;
                // False marks this as a credential refresh for OnCredentialRefreshed.
                chain.PendingList = false;
                chain.Stage = RecoveryChainStage.L2;
                return new RecoveryVerdict.NeedCredentialRefresh();
            }
        }

        // 非 HY2 的可切换失败：自动恢复链只允许一次列表刷新，同样受刷新闸限速。
        if (!isHy2 && ConnectEscapeRules.EscapableErrorCodes.Contains(failure.ErrorCode)
            && chain.Root == ChainIntentSource.AutoRecover && !chain.ListRefreshed && listRefreshWanted()) {
            var (permitted, kept) = AuthRefreshGate.Allow(listRefreshStamps, now);
            listRefreshStamps.Clear();
            listRefreshStamps.AddRange(kept);
            if (permitted) {
                listRefreshStamps.Add(now);
                chain.ListRefreshed = true;
                chain.PendingRefresh = failure;
                // True makes OnCredentialRefreshed take the list path even though the verdict type
                // is the same as for credentials.
                chain.PendingList = true;
                chain.Stage = RecoveryChainStage.L2;
                return new RecoveryVerdict.NeedCredentialRefresh();
            }
        }

        // Reached on any other failure and when a refresh gate or budget refused.
        return EscapeOrLand(birth, failure, chain, now);
    }

    /// <summary>
    /// 刷新方执行后调用：列表刷新后原节点已不在列表 → 原目标立即重试，否则切节点或落地；
    /// 凭据刷新成功 → 原节点立即重试；无挂起失败 → 落地；其余交给切节点或落地。
    /// </summary>
    public RecoveryVerdict OnCredentialRefreshed(AttemptBirth birth, bool refreshed) {
        ArgumentNullException.ThrowIfNull(birth);
        var chain = ChainOf(birth);
        // Pending state is consumed here, so a second call for the same chain finds nothing
        // pending and, with refreshed false, lands without a notice.
        var preFailure = chain.PendingRefresh;
        chain.PendingRefresh = null;
        var wantList = chain.PendingList;
        chain.PendingList = false;
        // The list path takes precedence; the refreshed argument is not consulted when a list
        // refresh was pending.
        if (wantList && preFailure is { }) {
            // When the target is gone from the refreshed list, the original target is retried at
            // once with an empty notice key.
            if (FindServer(birth.Target) is null) {
                chain.Stage = RecoveryChainStage.L2;
                return new RecoveryVerdict.RetryAfter(TimeSpan.Zero,
                    new RetryTarget(birth.Target, ChainIntent.ChainRetry("list_refresh_retry")),
                    string.Empty);
            }
            // A target still present after the refresh is handled as the original failure.
            return EscapeOrLand(birth, preFailure, chain, clock.UtcNow);
        }
        if (refreshed) {
            chain.Stage = RecoveryChainStage.L2;
            return new RecoveryVerdict.RetryAfter(TimeSpan.Zero,
                new RetryTarget(birth.Target, ChainIntent.ChainRetry("auth_refresh_retry")), string.Empty);
        }
        // No pending failure and no successful refresh: land as finished, with no notice.
        if (preFailure == null) { chain.Stage = RecoveryChainStage.L4; return new RecoveryVerdict.Land(null); }
        return EscapeOrLand(birth, preFailure, chain, clock.UtcNow);
    }

    /// <summary>
    /// 可切换的失败在每条链上至多切一次候补节点（受闸限流）；否则落地。
    /// </summary>
    RecoveryVerdict EscapeOrLand(
        AttemptBirth birth,
        AttemptFailure failure,
        ChainState chain,
        DateTimeOffset now) {
        // Whether the origin may escape depends on its rail and what decided it, separately from
        // the error code.
        var originEscapable = ConnectEscapeRules.Escapable(birth.Rail, birth.DecidedBy);
        if (ConnectEscapeRules.EscapableErrorCodes.Contains(failure.ErrorCode)
            && originEscapable && !chain.Escaped && FindServer(birth.Target) is { } origin) {
            var alternate = escapePicker.PickAlternate(
                origin, servers(), AutoRecoverRules(chain));
            if (alternate is not null) {
                // Zero uptime is passed; only a RateLimited denial blocks below, and any other
                // denial lets the escape proceed.
                var veto = Gate.Verdict(TimeSpan.Zero, now);
                if (veto == AutoReconnectDenial.RateLimited) {
                    telemetry.Log(RecoveryTelemetry.AutoReconnect(birth.Target, ok: false, "first_connect_rate_limited",
                        string.Create(CultureInfo.InvariantCulture, $"from={birth.Target} reason={failure.ErrorCode} attempts_in_window={Gate.AttemptsInWindow(now)}")));
                    // Rate limiting closes the chain with a notice key explaining why no switch
                    // happened.
                    chain.Stage = RecoveryChainStage.L4;
                    return new RecoveryVerdict.Land(EscapeRateLimitedNoticeKey);
                }
                // Marked before returning, so a failure on the alternate cannot escape again on
                // this chain.
                chain.Escaped = true;
                Gate.RecordAttempt(now);
                telemetry.Log(RecoveryTelemetry.AutoReconnect(alternate.Name, ok: true, "first_connect_alternate",
                    string.Create(CultureInfo.InvariantCulture, $"from={birth.Target} reason={failure.ErrorCode}")));
                chain.Stage = RecoveryChainStage.L3;
                return new RecoveryVerdict.Escape(new RetryTarget(alternate.Name,
                    ChainIntent.ChainRetry("first_connect_alternate")));
            }
        }
        // Any case without an alternate, or without an escapable failure, ends the chain with no
        // notice.
        chain.Stage = RecoveryChainStage.L4;
        return new RecoveryVerdict.Land(null);
    }

    /// <summary>
    /// True only when the fail_chain flag is on and the chain began as an automatic recovery.
    /// </summary>
    bool AutoRecoverRules(ChainState chain)
        => flags.IsOn("fail_chain") && chain.Root == ChainIntentSource.AutoRecover;

    void SyncProvisioningBudget() {
        // 开通窗口起点变化时重置开通重试预算。
        var seed = provisioningWindowStart();
        // Nullable comparison: a change to or from null also restarts the budget.
        if (seed != provisioningStartSeen) {
            provisioning.Reset();
            provisioningStartSeen = seed;
        }
    }

    /// <summary>
    /// 取（或新建）该尝试所属的链状态；至多保留 <see cref="ChainCapacity"/> 条。
    /// </summary>
    ChainState ChainOf(AttemptBirth birth) {
        var key = ChainKeyOf(birth);
        if (chains.TryGetValue(key, out var state)) return state;
        // Only a newly created chain can reset the shared provisioning budget, and only when its
        // intent's reset scope includes one-shot budgets.
        if ((birth.Intent.ResetScope & ChainResetScope.OneShotBudgets) != 0) provisioning.Reset();
        var chain = new ChainState(birth.Intent.Source);
        chains.Add(key, chain);
        chainOrder.Enqueue(key);
        while (chainOrder.Count > ChainCapacity) chains.Remove(chainOrder.Dequeue());
        return chain;
    }

    /// <summary>G1 观察宽限——2 秒。</summary>
    public static readonly TimeSpan DegradedSettle = TimeSpan.FromSeconds(2);

    /// <summary>按尝试切片的观察结果键。</summary>
    public static string WaitKeyFor(string attemptId) => "g1:" + attemptId;

    /// <summary>
    /// 健康通知：G0 上的 degraded 进入 G1 并等待 <see cref="DegradedSettle"/>；
    /// 观察中的 recovered 记录恢复并回到 G0。
    /// </summary>
    public RecoveryVerdict OnHealth(SessionRef session, HostHealth health) {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(health);
        // Reports from any session other than the watched one are ignored, including when nothing
        // is watched.
        if (HealthSessionId is null || !string.Equals(session.AttemptId, HealthSessionId, StringComparison.Ordinal))
            return new RecoveryVerdict.None();
        if (string.Equals(health.State, RecoveryTelemetry.StateDegraded, StringComparison.Ordinal)) {
            // A degraded report in G1, G2 or G3 is ignored, so only the first report starts a
            // wait.
            if (HealthStage != RecoveryHealthStage.G0) return new RecoveryVerdict.None();
            telemetry.Log(RecoveryTelemetry.TunnelHealth(session.Target, RecoveryTelemetry.StateDegraded, health.Cause, 0));
            // Session and cause are stored for the baseline host list and the later hard or soft
            // decision.
            healthSession = session; degradedCause = health.Cause;
            healthWaitKey = WaitKeyFor(session.AttemptId); HealthStage = RecoveryHealthStage.G1;
            return new RecoveryVerdict.Wait(DegradedSettle, healthWaitKey);
        }
        // A recovered report in G1, G2 or G3 returns to G0; clearing the wait key makes the
        // pending Wait stale, and leaving G2 makes a later baseline result stale.
        if (string.Equals(health.State, RecoveryTelemetry.StateRecovered, StringComparison.Ordinal) && HealthStage != RecoveryHealthStage.G0) {
            telemetry.Log(RecoveryTelemetry.TunnelHealth(session.Target, RecoveryTelemetry.StateRecovered, health.Cause, health.DegradedForS));
            // The status carries the session's own connect time, not the current time.
            ClearSuspectEntering(new TunnelStatus.Connected(session.ConnectedAtUtc));
            healthWaitKey = null; HealthStage = RecoveryHealthStage.G0;
        }
        return new RecoveryVerdict.None();
    }

    /// <summary>
    /// 观察届期后用同一结果键再问策略：本地网络断开或缺服务器/凭据 → G3；否则进入 G2 并请求本地基准探测。
    /// </summary>
    public RecoveryVerdict OnWaitElapsed(string waitKey, RecoveryContext context) {
        ArgumentNullException.ThrowIfNull(context);
        if (HealthStage != RecoveryHealthStage.G1 || healthSession is null
            || !string.Equals(waitKey, healthWaitKey, StringComparison.Ordinal))
            return new RecoveryVerdict.None();  // 被作废的旧 Wait / 过期结果键
        healthWaitKey = null;
        // G3 holds until a recovered report or a new connection.
        if (context.LocalNetworkDown || !context.HasServersAndCredentials) { HealthStage = RecoveryHealthStage.G3; return new RecoveryVerdict.None(); }
        HealthStage = RecoveryHealthStage.G2;
        return new RecoveryVerdict.NeedBaseline(BaselineHosts(healthSession));
    }

    /// <summary>
    /// 本地基准结果：基准失败 → 本地网络可疑，不重连；基准通过 → 经闸决定重连。
    /// 过短的在线时长下，硬证据转入崩溃循环处理，软原因仍原节点重连；被限流则只记录。
    /// </summary>
    public RecoveryVerdict OnBaselineResult(SessionRef session, HostBaselineResult result, RecoveryContext context) {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(context);
        // Only a result for the watched session while in G2 counts.
        if (HealthStage != RecoveryHealthStage.G2 || !string.Equals(session.AttemptId, HealthSessionId, StringComparison.Ordinal))
            return new RecoveryVerdict.None();
        // The stage moves to G3 before the result is judged, so a second result is ignored.
        HealthStage = RecoveryHealthStage.G3;
        // A no_path result with no Ok value draws no conclusion and leaves the suspect flag as it
        // was; a null result, or a null Ok with any other reason, is treated as a pass below.
        if (result is not null && result.Ok is null && string.Equals(result.Reason, NoPathReason, StringComparison.Ordinal))
            return new RecoveryVerdict.None();
        if (result?.Ok == false) {
            LocalNetworkSuspect = true;
            telemetry.Log(RecoveryTelemetry.TunnelHealth(session.Target, RecoveryTelemetry.StateDegraded, BaselineFailedCause, 0));
            return new RecoveryVerdict.None();
        }
        LocalNetworkSuspect = false;
        // Uptime runs from the session's connect time to now, so a degrade settling 45 s after
        // connect gives uptime=45s.
        var now = clock.UtcNow; var uptime = now - session.ConnectedAtUtc;
        var cause = degradedCause; var secs = WholeSeconds(uptime);
        // Only the exact hard-evidence cause counts; any other cause, including an empty one, is
        // soft.
        var hard = string.Equals(cause, HardEvidenceCause, StringComparison.Ordinal);
        var veto = Gate.Verdict(uptime, now);
        if (veto is null) {
            // A granted reconnect is recorded before returning so the window includes it.
            Gate.RecordAttempt(now);
            telemetry.Log(RecoveryTelemetry.AutoReconnect(session.Target, ok: true, "post_connect_attempt",
                string.Create(CultureInfo.InvariantCulture, $"degraded uptime={secs}s cause={cause}")));
            return new RecoveryVerdict.Reconnect(new RetryTarget(session.Target, ChainIntent.AutoRecover("post_connect_attempt")));
        }
        // CrashLoop blocks only hard evidence. A soft cause still reconnects to the same node and is
        // recorded as an attempt. Any other denial falls through to the log-only branch.
        if (veto == AutoReconnectDenial.CrashLoop) {
            if (hard) return HardCrashLoop(session, now, secs, cause);
            Gate.RecordAttempt(now);
            telemetry.Log(RecoveryTelemetry.AutoReconnect(session.Target, ok: true, "post_connect_attempt_same_soft",
                string.Create(CultureInfo.InvariantCulture, $"degraded uptime={secs}s cause={cause}")));
            return new RecoveryVerdict.Reconnect(new RetryTarget(session.Target, ChainIntent.AutoRecover("post_connect_soft_same")));
        }
        // Reached for denials other than CrashLoop; nothing is retried.
        telemetry.Log(RecoveryTelemetry.AutoReconnect(session.Target, ok: false, "post_connect_rate_limited",
            string.Create(CultureInfo.InvariantCulture, $"degraded uptime={secs}s attempts_in_window={Gate.AttemptsInWindow(now)} cause={cause}")));
        return new RecoveryVerdict.None();
    }

    /// <summary>硬证据下的崩溃循环：开了切换旗标就换候补节点（无候补则不动），否则原节点重连。</summary>
    RecoveryVerdict HardCrashLoop(SessionRef session, DateTimeOffset now, long secs, string cause) {
        // With the switch flag off, hard evidence falls to the same-node reconnect at the end.
        if (flags.IsOn("resilience_switch")) {
            var origin = FindServer(session.Target);
            // Here fail_chain is passed straight from the flag, with no chain-root check, and an
            // origin missing from the list yields no alternate.
            var alt = origin is null ? null : escapePicker.PickAlternate(origin, servers(), flags.IsOn("fail_chain"));
            // Without an alternate nothing is recorded on Gate and no reconnect happens.
            if (alt is null) { telemetry.Log(RecoveryTelemetry.AutoReconnect(session.Target, ok: false, "post_connect_crash_loop", string.Create(CultureInfo.InvariantCulture, $"degraded uptime={secs}s no_alternate cause={cause}"))); return new RecoveryVerdict.None(); }
            Gate.RecordAttempt(now);
            telemetry.Log(RecoveryTelemetry.AutoReconnect(alt.Name, ok: true, "post_connect_alternate", string.Create(CultureInfo.InvariantCulture, $"from={session.Target} uptime={secs}s cause={cause}")));
            return new RecoveryVerdict.Reconnect(new RetryTarget(alt.Name, ChainIntent.AutoRecover("post_connect_alternate")));
        }
        // The same-node reconnect still counts as an attempt.
        Gate.RecordAttempt(now);
        telemetry.Log(RecoveryTelemetry.AutoReconnect(session.Target, ok: true, "post_connect_hard_same_no_switch", string.Create(CultureInfo.InvariantCulture, $"degraded uptime={secs}s cause={cause}")));
        return new RecoveryVerdict.Reconnect(new RetryTarget(session.Target, ChainIntent.AutoRecover("post_connect_hard_same")));
    }

    /// <summary>
    /// 基准探测主机：附加信息的首个主机、会话节点主机、其余附加主机，按此顺序，至多 <see cref="BaselineMaxHosts"/> 个。
    /// </summary>
    IReadOnlyList<string> BaselineHosts(SessionRef session) {
        var hosts = extras.BaselineHosts();
        var list = new List<string>(BaselineMaxHosts);
        if (hosts.Count > 0) list.Add(hosts[0]);
        if (!string.IsNullOrEmpty(session.NodeHost)) list.Add(session.NodeHost);
        // Extras [a, b, c] with node host n give [a, n, b]; with no node host they give [a, b, c];
        // with no extras and node host n, [n].
        for (var i = 1; i < hosts.Count; i++) list.Add(hosts[i]);
        // Anything past the cap is dropped from the end, so later extras are the first to go.
        return list.Count <= BaselineMaxHosts ? list.AsReadOnly() : list.GetRange(0, BaselineMaxHosts).AsReadOnly();
    }

    /// <summary>
    /// Mutable per-chain record; one instance lives as long as its key stays among the retained
    /// chains.
    /// </summary>
    sealed class ChainState {
        public ChainState(ChainIntentSource root) {
            Root = root;
        }

        /// <summary>
        /// Fixed when the chain is created, taken from the first attempt's intent source.
        /// </summary>
        public ChainIntentSource Root { get; }
        /// <summary>
        /// Starts at the enum default until a failure, a refresh or a connect sets it.
        /// </summary>
        public RecoveryChainStage Stage { get; set; }
        /// <summary>
        /// Set once a credential refresh is granted; never cleared, so a chain gets at most one.
        /// </summary>
        public bool Refreshed { get; set; }
        public bool ListRefreshed { get; set; }
        public bool PendingList { get; set; }
        public bool Escaped { get; set; }
        /// <summary>
        /// Failure waiting on a refresh outcome; OnCredentialRefreshed reads it and clears it.
        /// </summary>
        public AttemptFailure? PendingRefresh { get; set; }
    }
}
