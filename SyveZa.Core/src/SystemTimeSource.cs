using System.Collections.Concurrent;
using System.Diagnostics;

namespace SyveZa.Core;

/// <summary>
/// The engine host's real clock.
/// </summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Wall-clock time, for the one quantity that has to outlive a process: a queued item's
    /// absolute deadline lands in a file, so monotonic time (whose origin is arbitrary and resets
    /// on reboot) cannot anchor it. Durable time must survive a clock step in either direction;
    /// see the note on TelemetryQueueItem.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// Milliseconds since Stopwatch timestamp 0, truncated. Only differences within one process
    /// mean anything.
    /// </summary>
    public long MonotonicMs => (long)Stopwatch.GetElapsedTime(0).TotalMilliseconds;
}

/// <summary>
/// A scheduler built on <see cref="System.Threading.Timer"/>. Each scheduled callback runs at most
/// once, and it carries the same contract as <see cref="ITimerHandle"/>: a cancellation after the
/// callback started cannot stop that invocation.
/// </summary>
public sealed class SystemScheduler : IScheduler
{
    // The longest delay System.Threading.Timer accepts (0xFFFFFFFE ms); longer delays are clamped.
    internal static readonly TimeSpan MaxDelay = TimeSpan.FromMilliseconds(4_294_967_294d);

    // The set of armed entries, so a host that forgets to cancel cannot leak a timer, and so the
    // set can be observed in tests. An entry removes itself when it fires (one-shot), so a host
    // that never cancels does not grow the dictionary, either.
    private readonly ConcurrentDictionary<Entry, byte> pending = new();

    internal int Pending => pending.Count;

    public IDisposable Schedule(TimeSpan delay, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (delay < TimeSpan.Zero)
        {
            // A deadline that has already passed fires at once. Clamping is the kernel timer's own
            // behaviour for a past deadline, made explicit.
            delay = TimeSpan.Zero;
        }
        // A delay past about 49.7 days fires at that point instead.
        if (delay > MaxDelay)
        {
            delay = MaxDelay;
        }
        Entry entry = new(this, callback);
        // Entry keeps reference equality, so the dictionary acts as a concurrent set and the byte
        // value is unused.
        pending[entry] = 0;
        // The entry is registered before it is armed, so even a zero delay cannot fire before it
        // is tracked.
        entry.Arm(delay);
        return entry;
    }

    private sealed class Entry : IDisposable
    {
        private readonly SystemScheduler owner;

        private readonly Action callback;
        private readonly Timer timer;
        // 0 while armed, 1 once fired or disposed; Exchange(1) makes Dispose and the callback
        // mutually exclusive.
        private int state;

        public Entry(SystemScheduler owner, Action callback)
        {
            this.owner = owner;
            this.callback = callback;
            // The timer is born disarmed: State is handed into the constructor, so the delegate
            // reads a non-null field and an immediate zero-delay Change() cannot race the wiring.
            timer = new Timer(static s => ((Entry)s!).Fire(), this, Timeout.Infinite, Timeout.Infinite);
        }

        public void Arm(TimeSpan delay)
        {
            // Change() hands the fire to the thread pool; it does not run the callback inline, so
            // arming with 0 from inside an invocation cannot recurse into this frame.
            timer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            // Whichever of Dispose and Fire swaps first wins. Disposing after the fire, or
            // disposing twice, does nothing.
            if (Interlocked.Exchange(ref state, 1) != 0)
            {
                return;
            }
            owner.pending.TryRemove(this, out _);
            timer.Dispose();
        }

        private void Fire()
        {
            if (Interlocked.Exchange(ref state, 1) != 0)
            {
                // Cancelled just before the kernel fire landed on the pool.
                return;
            }
            // The entry is untracked and the timer released before the callback runs, so the
            // callback may schedule again and sees Pending already reduced. An exception from the
            // callback is not caught here.
            owner.pending.TryRemove(this, out _);
            timer.Dispose();
            callback();
        }
    }
}
