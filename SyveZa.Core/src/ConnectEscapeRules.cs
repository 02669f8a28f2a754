using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>
/// Pure escape-rule logic for active escape.
///
/// Methods:
///   Escapable(rail, decidedBy)
///     hy2 / swapped → true.
///     Otherwise true only for a region-locked decision of the first kind without "+proto".
///   DecisionLabel(errorCode, escapable, alreadyEscaped, resilienceOn, hasAlternate, rateLimited)
///     pending         – escapable error + escapable + !alreadyEscaped + resilienceOn + hasAlternate + !rateLimited
///     rate_limited    – same but rateLimited = true
///     off             – !resilienceOn
///     na              – !escapable
///     skip_err        – escapable + resilienceOn but errorCode not in EscapableErrorCodes
///     no_alt          – otherwise (alreadyEscaped, !hasAlternate, etc.)
///
/// EscapableErrorCodes = { engine.handshake_failed, engine.handshake_timeout }
/// </summary>
public static class ConnectEscapeRules
{
    // Escapable(rail, decidedBy) → Bool
    //   rail == "hy2"               → true
    //   decidedBy.IsSwapped         → true
    //   DecidedBy(Kind=Routeendpoint, HasRegionLock=true) without "+proto" → true
    //   everything else             → false
    public static bool Escapable(string? rail, string? decidedBy)
    {
        // Both parameters are declared nullable, yet a null throws ArgumentNullException rather
        // than returning false.
        ArgumentNullException.ThrowIfNull(rail);
        ArgumentNullException.ThrowIfNull(decidedBy);

        var db = new DecidedBy(decidedBy);

        // hy2 and swapped always escapable
        if (rail == "hy2" || db.IsSwapped) return true;

        // The raw decidedBy string is searched ordinally, so "+Proto" does not block escape.
        return db.Kind == DecidedByKind.Routeendpoint && db.HasRegionLock
            && !decidedBy.Contains("+proto", StringComparison.Ordinal);
    }

    // Error codes that allow an escape.
    public static IReadOnlySet<string> EscapableErrorCodes { get; } = FrozenSet.ToFrozenSet<string>(
    [
        "engine.handshake_failed",
        "engine.handshake_timeout",
    ], StringComparer.Ordinal);

    // decisionLabel → String
    // pending(escapable error + escapable + !alreadyEscaped + resilienceOn + hasAlternate + !rateLimited)
    // rate_limited(same but rateLimited == true)
    // off(!resilienceOn)
    // na(!escapable)
    // skip_err(escapable + resilienceOn but errorCode not in EscapableErrorCodes)
    // no_alt(otherwise)
    public static string DecisionLabel(
        string errorCode,
        bool escapable,
        bool alreadyEscaped,
        bool resilienceOn,
        bool hasAlternate,
        bool rateLimited)
    {
        ArgumentNullException.ThrowIfNull(errorCode);

        bool isEscapableError = EscapableErrorCodes.Contains(errorCode);

        // rate_limited is reported only when every pending condition holds, so a rate limit never
        // masks off, na or skip_err.
        if (isEscapableError && escapable && !alreadyEscaped && resilienceOn && hasAlternate)
        {
            if (rateLimited) return "rate_limited";
            return "pending";
        }

        // The order of these checks sets precedence. With resilience off and escapable false, the
        // label is "off", not "na".
        if (!resilienceOn) return "off";
        if (!escapable)    return "na";
        if (!isEscapableError) return "skip_err";
        return "no_alt";
    }
}
