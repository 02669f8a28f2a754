/*
 * Holds the display state of one device row: title texts, the device Id used for unbinding, and
 * visibility, busy, enablement and opacity settings, all as plain settable properties.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SyveZa.Core;
using SyveZa.Models;
using SyveZa.Services;

namespace SyveZa.Views;

/// <summary>
/// By default the current marker, divider and busy indicator are collapsed, unbinding is allowed,
/// and opacity is full. Busy and BusyVisibility are set separately.
/// </summary>
public sealed class DeviceRowItem
{
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public long Id { get; set; }
    public Visibility ButtonVisibility { get; set; }
    public string CurrentText { get; set; } = "";
    public Visibility CurrentVisibility { get; set; } = Visibility.Collapsed;
    public Visibility DividerVisibility { get; set; } = Visibility.Collapsed;
    public bool Busy { get; set; }
    public Visibility BusyVisibility { get; set; } = Visibility.Collapsed;
    public string UnbindText { get; set; } = "";
    public string UnbindName { get; set; } = "";
    public bool CanUnbind { get; set; } = true;
    public double RowOpacity { get; set; } = 1;
}
