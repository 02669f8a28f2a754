namespace SyveZa.Core;

using System.Text.Json;
using SyveZa.Models;

/// <summary>The one place a wire device value becomes a
/// <see cref="DeviceInfo"/>.</summary>
public static class DeviceDecode
{
    /// <summary>Decode one list frame. JSON that does not decode, and a frame
    /// whose `devices` is absent or null, both fail with
    /// <see cref="DeviceDecodeException"/>.</summary>
    public static IReadOnlyList<DeviceInfo> Devices(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        DevicesResponse? r;
        try
        {
            r = JsonSerializer.Deserialize<DevicesResponse>(json, StrictDecode.Options);
        }
        catch (JsonException ex)
        {
            // A failure at the document root can carry no path, so "$" stands in for it.
            throw new DeviceDecodeException(string.IsNullOrEmpty(ex.Path) ? "$" : ex.Path);
        }
        // Literal JSON null deserializes to a null response and is reported the same as a missing
        // `devices`.
        return r?.Devices is { } list
            ? CheckElements(list)
            : throw new DeviceDecodeException("$.devices");
    }

    /// <summary>The device-count frame: anything that does not decode, or
    /// whose `ok` is not true, fails.</summary>
    public static DeviceCountResult Count(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        DeviceCountResult? r;
        try
        {
            r = JsonSerializer.Deserialize<DeviceCountResult>(json, StrictDecode.Options);
        }
        catch (JsonException ex)
        {
            throw new DeviceDecodeException(string.IsNullOrEmpty(ex.Path) ? "$" : ex.Path);
        }
        // Both JSON null and `"ok": false` fail at "$.ok".
        return r is { Ok: true }
            ? r
            : throw new DeviceDecodeException("$.ok");
    }

    /// <summary>Cache writer.</summary>
    public static string EncodeCache(IReadOnlyList<DeviceInfo> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        return JsonSerializer.Serialize(devices, StrictDecode.Options);
    }

    /// <summary>Cache reader. Null for anything that does not decode, so a
    /// rejected cache is "no cache yet"; a null element still fails.</summary>
    public static IReadOnlyList<DeviceInfo>? DecodeCache(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        try
        {
            var list = JsonSerializer.Deserialize<List<DeviceInfo>>(
                text, StrictDecode.Options);
            // Literal JSON null reads as no cache.
            return list is null ? null : CheckElements(list);
        }
        catch (JsonException) { return null; }
    }

    private static List<DeviceInfo> CheckElements(List<DeviceInfo> list)
    {
        // A JSON null entry deserializes to a null element. The first one found is reported by its
        // index.
        for (var i = 0; i < list.Count; i++)
            if (list[i] is null)
                throw new DeviceDecodeException(
                    FormattableString.Invariant($"$.devices[{i}]"));
        return list;
    }
}

/// <summary>"$.devices[2]" and the like: where a wire value first failed
/// the strict decode; <c>Field</c> names the offending value.</summary>
public sealed class DeviceDecodeException : JsonException
{
    /// <summary>
    /// The field also appears in the message, so a logged exception shows where decoding stopped.
    /// </summary>
    public DeviceDecodeException(string field)
        : base($"device decode failed at {field}")
    {
        Field = field;
    }

    public string Field { get; }
}
