namespace SyveZa.Core;

/// <summary>Line-layer TCP bytes: retransmission numerator/denominator (bytes).</summary>
public readonly record struct TcpLineBytes(long Tx, long Retx)
{
    /// <summary>
    /// Either counter going down, for example after a reset, counts as a regression.
    /// </summary>
    public bool RegressedFrom(TcpLineBytes baseline) => Tx < baseline.Tx || Retx < baseline.Retx;
}

/// <summary>Line-layer mux stream outcomes (count).</summary>
public readonly record struct TcpLineStreams(long Ok, long Fail)
{
    public bool RegressedFrom(TcpLineStreams baseline) => Ok < baseline.Ok || Fail < baseline.Fail;
}

/// <summary>
/// Loss for a line between two counter snapshots.
/// A missing signal is null and never counts as 0% loss.
/// </summary>
public static class TcpLineLoss
{
    /// <summary>
    /// Minimum uploaded bytes in the window before a retransmission percentage is given.
    /// </summary>
    public const long MinTcpTxBytes = 65536;

    /// <summary>
    /// Minimum finished streams in the window before a fail-rate percentage is given.
    /// </summary>
    public const long MinTcpStreams = 10;

    /// <summary>
    /// Retransmission percentage between two byte snapshots. It returns null when too few bytes were sent
    /// or when the retransmission counter went back.
    /// </summary>
    public static int? RetxPct(TcpLineBytes before, TcpLineBytes after)
    {
        long dTx = after.Tx - before.Tx;
        long dRetx = after.Retx - before.Retx;
        // A Tx drop gives a negative dTx, which also fails the minimum and returns null.
        if (dTx < MinTcpTxBytes || dRetx < 0) return null;
        // Retransmitted bytes are capped at sent bytes to keep the result at 100 or below.
        // Example: 6554 of 65536 gives 10.
        return Percent(Math.Min(dRetx, dTx), dTx);
    }

    /// <summary>
    /// loss = Fail / (Ok + Fail). The result is null when the counters went back or fewer than
    /// <see cref="MinTcpStreams"/> streams finished.
    /// </summary>
    public static int? StreamFailPct(TcpLineStreams before, TcpLineStreams after)
    {
        long dOk = after.Ok - before.Ok;
        long dFail = after.Fail - before.Fail;
        if (dOk < 0 || dFail < 0) return null;
        long total = dOk + dFail;
        // Example: 2 failures in 10 finished streams gives 20. Nine streams give null.
        if (total < MinTcpStreams) return null;
        return Percent(dFail, total);
    }

    /// <summary>
    /// Retransmission percentage first, stream fail rate second. The result is null when neither is available.
    /// </summary>
    public static (int Loss, TcpLossSource Source)? Combined(
        TcpLineBytes bytesBefore, TcpLineBytes bytesAfter,
        TcpLineStreams streamsBefore, TcpLineStreams streamsAfter)
    {
        // The retransmission signal wins whenever it is available, even if stream outcomes are
        // also usable.
        if (RetxPct(bytesBefore, bytesAfter) is { } r) return (r, TcpLossSource.TcpRetx);
        if (StreamFailPct(streamsBefore, streamsAfter) is { } f) return (f, TcpLossSource.StreamFail);
        return null;
    }

    /// <summary>
    /// Computed in double to avoid long overflow, then truncated toward zero.
    /// </summary>
    private static int Percent(long part, long whole) => whole <= 0 ? 0 : (int)(part * 100.0 / whole);
}
