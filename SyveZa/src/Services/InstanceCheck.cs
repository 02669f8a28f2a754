namespace SyveZa.Services;

/// <summary>What creating the per-account single-instance mutex gave.</summary>
public enum SingleInstanceOpen
{
    NewlyCreated,
    ExistingFound,
    AccessDenied,
    Failed,
}

/// <summary>What opening the legacy global instance mutex gave.</summary>
public enum LegacyMutexProbe
{
    Opened,
    NotFound,
    AccessDenied,
    Failed,
}

/// <summary>Whether startup goes on, and whether the outcome needs a log line.</summary>
public readonly record struct InstanceVerdict(bool Continue, bool Note);

/// <summary>Whether an older version counts as running, and whether the outcome needs a log line.</summary>
public readonly record struct LegacyVerdict(bool Running, bool Note);

/// <summary>
/// The single-instance and legacy-copy decisions, apart from the mutex calls themselves.
/// </summary>
public static class InstanceCheck
{
    /// <summary>
    /// A mutex that exists, or exists but cannot be opened, means another copy runs: stop. A check
    /// that failed outright must not keep the user out: go on without the lock, with a note.
    /// </summary>
    public static InstanceVerdict ShouldContinue(SingleInstanceOpen open) => open switch
    {
        SingleInstanceOpen.NewlyCreated => new(true, false),
        SingleInstanceOpen.Failed => new(true, true),
        _ => new(false, false),
    };

    /// <summary>Only a newly created mutex is owned by this process.</summary>
    public static bool HoldsInstance(SingleInstanceOpen open) => open == SingleInstanceOpen.NewlyCreated;

    /// <summary>
    /// The legacy mutex exists when it opens or refuses access. A failed probe proves nothing, so
    /// it counts as running (the data folder is then left as it is) and is noted.
    /// </summary>
    public static LegacyVerdict LegacyRunning(LegacyMutexProbe probe) => probe switch
    {
        LegacyMutexProbe.NotFound => new(false, false),
        LegacyMutexProbe.Failed => new(true, true),
        _ => new(true, false),
    };
}
