namespace SyveZa.Services;

/// Whether diagnostics sharing is on. Turning it off discards pending telemetry.
public static class DiagnosticsPreference
{
    public const string Key = "ns.diagnostics.enabled";

    public static bool Enabled
    {
        // An unset key parses as on.
        get => Parse(AppSettings.GetString(Key));
        set
        {
            AppSettings.SetString(Key, value ? "true" : "false");
            // Only switching off discards pending telemetry. Writing false again discards again.
            if (!value)
            {
                Telemetry.Instance.DiscardForDiagnosticsOff();
            }
        }
    }

    /// Absent means on. `"false"` (any case, padded) is off; everything else is on.
    internal static bool Parse(string raw) => !string.Equals(raw?.Trim(), "false", StringComparison.OrdinalIgnoreCase);
}
