/*
 * Decides from an environment lookup and loaded assembly names whether telemetry stays off in this
 * process. The offline smoke and CI variables close it outright; otherwise the escape variable
 * reopens it; otherwise a test-host assembly closes it.
 */
namespace SyveZa.Core;

// 进程级测试门禁：离线烟测、CI 环境和测试宿主进程内关闭发送。
public static class TelemetryProcessGate
{
    public const string OfflineSmokeVariable = "JALNEZA_OFFLINE_SMOKE";
    public const string EscapeVariable = "NS_TELEMETRY_TEST";

    // 环境变量仅为 "1" 或 "true"（不区分大小写）时生效。
    // 逃逸变量仅为 "1" 时放行测试宿主进程，CI 与离线烟测仍然关闭。
    private static readonly string[] CiVariables = { "CI", "GITHUB_ACTIONS" };
    private static readonly string[] TestAssemblies = { "xunit.core", "testhost" };

    public static bool IsClosed(
        Func<string, string?> environment,
        IEnumerable<string> loadedAssemblyNames)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(loadedAssemblyNames);
        // These checks come before the escape variable, so it cannot reopen them.
        if (IsOn(environment(OfflineSmokeVariable))) return true;
        foreach (var name in CiVariables)
            if (IsOn(environment(name))) return true;
        if (string.Equals(environment(EscapeVariable)?.Trim(), "1", StringComparison.Ordinal))
            return false;
        foreach (var assembly in loadedAssemblyNames)
            foreach (var marker in TestAssemblies)
                if (string.Equals(assembly, marker, StringComparison.OrdinalIgnoreCase))
                    return true;
        return false;
    }

    private static bool IsOn(string? value)
    {
        // Null or blank values count as off.
        var trimmed = value?.Trim();
        return string.Equals(trimmed, "1", StringComparison.Ordinal)
            || string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase);
    }
}
