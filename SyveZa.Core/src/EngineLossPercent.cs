namespace SyveZa.Core;

/// <summary>
/// Loss percentage from cumulative lost/sent counters. Each call diffs the counters against
/// the baseline that the previous call returned.
/// </summary>
public static class EngineLossPercent
{
    /// <summary>Counter cap (2^48). It keeps the percentage arithmetic from overflowing.</summary>
    public const ulong CountCap = (ulong)1 << 48;

    /// <summary>
    /// Loss percentage since <paramref name="baseline"/>.
    ///
    /// <b>No baseline:</b> the whole counters give <paramref name="lost"/> * 100 / <paramref name="sent"/>.
    /// The result is <c>null</c> when nothing was sent.
    ///
    /// <b>Counters did not grow:</b> if sent is not above the baseline, or lost dropped below it, the
    /// result is <c>null</c>. The current counters become the new baseline.
    /// </summary>
    /// <param name="lost">Cumulative lost count.</param>
    /// <param name="sent">Cumulative sent count.</param>
    /// <param name="baseline">Baseline from the previous call. <c>null</c> = first call.</param>
    /// <returns>
    /// The percentage and the new baseline.
    /// <list type="bullet">
    /// <item><description><c>Percent == null</c>: no usable difference.</description></item>
    /// <item><description><c>Percent</c> is an integer from 0 to 100, <c>min(lost, sent) * 100 / sent</c>.</description></item>
    /// </list>
    /// </returns>
    public static (int? Percent, (ulong, ulong) Baseline) Next(ulong lost, ulong sent,
                                                               (ulong, ulong)? baseline)
    {
        // The cap keeps l * 100 within ulong, since 2^48 * 100 is below 2^64. Lost is capped at
        // sent, so the percent never exceeds 100.
        ulong s = Math.Min(sent, CountCap);
        ulong l = Math.Min(lost, s);
        // First call: percentage over the whole counters.
        if (baseline is not { } last) return (s > 0 ? (int)(l * 100 / s) : (int?)null, (l, s));

        // Counters reset or no new traffic: no percentage, rebase on the current counters.
        if (s <= last.Item2 || l < last.Item1) return (null, (l, s));

        ulong ds = s - last.Item2;
        // Lost growth is capped at sent growth. Example: baseline (2,100), now (5,200) gives 3 *
        // 100 / 100 = 3.
        return ((int)(Math.Min(l - last.Item1, ds) * 100 / ds), (l, s));
    }
}
