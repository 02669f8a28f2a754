using System;
using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>
/// The catalog's fixed three-value locus discipline and its wire encoding.
/// </summary>
public static class FailureLoci
{
    /// <summary>
    /// Lowercase ASCII wire encoding.
    /// </summary>
    public static string ToWire(FailureLocus locus) => locus switch
    {
        FailureLocus.Local => "local",
        FailureLocus.Remote => "remote",
        FailureLocus.Unknown => "unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(locus)),
    };

    /// <summary>Every locus value, in wire order.</summary>
    public static IReadOnlyList<FailureLocus> All { get; } = Array.AsReadOnly(new[]
    {
        FailureLocus.Local,
        FailureLocus.Remote,
        FailureLocus.Unknown,
    });
}
