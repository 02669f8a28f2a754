/*
 * Maps the selector's text to SmokeScreen values and back through one ordered table, which Parse,
 * Name and Names all read. Parse matches ordinally and returns null when offline smoke is off or
 * nothing matches.
 */
using System;
using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>The smoke screen selector's one shared parser.</summary>
public static class SmokeScreenSwitch
{
    public const string VariableName = "NONOVPN_SMOKE_SCREEN";

    public static SmokeScreen? Parse(bool offlineSmoke, string? raw)
    {
        if (!offlineSmoke) return null;
        foreach (var (name, screen) in Table)
        {
            // A null raw value, or one cased differently such as "Home", matches no entry.
            if (string.Equals(raw, name, StringComparison.Ordinal)) return screen;
        }
        return null;
    }

    public static string Name(SmokeScreen screen)
    {
        foreach (var (name, value) in Table)
        {
            if (value == screen) return name;
        }
        // Reached only for a value absent from Table.
        throw new ArgumentOutOfRangeException(nameof(screen));
    }

    /// <summary>
    /// Static initializers run in textual order, so Table must stay declared above Names, which
    /// converts it.
    /// </summary>
    private static readonly (string, SmokeScreen)[] Table = [("home", SmokeScreen.Home), ("home-nosub", SmokeScreen.HomeNoSub), ("picker", SmokeScreen.Picker), ("settings", SmokeScreen.Settings), ("settings-devices", SmokeScreen.SettingsDevices), ("plans", SmokeScreen.Plans), ("plans-opened", SmokeScreen.PlansOpened), ("plans-paid", SmokeScreen.PlansPaid), ("plans-unavailable", SmokeScreen.PlansUnavailable)];

    /// <summary>The accepted values, in Table's order.</summary>
    public static IReadOnlyList<string> Names { get; } = Array.AsReadOnly(Array.ConvertAll(Table, static t => t.Item1));
}
