/*
 * Queued event record: id, type, retry flag, wire bytes.
 */
using System.Buffers;
using System.Text.Json;

namespace SyveZa.Core;

public sealed record TelemetryQueueItem(long Id, string EventType, bool NoRetry, ReadOnlyMemory<byte> Wire);
