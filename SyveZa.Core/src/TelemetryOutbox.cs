/*
 * Holds telemetry events in a persisted in-memory queue and posts them in size-bounded batches to
 * a rotating list of hosts. Enqueue validates, stores and arms a timer; the timer, DrainAsync or
 * FlushNowAsync starts a single drain loop that takes the oldest items, sends them outside the
 * lock, then applies the outcome to the queue and counters. All mutable fields are guarded by
 * gate, and timer callbacks are matched by ticket so stale ones do nothing. Rate limits and
 * repeated failures set hold times that push every later timer and drain past them. With the gate
 * closed nothing is loaded, queued or sent.
 */
using System.Globalization;

namespace SyveZa.Core;

// 离线队列和分段 POST。
public sealed class TelemetryOutbox
{
    /// <summary>
    /// Delay before a drain when the queue is below the batch trigger count.
    /// </summary>
    private const long BatchDelayMs = 5000;

    private readonly ITelemetryQueueStore store;
    private readonly ITelemetryTransport transport;
    private readonly IClock clock;
    private readonly IScheduler scheduler;
    private readonly Func<IReadOnlyList<string>> hostPool;
    private readonly Func<int> bootTier;
    private readonly bool gateClosed;
    private readonly int maxBodyBytes;
    private readonly Func<bool> sendAllowed;
    /// <summary>
    /// Consulted only when sendAllowed returns false: items whose type it rejects are discarded,
    /// the rest stay and are sent in the same drain. The default keeps nothing.
    /// </summary>
    private readonly Func<string, bool> keepWhenOff;

    private readonly object gate = new();
    private readonly List<TelemetryQueueItem> queue = new();
    /// <summary>
    /// Raised past the largest loaded Id so new items never reuse a persisted id.
    /// </summary>
    private long nextId = 1;
    /// <summary>
    /// True while a drain loop runs; guarantees at most one loop at a time.
    /// </summary>
    private bool draining;
    /// <summary>
    /// Once set, every later send in this process uses the per-item endpoint; it is not persisted.
    /// </summary>
    private bool batchUnsupported;
    /// <summary>
    /// Monotonic milliseconds; long.MinValue means no hold.
    /// </summary>
    private long rateHoldUntilMs = long.MinValue;
    private long backoffUntilMs = long.MinValue;
    private int failureStreak;
    private IDisposable? timer;
    private long timerDueMs;
    /// <summary>
    /// Bumped on every arm and reset; a callback carrying an older ticket is ignored.
    /// </summary>
    private long timerTicket;
    /// <summary>
    /// Last host that delivered at a rotating tier, handed to RotationOrder as the start host for
    /// the next batch.
    /// </summary>
    private string? stickyHost;
    private int rejectCount;
    private string? lastReject;
    /// <summary>
    /// Shared by callers that ask for a drain while one is running, so they all await the same
    /// loop.
    /// </summary>
    private TaskCompletionSource? drainDone;

    public TelemetryOutbox(
        ITelemetryQueueStore store,
        ITelemetryTransport transport,
        IClock clock,
        IScheduler scheduler,
        Func<IReadOnlyList<string>> hostPool,
        Func<int> bootTier,
        bool gateClosed,
        int maxBodyBytes = TelemetrySendRules.MaxBodyBytes,
        Func<bool>? sendAllowed = null,
        Func<string, bool>? keepWhenOff = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(hostPool);
        ArgumentNullException.ThrowIfNull(bootTier);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBodyBytes);
        this.store = store;
        this.transport = transport;
        this.clock = clock;
        this.scheduler = scheduler;
        this.hostPool = hostPool;
        this.bootTier = bootTier;
        this.gateClosed = gateClosed;
        this.maxBodyBytes = maxBodyBytes;
        this.sendAllowed = sendAllowed ?? (() => true);
        this.keepWhenOff = keepWhenOff ?? (_ => false);
        if (gateClosed) return;  // 不读文件，不进队列
        queue.AddRange(Load(store));
        // The lock is taken because ArmLocked assumes gate is held; loaded items drain after
        // BatchDelayMs.
        foreach (var item in queue) nextId = Math.Max(nextId, item.Id + 1);
        if (queue.Count > 0)
            lock (gate) ArmLocked(clock.MonotonicMs + BatchDelayMs);
    }

    public int Count { get { lock (gate) return queue.Count; } }
    public int RejectCount { get { lock (gate) return rejectCount; } }
    public string? LastReject { get { lock (gate) return lastReject; } }
    public bool BatchUnsupported { get { lock (gate) return batchUnsupported; } }

    public IReadOnlyList<TelemetryQueueItem> Snapshot()
    {
        lock (gate) return queue.ToArray();
    }

    // 校验信封再排队。单条超过上限直接记拒绝，不拆。
    public bool Enqueue(ReadOnlySpan<byte> eventJson, bool noRetry = false)
    {
        // An envelope that fails Prepare is refused without counting a reject.
        if (gateClosed || TelemetryWire.Prepare(eventJson) is not { } wire) return false;
        lock (gate)
        {
            // Oversized items are refused whole and recorded as 413 with their event type.
            if (wire.Wire.Length > TelemetrySendRules.ItemCapBytes(maxBodyBytes))
            {
                rejectCount++;
                lastReject = "413:" + wire.EventType;
                return false;
            }
            queue.Add(new TelemetryQueueItem(nextId++, wire.EventType, noRetry || wire.NoRetry, wire.Wire));
            // Overflow drops the oldest items from the front; e.g. one item over the cap removes
            // index 0.
            if (queue.Count > TelemetrySendRules.QueueCap)
                queue.RemoveRange(0, queue.Count - TelemetrySendRules.QueueCap);
            PersistLocked();
            // Reaching the trigger count asks for an immediate drain; ArmLocked still delays it to
            // any active hold.
            ArmLocked(clock.MonotonicMs + (queue.Count >= TelemetrySendRules.BatchTriggerCount ? 0 : BatchDelayMs));
        }
        return true;
    }

    public Task FlushNowAsync()
    {
        // Clears failure backoff only; a rate-limit hold still applies, and a running drain's task
        // is returned.
        lock (gate) backoffUntilMs = long.MinValue;
        return DrainAsync();
    }

    public int Discard(Func<string, bool> keep)
    {
        ArgumentNullException.ThrowIfNull(keep);
        if (gateClosed) return 0;  // 门禁关闭时队列永远为空，不碰文件
        lock (gate) return DiscardLocked(keep);
    }

    private int DiscardLocked(Func<string, bool> keep)
    {
        // Removes items whose type keep rejects and rewrites the store only if something was
        // removed.
        var removed = queue.RemoveAll(item => !keep(item.EventType));
        if (removed > 0) PersistLocked();
        return removed;
    }

    public Task DrainAsync()
    {
        TaskCompletionSource done;
        lock (gate)
        {
            if (gateClosed) return Task.CompletedTask;
            if (draining) return drainDone?.Task ?? Task.CompletedTask;
            draining = true;
            // Asynchronous continuations keep awaiting callers from running inline inside the
            // finally block that completes it.
            done = drainDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        return RunDrainAsync(done);
    }

    // 超时或传输异常不删队列（NoRetry 项除外），然后退避。
    private async Task RunDrainAsync(TaskCompletionSource done)
    {
        try
        {
            while (true)
            {
                // Called outside the lock, like bootTier and hostPool, so callbacks never run
                // while gate is held.
                var allowed = sendAllowed();
                List<TelemetryQueueItem> batch;
                string? startHost;
                int tier;
                lock (gate)
                {
                    if (!allowed) DiscardLocked(keepWhenOff);
                    var holdUntil = Math.Max(rateHoldUntilMs, backoffUntilMs);
                    if (clock.MonotonicMs < holdUntil)
                    {
                        // The timer restarts the drain when the hold ends, so this loop can simply
                        // stop.
                        ArmLocked(holdUntil);
                        draining = false;
                        return;
                    }
                    // Batch items stay in the queue until ApplyLocked removes them, so an unsent
                    // batch is retried later.
                    batch = TakeBatchLocked();
                    if (batch.Count == 0)
                    {
                        draining = false;
                        return;
                    }
                    startHost = stickyHost;
                }
                tier = bootTier();
                var order = TelemetrySendRules.RotationOrder(hostPool(), tier, startHost);
                var result = await SendAsync(batch, order, tier).ConfigureAwait(false);
                lock (gate)
                {
                    // True only after a fully handled batch, which lets the loop take the next
                    // batch at once.
                    if (!ApplyLocked(batch, result))
                    {
                        draining = false;
                        return;
                    }
                }
            }
        }
        catch (Exception)
        {
            lock (gate)
            {
                // Any unexpected exception ends the loop and counts as a failure with backoff.
                draining = false;
                BackOffLocked();
            }
        }
        finally
        {
            lock (gate)
            {
                // Cleared only if no newer drain has replaced it; waiters are released whatever
                // the outcome.
                if (ReferenceEquals(drainDone, done)) drainDone = null;
            }
            done.TrySetResult();
        }
    }

    private static IReadOnlyList<TelemetryQueueItem> Load(ITelemetryQueueStore store)
    {
        try
        {
            var bytes = store.ReadAll();
            // A missing file or one that fails to read or parse starts an empty queue.
            return bytes is null ? Array.Empty<TelemetryQueueItem>() : TelemetryQueueFile.Parse(bytes);
        }
        catch (Exception) { return Array.Empty<TelemetryQueueItem>(); }
    }

    private List<TelemetryQueueItem> TakeBatchLocked()
    {
        // TakeCount sees the wire sizes of up to BatchMax oldest items and decides how many of
        // them fit the body limit.
        var take = Math.Min(queue.Count, TelemetrySendRules.BatchMax);
        var sizes = new int[take];
        for (var i = 0; i < take; i++) sizes[i] = queue[i].Wire.Length;
        return queue.GetRange(0, TelemetrySendRules.TakeCount(sizes, maxBodyBytes));
    }

    // ---------- 发送 ----------

    private sealed class SendResult
    {
        public HashSet<long> Settled { get; } = new();  // 本轮处理过（accepted 或 permanent）的项
        public List<string> Rejected { get; } = new();  // 格式 status:event_type 或 status:batch
        public SendStop Outcome { get; set; }
        public int RetryAfterSeconds { get; set; }
        public string? DeliveredHost { get; set; }

        public void Done(TelemetryQueueItem item) => Settled.Add(item.Id);
        public void Reject(TelemetryQueueItem item, string reason)
        {
            // An item already settled keeps its first outcome; later rejects for it are not
            // recorded.
            if (Settled.Add(item.Id)) Rejected.Add(reason);
        }
    }

    /// <summary>
    /// None means every remaining item was settled on one host; Transient moves to the next host.
    /// </summary>
    private enum SendStop { None, RateLimited, Transient }

    /// <summary>
    /// On a transient stop, items already settled on that host are removed and the rest go to the
    /// next host. A rate limit ends the send at once. Running out of hosts, including an empty
    /// list, reports Transient.
    /// </summary>
    private async Task<SendResult> SendAsync(List<TelemetryQueueItem> batch, IReadOnlyList<string> hosts, int tier)
    {
        var result = new SendResult();
        var remaining = batch;
        foreach (var host in hosts)
        {
            result.Outcome = await PostItemsAsync(host, remaining, result).ConfigureAwait(false);
            if (result.Outcome == SendStop.None)
            {
                if (tier >= TelemetrySendRules.MinRotationTier) result.DeliveredHost = host;
                return result;
            }
            if (result.Outcome == SendStop.RateLimited) return result;
            remaining = remaining.FindAll(item => !result.Settled.Contains(item.Id));
        }
        result.Outcome = SendStop.Transient;
        return result;
    }

    // 批量优先；批量接口缺失后当前进程改逐条发送；超限时二分重发。
    private async Task<SendStop> PostItemsAsync(string host, List<TelemetryQueueItem> items, SendResult result)
    {
        // An empty list counts as success, e.g. when a previous host settled everything.
        if (items.Count == 0) return SendStop.None;
        bool unsupported;
        lock (gate) unsupported = batchUnsupported;
        if (unsupported) return await PostEachAsync(host, items, result).ConfigureAwait(false);
        var response = await PostRawAsync(host + "/api/v2/telemetry/events", TelemetryWire.BatchBody(items)).ConfigureAwait(false);
        var kind = TelemetrySendRules.Classify(response.Status);
        switch (kind)
        {
            case TelemetryResponseKind.Delivered:
                // Per-index errors are recorded before Done so each rejected item keeps its
                // reason; every item is settled either way.
                foreach (var (index, reason) in TelemetryWire.BatchErrors(response.Body, items.Count))
                    result.Reject(items[index], reason + ":" + items[index].EventType);
                foreach (var item in items) result.Done(item);
                return SendStop.None;
            case TelemetryResponseKind.BatchMissing:
                lock (gate) batchUnsupported = true;
                // The same host is retried per item for this batch, and the flag redirects every
                // later call.
                return await PostEachAsync(host, items, result).ConfigureAwait(false);
            case TelemetryResponseKind.RateLimited:
                result.RetryAfterSeconds = TelemetrySendRules.RetryAfterSeconds(response.RetryAfter);
                return SendStop.RateLimited;
            case TelemetryResponseKind.Transient:
                return SendStop.Transient;
            case TelemetryResponseKind.TooLarge when items.Count > 1:
                // 超限时对半拆分重发
                var half = (items.Count + 1) / 2;
                var head = await PostItemsAsync(host, items.GetRange(0, half), result).ConfigureAwait(false);
                if (head != SendStop.None) return head;
                return await PostItemsAsync(host, items.GetRange(half, items.Count - half), result).ConfigureAwait(false);
            default:  // 其余状态：按状态码记拒绝，单条超限记事件类型
                var status = response.Status.ToString(CultureInfo.InvariantCulture);
                foreach (var item in items)
                    result.Reject(item, items.Count == 1 && kind == TelemetryResponseKind.TooLarge ? status + ":" + item.EventType : status + ":batch");
                return SendStop.None;
        }
    }

    private async Task<SendStop> PostEachAsync(string host, List<TelemetryQueueItem> items, SendResult result)
    {
        foreach (var item in items)
        {
            // Skips items settled on an earlier host or earlier in this batch.
            if (result.Settled.Contains(item.Id)) continue;
            var response = await PostRawAsync(host + "/api/v2/telemetry/event", item.Wire.ToArray()).ConfigureAwait(false);
            switch (TelemetrySendRules.Classify(response.Status))
            {
                case TelemetryResponseKind.Delivered:
                    result.Done(item);
                    break;
                case TelemetryResponseKind.RateLimited:
                    result.RetryAfterSeconds = TelemetrySendRules.RetryAfterSeconds(response.RetryAfter);
                    return SendStop.RateLimited;
                case TelemetryResponseKind.Transient:
                    return SendStop.Transient;
                // Any other classification, such as too large, settles the item as a permanent
                // reject.
                default:
                    result.Reject(item, response.Status.ToString(CultureInfo.InvariantCulture) + ":" + item.EventType);
                    break;
            }
        }
        return SendStop.None;
    }

    private async Task<TelemetryHttpResult> PostRawAsync(string url, byte[] body)
    {
        // A host that does not form an absolute URI yields the same default result as a transport
        // exception.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return default;
        try { return await transport.PostAsync(uri, body).ConfigureAwait(false); }
        catch (Exception) { return default; }  // 超时、DNS、取消，一律按可重试传输错误
    }

    // ---------- 结果回写 ----------

    private bool ApplyLocked(List<TelemetryQueueItem> batch, SendResult result)
    {
        // Every reason is counted; lastReject ends as the last one in the list.
        foreach (var reason in result.Rejected)
        {
            rejectCount++;
            lastReject = reason;
        }
        // 已处理项出队；发送未成功时 NoRetry 项也一并丢弃
        var drop = new HashSet<long>(result.Settled);
        if (result.Outcome != SendStop.None)
            foreach (var item in batch)
                if (item.NoRetry) drop.Add(item.Id);
        // The store is rewritten only when the queue actually shrank.
        if (queue.RemoveAll(item => drop.Contains(item.Id)) > 0) PersistLocked();
        switch (result.Outcome)
        {
            case SendStop.None:
                failureStreak = 0;
                if (result.DeliveredHost is not null) stickyHost = result.DeliveredHost;
                return true;
            case SendStop.RateLimited:
                // The multiplication is done in long; e.g. 30 seconds gives now plus 30000 ms.
                rateHoldUntilMs = clock.MonotonicMs + result.RetryAfterSeconds * 1000L;
                // ArmLocked keeps an earlier-due timer, so it must be cleared before the due time
                // can move later.
                ResetTimerLocked();  // 退避优先于待发延迟
                ArmLocked(rateHoldUntilMs);
                return false;
            default:
                BackOffLocked();
                return false;
        }
    }

    private void BackOffLocked()
    {
        // The streak grows with each consecutive failure and resets only on a successful batch.
        failureStreak++;
        backoffUntilMs = clock.MonotonicMs + TelemetrySendRules.BackoffAfter(failureStreak) * 1000L;
        ResetTimerLocked();
        ArmLocked(backoffUntilMs);
    }

    private void PersistLocked()
    {
        // Serializes the whole queue on every change rather than appending.
        try { store.WriteAll(TelemetryQueueFile.Serialize(queue)); }
        catch (Exception) { }  // 保存失败仅丢持久化；队列仍以内存为准
    }

    // 只保留最早一次待发延迟；更靠前的请求到来时才重排
    private void ArmLocked(long dueMs)
    {
        // A due time is never earlier than the end of the current holds.
        dueMs = Math.Max(dueMs, Math.Max(rateHoldUntilMs, backoffUntilMs));
        // An existing timer due at or before this time already covers the request.
        if (timer is not null && timerDueMs <= dueMs) return;
        timer?.Dispose();
        var ticket = ++timerTicket;
        timerDueMs = dueMs;
        // A due time already in the past schedules with zero delay.
        timer = scheduler.Schedule(TimeSpan.FromMilliseconds(Math.Max(0, dueMs - clock.MonotonicMs)), () => OnTimer(ticket));
    }

    private void ResetTimerLocked()
    {
        timer?.Dispose();
        timer = null;
        // The bump invalidates a callback that may already be running for the disposed timer.
        timerTicket++;
    }

    private void OnTimer(long ticket)
    {
        lock (gate)
        {
            if (ticket != timerTicket) return;
            timer = null;
        }
        // The drain starts outside the lock and is not awaited.
        _ = DrainAsync();
    }
}
