namespace SyveZa.Services;

/// Which host form the app launches: always the Windows service.
public static class HostFormChoice
{
    /// <summary>
    /// Always true, so HostLogPaths always returns the service log paths.
    /// </summary>
    public static bool IsService => true;
}
