using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>
/// One named failure entry in the shipped failure catalog.
///
/// Field shape:
/// - `Code` is the numeric failure code. Negative values are the engine-table
///   codes; Host-synthesized entries carry 0.
/// - `Locus` is the local/remote/unknown discriminator.
///   Wire encoding via <see cref="FailureLoci"/>.
/// - `Origin` declares where the entry comes from. UI-owned synthesized Host
///   entries carry <see cref="FailureOrigin.Ui"/>.
/// - `Stages` names the connection stages the entry belongs to.
/// - `TelemetryCode` is the low-cardinality diagnostic key for the entry.
/// </summary>
public sealed record FailureEntry(
    string Id,
    int Code,
    FailureLocus Locus,
    FailureOrigin Origin,
    IReadOnlyList<string> Stages,
    string TelemetryCode);
