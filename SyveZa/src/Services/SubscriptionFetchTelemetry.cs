using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using SyveZa.Core;

namespace SyveZa.Services;

/// <summary>
/// The analytics records of one subscription fetch (me, then me/sub when the list is not inline):
/// an attempt, then one outcome, ok or fail. Flags go out as "1"/"0", like the other counters.
/// </summary>
public static class SubscriptionFetchTelemetry
{
    public const string AttemptEvent = "subscription.fetch.attempt";
    public const string OkEvent = "subscription.fetch.ok";
    public const string FailEvent = "subscription.fetch.fail";

    // URL error codes of transport failures, in the numbering the other clients report
    // (APIClient records -1004 for an empty host pool).
    private const int Unknown = -1;
    private const int TimedOut = -1001;
    private const int CannotFindHost = -1003;
    internal const int CannotConnectToHost = -1004;
    private const int NetworkConnectionLost = -1005;
    private const int NotConnectedToInternet = -1009;
    private const int SecureConnectionFailed = -1200;

    public static TelemetryRecord Attempt(string trigger, bool hadCache) =>
        new(AttemptEvent, "info", null, null, null, null, new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["trigger"] = trigger,
            ["had_cache"] = Flag(hadCache),
        });

    public static TelemetryRecord Ok(string trigger, string steps, bool hasSub, int servers, int hostIdx, long ms) =>
        new(OkEvent, "info", null, null, null, ms, new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["trigger"] = trigger,
            ["steps"] = steps,
            ["has_sub"] = Flag(hasSub),
            ["servers"] = servers,
            ["host_idx"] = hostIdx,
        });

    public static TelemetryRecord Fail(string trigger, string step, string kind, int? http, int? urlError,
        int hostIdx, long ms, bool hadCache)
    {
        var metadata = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["trigger"] = trigger,
            ["step"] = step,
            ["host_idx"] = hostIdx,
            ["had_cache"] = Flag(hadCache),
        };
        // Only what the transport record holds: a status, or a transport error, or neither.
        if (http is { } status) metadata["http"] = status;
        if (urlError is { } code) metadata["url_error"] = code;
        return new(FailEvent, "warn", null, kind, null, ms, metadata);
    }

    /// <summary>
    /// The failure kind of an API error: its error key, except the generic HTTP key, which says
    /// nothing by itself and becomes "http_&lt;status&gt;".
    /// </summary>
    public static string KindFor(string errorKey, int status) =>
        errorKey == "error.http_generic"
            ? "http_" + status.ToString(CultureInfo.InvariantCulture)
            : errorKey;

    /// <summary>The URL error code of a transport failure; -1 when no known cause is found.</summary>
    public static int? UrlErrorFor(Exception e)
    {
        // A timeout (the client's or the attempt's own) surfaces as a cancellation.
        if (e is OperationCanceledException) return TimedOut;
        for (Exception? cur = e; cur != null; cur = cur.InnerException)
        {
            if (cur is AuthenticationException) return SecureConnectionFailed;
            if (cur is SocketException se)
                return se.SocketErrorCode switch
                {
                    SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => CannotFindHost,
                    SocketError.ConnectionRefused or SocketError.HostUnreachable => CannotConnectToHost,
                    SocketError.NetworkUnreachable or SocketError.NetworkDown => NotConnectedToInternet,
                    SocketError.ConnectionReset or SocketError.ConnectionAborted => NetworkConnectionLost,
                    SocketError.TimedOut => TimedOut,
                    _ => Unknown,
                };
            if (cur is IOException) return NetworkConnectionLost;
        }
        return Unknown;
    }

    private static string Flag(bool value) => value ? "1" : "0";
}
