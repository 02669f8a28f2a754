namespace SyveZa.Core;

/// <summary>
/// One connect attempt's birth record: the stamp, attempt id, target and the other
/// facts captured when the attempt was entered, so that a later continuation can
/// check whether it still owns the attempt instead of re-deriving them from shared state.
/// </summary>
public sealed record AttemptBirth(
    int Stamp,
    string AttemptId,
    string Target,
    ChainIntent Intent,
    bool UserInitiated,
    DateTimeOffset StartedAtUtc,
    long GenAtEntry,
    string ChainId,
    int Hop,
    long HostInstance,
    string Rail,
    string DecidedBy)
{
    /// <summary>
    /// Projects a tunnel status onto the status an attempt's ownership is checked against.
    /// </summary>
    public static Status StatusOf(TunnelStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Connected and Degraded both map to Serving, so an attempt expecting Serving keeps
        // ownership through a drop to Degraded. Values outside the listed members throw.
        return status switch
        {
            TunnelStatus.Disconnected => Status.Disconnected,
            TunnelStatus.Connecting => Status.Connecting,
            TunnelStatus.Connected or TunnelStatus.Degraded => Status.Serving,
            TunnelStatus.Disconnecting or TunnelStatus.Error => Status.Other,
            _ => throw new ArgumentOutOfRangeException(nameof(status)),
        };
    }

    /// <summary>
    /// One stable token per superseded reason.
    /// </summary>
    public static string SupersededReasonName(SupersededReason reason) => reason switch
    {
        SupersededReason.GenerationChanged => "generation_changed",
        SupersededReason.NewerEntry => "newer_entry",
        SupersededReason.GateStamp => "gate_stamp",
        SupersededReason.LaneBusy => "lane_busy",
        SupersededReason.TargetChanged => "target_changed",
        SupersededReason.StatusMismatch => "status_mismatch",
        _ => throw new ArgumentOutOfRangeException(nameof(reason)),
    };

    /// <summary>
    /// The checks run in a fixed order, and the first failure decides the reported reason. If the
    /// generation and the target both changed, GenerationChanged is reported.
    /// </summary>
    public Ownership StillOwns(Snapshot now, Status expectedStatus)
    {
        ArgumentNullException.ThrowIfNull(now);

        if (!now.GenerationIntact)
            return new Ownership.Superseded(SupersededReason.GenerationChanged);
        if (!string.Equals(now.CurrentAttemptId, AttemptId, StringComparison.Ordinal))
            return new Ownership.Superseded(SupersededReason.NewerEntry);
        if (now.GateAttempt != Stamp)
            return new Ownership.Superseded(SupersededReason.GateStamp);
        if (now.LaneBusy)
            return new Ownership.Superseded(SupersededReason.LaneBusy);
        // The comparison is ordinal and case-sensitive, so targets differing only in case count as
        // a change.
        if (!string.Equals(now.LastServerId, Target, StringComparison.Ordinal))
            return new Ownership.Superseded(SupersededReason.TargetChanged);
        if (now.Status != expectedStatus)
            return new Ownership.Superseded(SupersededReason.StatusMismatch);

        return new Ownership.Owned();
    }

    /// <summary>The six facts a held attempt's validity depends on.</summary>
    public sealed record Snapshot(
        bool GenerationIntact,
        string CurrentAttemptId,
        int GateAttempt,
        bool LaneBusy,
        string LastServerId,
        Status Status);

    /// <summary>
    /// Tunnel status as seen by the ownership check.
    /// </summary>
    public enum Status { Disconnected, Connecting, Serving, Other }

    public abstract record Ownership
    {
        /// <summary>
        /// The private constructor leaves Owned and Superseded as the only possible subtypes.
        /// </summary>
        private Ownership()
        {
        }

        public sealed record Owned : Ownership;

        public sealed record Superseded(SupersededReason Reason) : Ownership;
    }

    /// <summary>
    /// Why an attempt no longer owns the connection.
    /// </summary>
    public enum SupersededReason
    {
        /// <summary>
        /// Each member needs a matching token in SupersededReasonName, or that method throws for
        /// it.
        /// </summary>
        GenerationChanged,
        NewerEntry,
        GateStamp,
        LaneBusy,
        TargetChanged,
        StatusMismatch,
    }
}
