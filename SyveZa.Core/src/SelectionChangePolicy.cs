namespace SyveZa.Core;

/// <summary>
/// What selecting a different node is allowed to do while a profile download or tunnel switch is in flight.
/// The latest intent wins: a newer tap supersedes an earlier queued request.
/// </summary>
public static class SelectionChangePolicy
{
    public enum Status
    {
        Serving,
        Connecting,
        Idle,
        Failed,
    }

    public enum BusyLane
    {
        Drop,
        Wait,
    }

    public enum DropReason
    {
        NewerTap,
        Generation,
        Timeout,
        NotLive,
        Cancelled,
    }

    /// <summary>
    /// How long a queued selection waits for the lane before giving up.
    /// </summary>
    public static readonly double WaitCapSeconds = 30;

    /// <summary>Poll interval while a selection is queued.</summary>
    public const int PollIntervalMs = 100;

    /// <summary>
    /// Degraded still counts as serving and Disconnecting as idle. Any value not listed throws.
    /// </summary>
    public static Status StatusOf(TunnelStatus status) => status switch
    {
        TunnelStatus.Connected or TunnelStatus.Degraded => Status.Serving,
        TunnelStatus.Connecting => Status.Connecting,
        TunnelStatus.Disconnected or TunnelStatus.Disconnecting => Status.Idle,
        TunnelStatus.Error => Status.Failed,
        null => throw new ArgumentNullException(nameof(status)),
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    /// <summary>
    /// Serving, connecting, a busy lane, or a switch in flight means the tunnel must be live.
    /// </summary>
    public static bool WantsOnline(Status status, bool laneBusy, bool switchInFlight) =>
        status is Status.Serving or Status.Connecting || laneBusy || switchInFlight;

    /// <summary>
    /// IsDuplicate compares all three fields, so a change in any one of them makes a different
    /// profile.
    /// </summary>
    public sealed record Ticket(string TargetId, string Routing, bool PinTarget);

    /// <summary>
    /// True when the new request would submit the exact same profile as the queued one.
    /// </summary>
    public static bool IsDuplicate(Ticket request, Ticket? holder)
    {
        // A null request throws. With nothing queued, there is nothing to duplicate.
        ArgumentNullException.ThrowIfNull(request);
        if (holder is null) return false;
        return string.Equals(holder.TargetId, request.TargetId, StringComparison.Ordinal)
            && string.Equals(holder.Routing, request.Routing, StringComparison.Ordinal)
            && holder.PinTarget == request.PinTarget;
    }

    /// <summary>
    /// At a busy lane: a user tap that is not a duplicate waits; everything else is dropped.
    /// </summary>
    public static BusyLane AtBusyLane(ChainIntentSource source, bool duplicate)
    {
        // Only a non-duplicate user tap may wait. Every other source is always dropped here.
        if (source != ChainIntentSource.UserTap || duplicate) return BusyLane.Drop;
        return BusyLane.Wait;
    }

    /// <summary>
    /// Any new user selection supersedes an older queued one.
    /// </summary>
    public static bool SupersedesQueued(ChainIntentSource source, bool duplicate) =>
        source == ChainIntentSource.UserTap;

    /// <summary>
    /// These strings are the reported names. A value outside the enum throws instead of producing
    /// one.
    /// </summary>
    public static string DropReasonName(DropReason reason) => reason switch
    {
        DropReason.NewerTap => "newer_tap",
        DropReason.Generation => "generation",
        DropReason.Timeout => "timeout",
        DropReason.NotLive => "not_live",
        DropReason.Cancelled => "cancelled",
        _ => throw new ArgumentOutOfRangeException(nameof(reason)),
    };

    /// <summary>
    /// State machine applied while a selection waits for the lane. <see cref="Wake.Proceed"/>: lane is free, wait
    /// budget not exhausted, the caller still wants the tunnel online, no newer tap, generation unchanged.
    /// <see cref="Wake.KeepWaiting"/>: lane still busy. <see cref="Wake.Drop"/>: a newer tap supersedes, the
    /// generation changed, the budget ran out, or the tunnel no longer wants to go online.
    /// </summary>
    public static Wake OnWake(
        bool laneFree,
        bool seqIntact,
        bool generationIntact,
        bool wantsOnline,
        double waitedSeconds)
    {
        // The order sets the reported reason: a newer tap outranks a generation change, which
        // outranks the timeout.
        if (!seqIntact) return new Wake.Drop(DropReason.NewerTap);
        if (!generationIntact) return new Wake.Drop(DropReason.Generation);
        // The cap is checked before the lane, so a lane that frees at 30 seconds or later still
        // drops. At the 100 ms poll that is about 300 samples.
        if (waitedSeconds >= WaitCapSeconds) return new Wake.Drop(DropReason.Timeout);
        if (!laneFree) return new Wake.KeepWaiting();
        // Whether the tunnel is wanted is only checked once the lane is free. While the lane is
        // busy, the selection keeps waiting regardless.
        if (!wantsOnline) return new Wake.Drop(DropReason.NotLive);
        return new Wake.Proceed();
    }

    /// <summary>What the selection queue decides when its state is sampled.</summary>
    public abstract record Wake
    {
        /// <summary>
        /// The private constructor limits Wake to the three nested records, so a match on them
        /// covers every case.
        /// </summary>
        private Wake() { }

        public sealed record Proceed : Wake;
        public sealed record KeepWaiting : Wake;
        public sealed record Drop(DropReason Reason) : Wake;
    }
}
