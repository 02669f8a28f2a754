/*
 * Parses a connection-decision label of the form kind[+suffix...] into a kind, an optional race
 * source and several flags, and builds or extends such labels. The constructor splits the raw
 * string on '+' and maps the head segment through KindFromWire, while the flag properties re-read
 * Raw on each access: some by plain substring, others by whole non-head segment. MarkingLossy and
 * MarkingAutoRecover add their tag only when it is absent, and KindWire and BucketWire map the
 * enums back to wire strings.
 */
using System;
using System.Linq;

namespace SyveZa.Core;

/// <summary>
/// 連線決策來源標籤（wire 格式：<c>kind[+suffix...]</c>）。
/// </summary>
public sealed record DecidedBy
{
    public const string ManualValue = "manual";
    public const string ManualProto = "manual+proto";
    public const string VerdictValue = "verdict";
    public const string PreprobeValue = "preprobe";
    public const string RaceValue = "race";
    public const string ScoreValue = "score";
    public const string RaceScore = "race+score";
    public const string PredecValue = "predec";
    public const string RacePredec = "race+predec";
    public const string RetryValue = "retry";
    public const string RaceVerdict = "race+verdict";
    public const string RealityFirstSuffix = "+rf";
    public const string RealityFirstPeakSuffix = "+rfp";
    public const string Hy2FirstSuffix = "+h1";
    public const string HintSuffix = "+hint";
    public const string AutoSuffix = "+auto";
    public const string LossySuffix = "+lossy";
    public const string RegionSuffix = "+region";

    /// <summary>
    /// Kinds counted as memory hits; Retry, Race, Manual and Unknown are not.
    /// </summary>
    private static readonly DecidedByKind[] MemoryHitKinds =
    [
        DecidedByKind.Verdict, DecidedByKind.Preprobe, DecidedByKind.Score, DecidedByKind.Predec,
    ];

    /// <summary>
    /// Kinds reported as swapped: Race and Retry are included, while Verdict and Manual are not.
    /// </summary>
    private static readonly DecidedByKind[] SwappedKinds =
    [
        DecidedByKind.Preprobe, DecidedByKind.Score, DecidedByKind.Predec, DecidedByKind.Retry, DecidedByKind.Race,
    ];

    public DecidedBy(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        Raw = raw;
        // Split keeps empty segments, so an empty raw gives one empty head, which maps to Unknown.
        var segments = raw.Split('+');
        var head = segments[0];
        // An unrecognised head falls back to Unknown; for example "foo+rf" has Kind Unknown.
        Kind = KindFromWire(head) ?? DecidedByKind.Unknown;
        // The source comes only from the second segment and only when the head is exactly "race":
        // "race+score" gives Score, while "race+race", "race+hint" and the enum's zero value leave
        // it null.
        if (string.Equals(head, RaceValue, StringComparison.Ordinal) && segments.Length >= 2
            && KindFromWire(segments[1]) is { } source
            && source != DecidedByKind.Race && source != default)
        {
            RaceSource = source;
        }
    }

    public string Raw { get; }

    public DecidedByKind Kind { get; }

    /// <summary>競速標籤（<c>race+xxx</c>）中的原始來源；非競速時為 null。</summary>
    public DecidedByKind? RaceSource { get; }

    public bool Raced => Kind == DecidedByKind.Race;

    public bool IsMemoryHit => MemoryHitKinds.AsSpan().Contains(Kind);

    public bool IsSwapped => SwappedKinds.AsSpan().Contains(Kind);

    /// <summary>
    /// This is a substring test, not a segment test, so any text containing "+region" matches.
    /// </summary>
    public bool HasRegionLock => Raw.Contains(RegionSuffix, StringComparison.Ordinal);

    /// <summary>
    /// This is a substring test, so a "+rfp" tag also makes this true; "verdict+rfp" reports both
    /// RealityFirst and RealityFirstSuppressed.
    /// </summary>
    public bool RealityFirst => Raw.Contains(RealityFirstSuffix, StringComparison.Ordinal);

    public bool RealityFirstSuppressed => Raw.Contains(RealityFirstPeakSuffix, StringComparison.Ordinal);

    public bool Hy2First => Raw.Contains(Hy2FirstSuffix, StringComparison.Ordinal);

    /// <summary>
    /// Only a whole non-head segment counts, so a raw of just "lossy" is false and "race+lossyx" is
    /// false.
    /// </summary>
    public bool Lossy => HasTailSegment(Raw, LossySuffix[1..]);

    public bool IsAutoRecover => HasTailSegment(Raw, AutoSuffix[1..]);

    /// <summary>
    /// Manual and Retry share the Manual bucket, and Unknown lands in Unclassified.
    /// </summary>
    public DecidedByBucket Bucket => Kind switch
    {
        DecidedByKind.Race => DecidedByBucket.Raced,
        DecidedByKind.Verdict or DecidedByKind.Preprobe or DecidedByKind.Score or DecidedByKind.Predec
            => DecidedByBucket.RaceFree,
        DecidedByKind.Manual or DecidedByKind.Retry => DecidedByBucket.Manual,
        _ => DecidedByBucket.Unclassified,
    };

    /// <summary>
    /// The constructor throws on null. "race" becomes "race+lossy", while "race+lossy" is returned
    /// unchanged.
    /// </summary>
    public static string MarkingLossy(string raw)
    {
        if (!new DecidedBy(raw).Lossy)
        {
            return raw + LossySuffix;
        }
        return raw;
    }

    /// <summary>在首段之後插入 <c>auto</c> 段；已標記則原樣返回。</summary>
    public static string MarkingAutoRecover(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var segments = raw.Split('+');
        var auto = AutoSuffix[1..];
        // Only non-head segments are checked. "race+score" becomes "race+auto+score", and "auto"
        // as the head alone does not count as already marked.
        if (segments.Skip(1).Contains(auto, StringComparer.Ordinal))
        {
            return raw;
        }
        return string.Join('+', new[] { segments[0], auto }.Concat(segments.Skip(1)));
    }

    /// <summary>
    /// Retry takes precedence over pinTarget, and regionSuffix is appended verbatim: (true, any,
    /// "+region") gives "retry+region", and (false, false, _) gives null.
    /// </summary>
    public static string? Pinned(bool isRetry, bool pinTarget, string regionSuffix)
    {
        if (isRetry)
        {
            return RetryValue + regionSuffix;
        }
        if (pinTarget)
        {
            return "retry+hint" + regionSuffix;
        }
        return null;
    }

    /// <summary>
    /// Inverse of KindFromWire for the listed kinds; any other enum value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string KindWire(DecidedByKind kind) => kind switch
    {
        DecidedByKind.Manual => ManualValue,
        DecidedByKind.Verdict => VerdictValue,
        DecidedByKind.Preprobe => PreprobeValue,
        DecidedByKind.Race => RaceValue,
        DecidedByKind.Score => ScoreValue,
        DecidedByKind.Predec => PredecValue,
        DecidedByKind.Retry => RetryValue,
        DecidedByKind.Unknown => "unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    public static string BucketWire(DecidedByBucket bucket) => bucket switch
    {
        DecidedByBucket.RaceFree => "raceFree",
        DecidedByBucket.Raced => "raced",
        DecidedByBucket.Manual => ManualValue,
        DecidedByBucket.Unclassified => "unclassified",
        _ => throw new ArgumentOutOfRangeException(nameof(bucket)),
    };

    /// <summary>
    /// Requires an exact ordinal match and returns null rather than Unknown, so the caller chooses
    /// the fallback.
    /// </summary>
    private static DecidedByKind? KindFromWire(string value) => value switch
    {
        ManualValue => DecidedByKind.Manual,
        VerdictValue => DecidedByKind.Verdict,
        PreprobeValue => DecidedByKind.Preprobe,
        RaceValue => DecidedByKind.Race,
        ScoreValue => DecidedByKind.Score,
        PredecValue => DecidedByKind.Predec,
        RetryValue => DecidedByKind.Retry,
        "unknown" => DecidedByKind.Unknown,
        _ => null,
    };

    /// <summary>
    /// RemoveEmptyEntries drops the empty pieces, so "race++lossy" still finds "lossy".
    /// </summary>
    private static bool HasTailSegment(string raw, string segment) =>
        raw.Split('+', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Contains(segment, StringComparer.Ordinal);
}
