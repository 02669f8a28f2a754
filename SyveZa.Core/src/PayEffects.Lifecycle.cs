/*
 * Declares immutable records, each a PayAction subtype carrying the data for one pay-flow request:
 * a refresh or check, arming or cancelling a timer, telemetry, or a display change.
 */
using System.Collections.Generic;

namespace SyveZa.Core;

public sealed record StartFullRefresh(PayRoute Route, PayReturnTracker.PendingPay Record, string Src) : PayAction;

public sealed record StartLightCheck(PayReturnTracker.PendingPay Record) : PayAction;

public sealed record ArmPayTimer(PayTimerKind Kind, int Token, System.TimeSpan Delay) : PayAction;

public sealed record CancelPayTimer(PayTimerKind Kind) : PayAction;

/// <summary>
/// With no fields, record value equality makes any two instances of this action compare equal.
/// </summary>
public sealed record CallRefreshIfNeeded : PayAction;

public sealed record PayTelemetry(string Type, IReadOnlyDictionary<string, object> Metadata) : PayAction;

public sealed record PayDisplayChanged(PayDisplay Display) : PayAction;
