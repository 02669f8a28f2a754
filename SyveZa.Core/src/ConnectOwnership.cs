/*
 * Static checks decide whether a connect attempt, identified by its AttemptBirth's AttemptId and
 * Stamp, still owns the current attempt id and gate counter. Plain ownership needs both to match,
 * with ordinal id comparison. The watchdog variants also consult whether the lane is busy.
 * YieldRecord notes why an attempt was given up, and SupersededBy turns a matching record into its
 * reason name.
 */
namespace SyveZa.Core;

public static class ConnectOwnership
{
    public sealed record Snapshot(string CurrentAttemptId, int GateAttempt, long Generation, long? LaneOwner, AttemptBirth.Status Status)
    {
        /// <summary>
        /// With no owner recorded the lane is free; otherwise it must be held by the entry
        /// generation, e.g. LaneOwner 5 with genAtEntry 5 is true, with 6 false.
        /// </summary>
        public bool LaneFreeOrHeld(long genAtEntry) => LaneOwner is null || LaneOwner == genAtEntry;
    }

    /// <summary>
    /// Null means the birth still owns the attempt; the id is checked first, so a differing id and
    /// stamp report NewerEntry rather than GateStamp.
    /// </summary>
    public static AttemptBirth.SupersededReason? NewerEntry(AttemptBirth birth, string currentAttemptId, int gateAttempt)
    {
        ArgumentNullException.ThrowIfNull(birth);
        if (!string.Equals(currentAttemptId, birth.AttemptId, StringComparison.Ordinal)) return AttemptBirth.SupersededReason.NewerEntry;
        if (gateAttempt != birth.Stamp) return AttemptBirth.SupersededReason.GateStamp;
        return null;
    }
    public static bool Owns(AttemptBirth birth, string currentAttemptId, int gateAttempt) => NewerEntry(birth, currentAttemptId, gateAttempt) is null;
    public static bool Owns(AttemptBirth birth, Snapshot now)
    {
        ArgumentNullException.ThrowIfNull(now);
        return Owns(birth, now.CurrentAttemptId, now.GateAttempt);
    }
    public static bool WatchdogOwns(AttemptBirth birth, string currentAttemptId, int gateAttempt, bool laneBusy)
        => !laneBusy && Owns(birth, currentAttemptId, gateAttempt);
    /// <summary>
    /// Unlike WatchdogOwns this ignores the attempt id; only a matching stamp and an idle lane
    /// count.
    /// </summary>
    public static bool WatchdogMayReport(AttemptBirth birth, int gateAttempt, bool laneBusy)
    {
        ArgumentNullException.ThrowIfNull(birth);
        return !laneBusy && gateAttempt == birth.Stamp;
    }
    /// <summary>
    /// Complement of WatchdogMayReport for the same stamp: the lane is busy, so the watchdog waits
    /// instead of reporting.
    /// </summary>
    public static bool WatchdogWaitsForLane(AttemptBirth birth, int gateAttempt, bool laneBusy)
    {
        ArgumentNullException.ThrowIfNull(birth);
        return laneBusy && gateAttempt == birth.Stamp;
    }
    public static double WatchdogNapAfterLaneWait(AttemptBirth birth, string currentAttemptId, double thresholdSeconds)
    {
        ArgumentNullException.ThrowIfNull(birth);
        // A different attempt id means the attempt was replaced during the wait, so the nap is
        // zero; otherwise it is the full threshold.
        return !string.Equals(currentAttemptId, birth.AttemptId, StringComparison.Ordinal) ? 0 : thresholdSeconds;
    }
    public enum ConnectingDisconnect { StopTunnel, YieldLane, CancelOnly }
    /// <summary>
    /// A live NE always forces a tunnel stop; only without it does the gate's pre-start state
    /// choose between yielding the lane and just cancelling.
    /// </summary>
    public static ConnectingDisconnect OnDisconnectWhileConnecting(bool neLive, bool gateIsPreStart)
    {
        if (neLive) return ConnectingDisconnect.StopTunnel;
        return gateIsPreStart ? ConnectingDisconnect.YieldLane : ConnectingDisconnect.CancelOnly;
    }
    public enum YieldReason
    {
        PermissionRelease,
        Disconnect,
        AccountChange,
    }
    public static string YieldReasonName(YieldReason reason) => reason switch
    {
        YieldReason.PermissionRelease => "permission_release",
        YieldReason.Disconnect => "disconnect",
        YieldReason.AccountChange => "account_change",
        _ => throw new ArgumentOutOfRangeException(nameof(reason))
    };
    public sealed record YieldRecord(int Stamp, string AttemptId, long GenerationAfter, YieldReason Reason)
    {
        public bool Belongs(AttemptBirth birth)
        {
            ArgumentNullException.ThrowIfNull(birth);
            return Stamp == birth.Stamp && string.Equals(AttemptId, birth.AttemptId, StringComparison.Ordinal);
        }
    }
    /// <summary>
    /// The record counts only when both its stamp and attempt id match the birth; otherwise the
    /// fallback string is returned unchanged.
    /// </summary>
    public static string SupersededBy(YieldRecord? yield, AttemptBirth birth, string fallback)
        => yield is not null && yield.Belongs(birth) ? YieldReasonName(yield.Reason) : fallback;
}
