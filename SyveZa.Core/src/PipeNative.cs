/*
 * Wraps the Win32 calls a client uses to reach a service's named pipe: querying and starting the
 * service through the service control manager, waiting for and opening the pipe, reading its owner
 * SID and server process id, and wrapping the handle in a stream. Failures come back as Win32
 * error codes inside result values, with 0 meaning success. WrapPipe expects a handle opened by
 * OpenPipe.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace SyveZa.Core;

[SupportedOSPlatform("windows")]
public sealed class PipeNative : IPipeNative
{
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStart = 0x0010;
    private const uint OpenExisting = 3;
    private const uint FileFlagOverlapped = 0x4000_0000;
    /// <summary>
    /// Sending these quality-of-service flags limits the pipe server to identifying the client; it
    /// cannot impersonate it.
    /// </summary>
    private const uint SecuritySqosPresent = 0x0010_0000;
    private const uint SecurityIdentification = 0x0001_0000;

    public ServiceQuery QueryService(string serviceName)
    {
        // Only connect rights are asked of the manager. Each using declaration closes its handle
        // when the method returns, the service handle before the manager handle.
        using var scm = new ServiceHandle(OpenSCManagerW(null, null, ScManagerConnect));
        if (scm.IsInvalid)
        {
            return new ServiceQuery(Marshal.GetLastWin32Error(), 0, 0, 0);
        }

        using var service = new ServiceHandle(
            OpenServiceW(scm, serviceName, ServiceQueryStatus));
        if (service.IsInvalid)
        {
            return new ServiceQuery(Marshal.GetLastWin32Error(), 0, 0, 0);
        }

        // The 36-byte unmanaged buffer receives the extended status record and is freed in finally
        // on every path, including the early error return.
        var status = Marshal.AllocHGlobal(36);
        try
        {
            if (QueryServiceStatusEx(service, 0, status, 36, out _) == 0)
            {
                return new ServiceQuery(Marshal.GetLastWin32Error(), 0, 0, 0);
            }

            // A zero error code marks success; the other three fields are 32-bit values read from
            // fixed offsets of the record.
            return new ServiceQuery(
                0,
                Read(status, 4),
                Read(status, 28),
                Read(status, 12));
        }
        finally
        {
            Marshal.FreeHGlobal(status);
        }
    }

    public int StartService(string serviceName)
    {
        using var scm = new ServiceHandle(OpenSCManagerW(null, null, ScManagerConnect));
        if (scm.IsInvalid)
        {
            return Marshal.GetLastWin32Error();
        }

        using var service = new ServiceHandle(OpenServiceW(scm, serviceName, ServiceStart));
        if (service.IsInvalid)
        {
            return Marshal.GetLastWin32Error();
        }

        // The service starts with no arguments. A zero result from the call means failure, so the
        // last error is returned; otherwise the method returns 0.
        return StartServiceW(service, 0, 0) == 0 ? Marshal.GetLastWin32Error() : 0;
    }

    public PipeOpen OpenPipe(string pipeName, uint desiredAccess)
    {
        // Share mode 0, no security attributes and open-existing mean the pipe must already exist.
        // The overlapped flag is what lets WrapPipe declare the stream asynchronous.
        var raw = CreateFileW(
            pipeName,
            desiredAccess,
            0,
            0,
            OpenExisting,
            FileFlagOverlapped | SecuritySqosPresent | SecurityIdentification,
            0);
        // CreateFileW signals failure with the all-ones handle value rather than zero, so the
        // check compares with -1. On success the SafePipeHandle owns the handle and later closes
        // it.
        return raw != new IntPtr(-1)
            ? new PipeOpen(new SafePipeHandle(raw, ownsHandle: true), 0)
            : new PipeOpen(null, Marshal.GetLastWin32Error());
    }

    public int WaitPipe(string pipeName, uint timeoutMs)
    {
        if (WaitNamedPipeW(pipeName, timeoutMs) == 0)
        {
            return Marshal.GetLastWin32Error();
        }

        return 0;
    }

    public PipeIdentity ReadPipeIdentity(SafePipeHandle pipe)
    {
        if (GetNamedPipeServerProcessId(pipe, out var serverProcessId) == 0)
        {
            return new PipeIdentity(Marshal.GetLastWin32Error(), null, 0);
        }

        // The group, DACL and SACL outputs are passed as zero, so only the owner pointer and the
        // descriptor that holds it come back.
        var status = GetSecurityInfo(
            pipe,
            6,
            0x1,
            out var owner,
            0,
            0,
            0,
            out var descriptor);
        if (status != 0)
        {
            // GetSecurityInfo returns its error code directly instead of setting the last error,
            // so the status itself is reported.
            return new PipeIdentity((int)status, null, serverProcessId);
        }

        // The owner pointer lies inside the descriptor, so the descriptor is freed only in
        // finally, after the SID has been turned into text.
        try
        {
            if (ConvertSidToStringSidW(owner, out var textual) == 0)
            {
                return new PipeIdentity(Marshal.GetLastWin32Error(), null, serverProcessId);
            }

            // The text is copied into a managed string before its native buffer is released.
            var sid = Marshal.PtrToStringUni(textual);
            _ = LocalFree(textual);
            return new PipeIdentity(0, sid, serverProcessId);
        }
        finally
        {
            _ = LocalFree(descriptor);
        }
    }

    public Stream WrapPipe(SafePipeHandle pipe)
    {
        // The stream is declared asynchronous because OpenPipe opens the handle overlapped. It is
        // declared already connected because CreateFileW has connected the handle.
        return new System.IO.Pipes.NamedPipeClientStream(
            System.IO.Pipes.PipeDirection.InOut,
            isAsync: true,
            isConnected: true,
            pipe);
    }

    private static uint Read(IntPtr buffer, int offset)
    {
        return (uint)Marshal.ReadInt32(buffer, offset);
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr CreateFileW(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int WaitNamedPipeW(string pipeName, uint timeout);

    [DllImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GetNamedPipeServerProcessId(
        SafePipeHandle pipe,
        out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = false)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("advapi32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetSecurityInfo(
        SafePipeHandle handle,
        int objectType,
        uint securityInfo,
        out IntPtr owner,
        IntPtr groupSid,
        IntPtr dacl,
        IntPtr sacl,
        out IntPtr securityDescriptor);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ConvertSidToStringSidW(IntPtr sid, out IntPtr stringSid);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr OpenSCManagerW(
        string? machineName,
        string? databaseName,
        uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr OpenServiceW(
        SafeHandle manager,
        string serviceName,
        uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int QueryServiceStatusEx(
        SafeHandle service,
        int infoLevel,
        IntPtr buffer,
        uint bufferSize,
        out uint bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int StartServiceW(
        SafeHandle service,
        uint argCount,
        IntPtr args);

    [DllImport("advapi32.dll", SetLastError = false)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// The service manager and service open calls return zero on failure, so zero marks an invalid
    /// handle. Release goes through CloseServiceHandle.
    /// </summary>
    private sealed class ServiceHandle : SafeHandle
    {
        public ServiceHandle(IntPtr raw)
            : base(IntPtr.Zero, ownsHandle: true)
        {
            SetHandle(raw);
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            return CloseServiceHandle(handle) != 0;
        }
    }
}
