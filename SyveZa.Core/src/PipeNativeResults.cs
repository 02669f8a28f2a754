/*
 * Pairs native call results with their error code: service status, an opened pipe handle, and the
 * pipe server's owner SID and process id.
 */
using Microsoft.Win32.SafeHandles;

namespace SyveZa.Core;

public readonly record struct ServiceQuery(
    int Error, uint State, uint ProcessId, uint Win32ExitCode);

public readonly record struct PipeOpen(SafePipeHandle Handle, int Error);

public readonly record struct PipeIdentity(int Error, string? OwnerSid, uint ServerProcessId);
