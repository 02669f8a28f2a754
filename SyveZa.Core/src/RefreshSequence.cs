namespace SyveZa.Core;

/// <summary>
/// Orders refreshes of the subscription account.
///
/// Several callers can issue a refresh at once, and their replies may arrive in any order.
/// Each refresh takes a number; a reply older than one already applied is dropped.
///
/// Thread-safe.
/// </summary>
public sealed class RefreshSequence
{
    /// <summary>
    /// Both start at zero, so the first Issue returns 1 and every issued number is above the
    /// initial Applied.
    /// </summary>
    private long _issued;
    private long _applied;

    /// <summary>Latest number handed out. Zero until the first refresh is issued.</summary>
    public long Issued => Interlocked.Read(ref _issued);

    /// <summary>Latest number that has been allowed to land. Zero until the first lands.</summary>
    public long Applied => Interlocked.Read(ref _applied);

    /// <summary>Reserves the next number for a refresh about to be issued.</summary>
    public long Issue() => Interlocked.Increment(ref _issued);

    /// <summary>True if a newer refresh has already landed and this reply must not replace it.</summary>
    public bool IsSuperseded(long number) => number < Applied;

    /// <summary>True if nothing has been issued since this refresh — its reply is not lagging anything.</summary>
    public bool IsNewest(long number) => number == Issued;

    /// <summary>
    /// Records that a refresh has landed. Monotonic, because the reply that arrives last is not
    /// necessarily the one carrying the greatest number.
    /// </summary>
    public void Advance(long number)
    {
        long observed;
        // A number at or below the current value leaves it unchanged, so Applied never decreases.
        while (number > (observed = Interlocked.Read(ref _applied)))
        {
            // A failed exchange means another thread moved the value, so re-read and retry. With 5
            // applied, if Advance(7) wins, a concurrent Advance(6) then sees 7 and stops.
            if (Interlocked.CompareExchange(ref _applied, number, observed) == observed) return;
        }
    }

    /// <summary>
    /// True for server codes saying there is no usable account; such a failure advances the
    /// sequence. Every other failure does not.
    /// </summary>
    public static bool FailureAdvances(string? serverCode) =>
        string.Equals(serverCode, "no_subscription", StringComparison.Ordinal) ||
        string.Equals(serverCode, "account_disabled", StringComparison.Ordinal);
}
