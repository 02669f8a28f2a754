using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SyveZa.Core;

namespace SyveZa.Services;

/// <summary>
/// Architecture names for events, diagnostics and capture tags: this process, the OS, and the
/// host's own process when a host is known.
/// </summary>
public static class TelemetryArch
{
    public static string Name(Architecture arch) => arch switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        Architecture.Arm => "arm",
        _ => arch.ToString().ToLowerInvariant(),
    };

    /// <summary>The metadata keys: process_arch and os_arch always, host_arch only with a host.</summary>
    public static IReadOnlyDictionary<string, string> Tags(string processArch, string osArch, HostInfo? host)
    {
        var tags = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["process_arch"] = processArch,
            ["os_arch"] = osArch,
        };
        if (host is not null) tags["host_arch"] = host.ProcessArch;
        return tags;
    }

    /// <summary>
    /// The event's metadata with the tags added. Additive only: a key the caller set is kept, and
    /// the caller's dictionary is not changed.
    /// </summary>
    public static Dictionary<string, object> Merge(Dictionary<string, object>? metadata, IReadOnlyDictionary<string, string> tags)
    {
        var merged = metadata is null
            ? new Dictionary<string, object>(StringComparer.Ordinal)
            : new Dictionary<string, object>(metadata, metadata.Comparer);
        foreach (var (key, value) in tags) merged.TryAdd(key, value);
        return merged;
    }
}
