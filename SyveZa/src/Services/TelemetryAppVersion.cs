namespace SyveZa.Services;

/// <summary>The app version events carry: "1.2.3", or "1.2.3 (45)" when the build number is known.</summary>
public static class TelemetryAppVersion
{
    public static string Compose(string appVersion, string? buildNumber) =>
        string.IsNullOrEmpty(buildNumber) ? appVersion : appVersion + " (" + buildNumber + ")";
}
