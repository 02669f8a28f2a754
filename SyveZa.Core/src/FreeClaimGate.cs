namespace SyveZa.Core;

/// <summary>
/// Free claim decisions and telemetry facts: retry budget (5 tries, 2/4/8/15/30 s),
/// answers with a terminal me branch or a disabled outcome never retry (STOP), and one
/// dispatch chain at a time.
/// </summary>
public sealed class FreeClaimGate
{
    /// <summary>The free-claim retry budget: 5 attempts, 2 s/4 s/8 s/15 s/30 s.</summary>
    public static readonly IReadOnlyList<int> BackoffSecs = [2, 4, 8, 15, 30];

    public const string OutcomeDisabled = "disabled";
    public const string OutcomeGranted = "granted";
    /// <summary>free.access.outcome telemetry stage.</summary>
    public const string Stage = "claim";

    private bool inFlight;
    private bool succeeded;
    private bool stopped;
    private int failures;

    /// <summary>One dispatch chain at a time; a chain already in flight swallows re-entry.</summary>
    public bool InFlight => inFlight;

    /// <summary>Claim the chain: false while one is in flight, after a success or after a terminal verdict.</summary>
    public bool TryBegin()
    {
        if (inFlight || stopped) return false;
        // A grant is permanent for this instance: once succeeded, no later chain can begin.
        if (succeeded) return false;
        inFlight = true;
        // Failures reset per chain, so each new chain gets the full five-try budget.
        failures = 0;
        return true;
    }

    public void End(bool granted)
    {
        inFlight = false;
        // The OR keeps a success once recorded; a later ungranted End never clears it.
        succeeded |= granted;
    }

    /// <summary>Terminal verdict: every later TryBegin fails.</summary>
    public void Stop() { inFlight = false; stopped = true; }

    /// <summary>Delay before the next attempt; null = the 5-try budget is spent.</summary>
    public int? NextDelaySecs()
    {
        // The counter increments before the check. The first call returns 2, the fifth returns 30,
        // and the sixth and every later call return null.
        failures++;
        return failures > BackoffSecs.Count ? null : BackoffSecs[failures - 1];
    }

    /// <summary>Verdict for a claim answer: disabled or a terminal me branch stops; a granted
    /// answer without a me branch refreshes; anything else retries.</summary>
    public static ClaimVerdict Judge(string outcome, MeBranch? meBranch)
    {
        // Disabled is tested first, so it stops the chain even when the me branch would refresh.
        if (string.Equals(outcome, OutcomeDisabled, StringComparison.Ordinal)) return ClaimVerdict.Stop;
        if (meBranch is not { } branch)
            return string.Equals(outcome, OutcomeGranted, StringComparison.Ordinal)
                ? ClaimVerdict.Refresh
                : ClaimVerdict.Retry;
        // Any me branch other than NoSubscription, Suspended or Expired refreshes.
        return branch is MeBranch.NoSubscription or MeBranch.Suspended or MeBranch.Expired
            ? ClaimVerdict.Stop
            : ClaimVerdict.Refresh;
    }

    /// <summary>Server errors, no response and rate limiting are worth another attempt.</summary>
    public static bool IsTransient(int statusCode) =>
        statusCode >= 500 || statusCode == 0 || statusCode == 429;

    /// <summary>
    /// The ok value is sent as the string "1" or "0", while attempts stays an int.
    /// </summary>
    public static TelemetryRecord OutcomeRecord(bool ok, string detail, int attempts, long ms) =>
        new TelemetryRecord("free.access.outcome", ok ? "info" : "warn", null, Stage, null, ms,
            new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["ok"] = ok ? "1" : "0",
                ["detail"] = detail,
                ["attempts"] = attempts,
            });
}
