/*
 * Interfaces that keep core logic apart from node health storage, telemetry logging, HTTP posting
 * and queue storage, service-host connection and delayed callbacks, plus named Win32 error codes.
 */
using System.Security.Cryptography;
using SyveZa.Models;

namespace SyveZa.Core;

public interface ISelectionStore
{
    void OnProbeResult(HostProbeResult result, bool takenWhileConnected);
    void OnEngineSample(HostEngineSample sample);
    void OnNetEpoch(ulong netEpoch);
    IReadOnlyDictionary<string, NodeHealthRecord> Health { get; }
}

public interface ITelemetrySink
{
    void Log(TelemetryRecord record);
}

public interface ITelemetryTransport
{
    Task<TelemetryHttpResult> PostAsync(Uri url, byte[] body);
}

public interface ITelemetryQueueStore
{
    /// <summary>
    /// The queue is read and written as one byte array, so WriteAll replaces the whole stored
    /// content.
    /// </summary>
    byte[] ReadAll();
    void WriteAll(byte[] content);
}

public interface IServiceHostLauncher
{
    Task<ServiceConnectResult> ConnectAsync(long instance, bool mayStartService, CancellationToken ct);
}

public interface IScheduler
{
    IDisposable Schedule(TimeSpan delay, Action callback);
}

/// <summary>
/// Each value matches the standard Win32 system error code of the same name.
/// </summary>
public static class Win32Errors
{
    public const int FileNotFound = 2;
    public const int AccessDenied = 5;
    public const int BrokenPipe = 109;
    public const int PipeBusy = 231;
    public const int PipeNotConnected = 233;
    public const int ServiceAlreadyRunning = 1056;
    public const int ServiceDoesNotExist = 1060;
}
