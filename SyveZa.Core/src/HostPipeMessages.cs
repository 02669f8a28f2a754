/*
 * Immutable positional records, one per message kind, all deriving from HostMessage so they can be
 * handled as one type; most carry an AttemptId linking them to one attempt.
 */
using System.Text.Json;

namespace SyveZa.Core;

// Messages the helper sends over the named pipe.

public sealed record HostHelloOk(int V, string HostVersion, string EngineBuildId, string OsArch, string ProcessArch,
    string WintunVersion, string Adapter, IReadOnlyList<string> Cleaned) : HostMessage;

/// <summary>
/// Unlike the phase, stop, record and routing messages, this one has no AttemptId.
/// </summary>
public sealed record HostGateRejected(string Reason) : HostMessage;

public sealed record HostPhase(string AttemptId, string Phase, long Ms) : HostMessage;

public sealed record HostStopped(string AttemptId, string Cause, bool CleanupOk, long CleanupMs) : HostMessage;

public sealed record HostRecord(string AttemptId, string EngineRaw) : HostMessage;

public sealed record HostLog(string Level, string Msg) : HostMessage;

public sealed record HostRouting(string AttemptId, string Phase, string RawLine) : HostMessage;
