using System.Collections.ObjectModel;

namespace SyveZa.Core;

/// <summary>
/// Holds per-node health from probes and engine samples. An engine sample with
/// a new attempt id resets the cumulative baselines before it is used.
/// </summary>
public sealed class SelectionStore : ISelectionStore
{
    public const int LocalFakeBelowMs = 5;

    /// <summary>
    /// An engine rtt differing from the stored one by less than this, with the
    /// same loss, is jitter and does not rewrite a recent record.
    /// </summary>
    public const int EngineJitterMs = 5;

    readonly IClock clock;
    string? lastAttemptId;
    (ulong Lost, ulong Sent)? hy2LossBase;
    TcpLineBytes? tcpBytesBase;
    TcpLineStreams? tcpStreamsBase;
    long? hostInstance;
    ulong? netEpoch;
    IReadOnlyDictionary<string, NodeHealthRecord> health = Empty;

    public static readonly TimeSpan EngineAuthority = TimeSpan.FromSeconds(60);

    /// <summary>
    /// An engine write inside this window of the last stored one, with reasonably
    /// close rtt and the same loss, is a duplicate — never churns health_updated_at.
    /// </summary>
    public static readonly TimeSpan EngineJitterRefresh = TimeSpan.FromSeconds(120);

    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(600);

    static readonly IReadOnlyDictionary<string, NodeHealthRecord> Empty = new ReadOnlyDictionary<string, NodeHealthRecord>(
        new Dictionary<string, NodeHealthRecord>(StringComparer.Ordinal));

    public SelectionStore(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        this.clock = clock;
    }

    public IReadOnlyDictionary<string, NodeHealthRecord> Health => health;

    /// <summary>
    /// hostInstance ":" netEpoch; "-" stands in for whichever is not yet known.
    /// </summary>
    public string NetworkFingerprint => $"{hostInstance?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}:{netEpoch?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}";

    public void OnProbeResult(HostProbeResult result, bool takenWhileConnected)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.Bound) return;

        var now = clock.UtcNow;
        Dictionary<string, NodeHealthRecord>? replacement = null;
        foreach (var (server, sample) in result.Results)
        {
            // A sub-5ms reading is skipped only for a pass sent while disconnected; one taken
            // while connected is stored as is.
            if (IsLocalFake(sample.Ms) && !takenWhileConnected)
                continue;

            // A recent engine record outranks a probe: it is not overwritten
            // within EngineAuthority.
            if (health.TryGetValue(server, out var stored)
                && stored.Source == NodeHealthSource.Engine
                && now - stored.MeasuredAtUtc < EngineAuthority)
                continue;

            // Copy on write: the published map is never mutated, so a caller holding Health keeps
            // a consistent snapshot. No copy is made when every sample was skipped.
            replacement ??= new Dictionary<string, NodeHealthRecord>(health, StringComparer.Ordinal);
            replacement[server] = new NodeHealthRecord(sample.Ms, sample.LossPct, now, NodeHealthSource.TcpProbe);
        }

        if (replacement is not null)
            health = new ReadOnlyDictionary<string, NodeHealthRecord>(replacement);
    }

    public void OnEngineSample(HostEngineSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        // A changed attempt id, including null versus non-null, drops all baselines so counters
        // from a new attempt are not diffed against the old one.
        if (!string.Equals(sample.AttemptId, lastAttemptId, StringComparison.Ordinal))
        {
            lastAttemptId = sample.AttemptId;
            hy2LossBase = null;
            tcpBytesBase = null;
            tcpStreamsBase = null;
        }

        if (string.Equals(sample.Proto, "hy2", StringComparison.Ordinal))
            OnHy2Sample(sample);
        else if (string.Equals(sample.Proto, "reality", StringComparison.Ordinal))
            OnRealitySample(sample);
    }

    public void OnNetEpoch(ulong netEpoch) => this.netEpoch = netEpoch;

    /// <summary>
    /// Entering a new host instance clears the known network epoch, so the
    /// first event from the new instance starts a fresh baseline.
    /// </summary>
    public void OnHostInstance(long instance)
    {
        if (hostInstance != instance)
        {
            hostInstance = instance;
            netEpoch = null;
        }
    }

    public bool HasStale(IReadOnlyList<PlanServer> servers, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(servers);
        foreach (var server in servers)
        {
            if (!ProbeScheduler.IsProbeRail(server.Rail)) continue;
            // Only probe rails count. A server with no record, or one measured more than 600 s
            // ago, is stale; exactly 600 s is not.
            if (!health.TryGetValue(server.Name, out var h) || now - h.MeasuredAtUtc > StaleAfter)
                return true;
        }
        return false;
    }

    /// <summary>A sub-5ms probe reading is treated as a local-proxy false pass rather than a real measurement.</summary>
    internal static bool IsLocalFake(int ms) => ms is >= 0 and < LocalFakeBelowMs;
    /// <summary>
    /// Truncates microseconds to milliseconds: 1,999 µs gives 1 ms and 999 µs gives 0, which
    /// WriteEngine then drops.
    /// </summary>
    static int RttMs(long rttUs) => (int)Math.Min(rttUs / 1000, int.MaxValue);

    void OnHy2Sample(HostEngineSample sample)
    {
        if (sample.RttUs is not { } rttUs || rttUs <= 0
            || sample.Sent is not { } sent || sent <= 0) return;
        // A missing lost counter is read as zero loss.
        var lost = sample.Lost ?? 0;
        if (lost < 0) return;
        var (pct, newBase) = EngineLossPercent.Next((ulong)lost, (ulong)sent, hy2LossBase);
        hy2LossBase = newBase;
        if (pct is { } lossPct) WriteEngine(sample.Server, RttMs(rttUs), lossPct);
    }

    void OnRealitySample(HostEngineSample sample)
    {
        if (sample.TcpTx is not { } tx || sample.TcpRetx is not { } retx
            || sample.TcpStreamsOk is not { } ok || sample.TcpStreamsFail is not { } fail) return;

        // Negative counters are invalid: drop the sample instead of clamping.
        if (tx < 0 || retx < 0 || ok < 0 || fail < 0) return;

        // Retransmits are capped at bytes sent, so the retransmit share cannot exceed 100%.
        var bytes = new TcpLineBytes(tx, Math.Min(retx, tx));
        var streams = new TcpLineStreams(ok, fail);
        int? loss = null;
        var bytesBase = tcpBytesBase ?? default;
        // Counters that went backward mean a reset: the sample becomes the new base and yields no
        // loss figure this time.
        if (bytes.RegressedFrom(bytesBase))
            tcpBytesBase = bytes;
        else if (TcpLineLoss.RetxPct(bytesBase, bytes) is { } r)
        {
            tcpBytesBase = bytes;
            loss = r;
        }

        var streamsBase = tcpStreamsBase ?? default;
        if (streams.RegressedFrom(streamsBase))
            tcpStreamsBase = streams;
        else if (TcpLineLoss.StreamFailPct(streamsBase, streams) is { } f)
        {
            tcpStreamsBase = streams;
            // Retransmit loss takes precedence; stream failure loss is used only when no
            // retransmit figure was produced.
            loss ??= f;
        }
        if (loss is not { } lossPct) return;

        // Baselines have already advanced, so a sample lacking rtt still moves them forward.
        if (sample.TcpRttUs is not { } tcpRttUs || tcpRttUs < 0) return;
        WriteEngine(sample.Server, RttMs(tcpRttUs), lossPct);
    }

    void WriteEngine(string id, int rttMs, int lossPct)
    {
        if (rttMs <= 0) return;
        var now = clock.UtcNow;
        // Example: stored 40 ms with 2% loss, written 60 s ago. A new 43 ms at 2% is skipped,
        // while 45 ms is written because the difference is not under 5. Any change in loss, or an
        // age of 120 s, also forces a write.
        if (health.TryGetValue(id, out var stored)
            && stored.Source == NodeHealthSource.Engine
            && Math.Abs((long)stored.LatMs - rttMs) < EngineJitterMs
            && stored.LossPct == lossPct
            && now - stored.MeasuredAtUtc < EngineJitterRefresh)
            return;

        var map = new Dictionary<string, NodeHealthRecord>(health, StringComparer.Ordinal)
        {
            [id] = new NodeHealthRecord(rttMs, lossPct, now, NodeHealthSource.Engine)
        };
        health = new ReadOnlyDictionary<string, NodeHealthRecord>(map);
    }
}
