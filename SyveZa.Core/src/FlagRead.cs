using System.Collections.Frozen;

namespace SyveZa.Core;

/// <summary>
/// Shared flag-value interpretation: presence is the switch for result shape,
/// while the value decides whether the feature is active.
///
/// Keep this type dependency-free: its helpers stay pure .NET value semantics.
/// </summary>
public static class FlagRead
{
    /// <summary>Shared rule for present boolean/level flags. Only an explicit 0
    /// is off; null is neither on nor off.</summary>
    public static bool IsOffValue(int? value) => value == 0;

    /// <summary>Shared rule for present boolean/level flags. Only an explicit 1
    /// is on.</summary>
    public static bool IsOnValue(int? value) => value == 1;
}
