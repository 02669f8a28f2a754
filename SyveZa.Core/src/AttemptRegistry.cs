namespace SyveZa.Core;

/// <summary>
/// Recent-attempt bookkeeping keyed by stamp. Adding a birth evicts every birth
/// whose stamp is Kept or more below the added one.
/// </summary>
public sealed class AttemptRegistry
{
    public const int Kept = 8;

    private readonly Dictionary<int, AttemptBirth> births = new();

    public int Count => births.Count;

    public void Add(AttemptBirth birth)
    {
        ArgumentNullException.ThrowIfNull(birth);

        // A birth with an existing stamp replaces the stored one.
        births[birth.Stamp] = birth;
        // .NET enumerators throw InvalidOperationException when the dictionary is
        // modified, so eviction materializes the prune set before removing.
        long floor = birth.Stamp - Kept;
        // Adding stamp 20 gives floor 12 and keeps stamps 13 to 20. The floor is a long, so
        // subtracting Kept from int.MinValue cannot overflow.
        foreach (int key in births.Keys.Where(k => k <= floor).ToList())
            births.Remove(key);
    }

    /// <summary>
    /// Returns null for stamps never added or already evicted.
    /// </summary>
    public AttemptBirth ByStamp(int stamp) =>
        births.TryGetValue(stamp, out AttemptBirth? birth) ? birth : null;

    /// <summary>
    /// Attempt ids can repeat inside the registry, so this returns the matching
    /// birth with the highest stamp, not the first stored.
    /// </summary>
    public AttemptBirth ByAttemptId(string attemptId)
    {
        ArgumentNullException.ThrowIfNull(attemptId);

        AttemptBirth newest = null;
        foreach (var birth in births.Values)
        {
            if (!string.Equals(birth.AttemptId, attemptId, StringComparison.Ordinal)) continue;
            if (newest is null || birth.Stamp > newest.Stamp) newest = birth;
        }
        return newest;
    }
}
