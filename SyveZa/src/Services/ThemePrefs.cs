/*
 * Keeps the app theme choice in one shared observable instance: the stored setting is read once on
 * first use and mapped to a XAML theme, and a change is saved and applied to a given root element.
 */
#nullable enable
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;

namespace SyveZa.Services
{
    public partial class ThemePrefs : ObservableObject
    {
        public enum AppTheme { System, Light, Dark }

        [ObservableProperty] private AppTheme _current;

        private static readonly Lazy<ThemePrefs> _instance = new(() => new ThemePrefs());
        public static ThemePrefs Instance => _instance.Value;

        private ThemePrefs()
        {
            string? v = AppSettings.GetString("ns.theme");
            // Any stored value other than "light" or "dark", including a missing one, falls back
            // to System.
            _current = v switch
            {
                "light" => AppTheme.Light,
                "dark" => AppTheme.Dark,
                _ => AppTheme.System
            };
        }

        public ElementTheme AsElementTheme => _current switch
        {
            AppTheme.Light => ElementTheme.Light,
            AppTheme.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default
        };

        public void SetTheme(AppTheme t, FrameworkElement? root)
        {
            // Assigning the generated property rather than the field raises the change
            // notification.
            Current = t;
            AppSettings.SetString("ns.theme", t switch
            {
                AppTheme.Dark => "dark",
                AppTheme.Light => "light",
                _ => "system"
            });
            // With a null root, the choice is only stored and announced.
            if (root != null) root.RequestedTheme = AsElementTheme;
        }
    }
}
