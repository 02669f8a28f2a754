using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using SyveZa.Core;
using SyveZa.Models;
using SyveZa.Services;

namespace SyveZa.Views;

public sealed partial class ServerPickerDialog : ContentDialog
{
    public ServerPickerDialog()
    {
        InitializeComponent();
        Localization.ApplyTextLanguage(this);
        CloseButtonText = Localization.T("common.done");
        ModeHeader.Text = Localization.T("connect.picker.section.mode");
        ExitHeader.Text = Localization.T("connect.picker.section.exit");
        AutoTitle.Text = Localization.T("connect.picker.smart");
        AutoSub.Text = Localization.T("connect.picker.smart.sub.fixed");

        var store = SubscriptionStore.Instance;

        // Dedup by name first: two servers sometimes carry one name under different ids.
        var byName = new Dictionary<string, ServerInfo>(StringComparer.Ordinal);
        var names = new List<string>();
        // TryAdd keeps the first server seen for each name; later servers with the same name get
        // no row.
        foreach (var server in store.Servers)
            if (byName.TryAdd(server.Name, server))
                names.Add(server.Name);

        var regions = RegionGroups.Build(names);
        var selected = RegionGroups.IndexOf(regions, store.SelectedServer?.Id);

        // The server the tunnel is on, only while it is connected.
        var tunnel = TunnelManager.Instance;
        var connectedId = tunnel.ConnectedSince is null ? null : tunnel.ConnectedServer?.Id;

        var rows = new List<RegionRow>(regions.Count);
        var yourPick = Localization.T("connect.escaped.yourpick");
        for (int i = 0; i < regions.Count; i++)
        {
            // The indexer throws if a region's Representative is not one of the deduplicated
            // names, so RegionGroups.Build must only return names taken from the list.
            ServerInfo server = byName[regions[i].Representative];
            // The checked row names the pick behind it - otherwise one row claims two ids.
            var held = i == selected && ServerSelectionRules.PickedElsewhere(store.Selection, server.Id, connectedId);
            rows.Add(new RegionRow(server, server.FlagEmoji, HomeText.ServerName(server),
                HomeText.ServerCity(server), current: i == selected,
                yourPick: held ? yourPick : null));
        }

        RegionList.ItemsSource = rows;

        // The automatic check shows only when no region row is selected and at least one row
        // exists. An empty list checks neither automatic nor any region.
        AutoCheck.Visibility = selected >= 0 || rows.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;

        var selectedLabel = Localization.T("connect.label.selected");
        AutomationProperties.SetName(this, selectedLabel);
        // This name follows the check's visibility so the announcement matches what is drawn.
        AutomationProperties.SetName(AutoRow, AutoCheck.Visibility == Visibility.Visible
            ? AutoTitle.Text + ", " + selectedLabel : AutoTitle.Text);

        Opened += (_, _) => TunnelManager.Instance.PickerOpened();

        Opened += (_, _) =>
            SmokeScreenMode.QueueDialogReady(DispatcherQueue, SmokeScreen.Picker, PickerContent);
    }

    private void AutoRow_Click(object sender, RoutedEventArgs e)
    {
        // A click while signed out or signing out only closes the dialog and never switches the
        // tunnel.
        if (!AuthStore.Instance.IsSignedIn || AuthStore.Instance.IsSigningOut)
        {
            Hide();
            return;
        }

        TunnelManager.Instance.SwitchToAuto();
        Hide();
    }

    private void RegionList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (!AuthStore.Instance.IsSignedIn || AuthStore.Instance.IsSigningOut)
        {
            Hide();
            return;
        }

        // A click on anything other than a RegionRow leaves the dialog open.
        if (e.ClickedItem is not RegionRow region)
            return;

        // Picking the server that is already selected only closes the dialog.
        if (SubscriptionStore.Instance.SelectedServer?.Id == region.Server.Id)
        {
            Hide();
            return;
        }

        TunnelManager.Instance.SwitchTo(region.Server);
        Hide();
    }
}

/// <summary>
/// One server row. Name and City are the row's parts; the announced name joins them with
/// a ", " separator (a city equal to the name is omitted). `current` checks the
/// selected one; `yourPick` labels a checked row whose pick is held elsewhere.
/// </summary>
public sealed class RegionRow
{
    public RegionRow(ServerInfo server, string flag, string name, string city, bool current, string? yourPick)
    {
        Server = server;
        Flag = flag;
        Name = name;
        City = city;
        Current = current;
        CheckVisibility = current ? Visibility.Visible : Visibility.Collapsed;
        // An empty string stands for no note, so the binding never gets null and ToString can test
        // Length.
        YourPick = yourPick ?? string.Empty;
        YourPickVisibility = yourPick is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public ServerInfo Server { get; }
    public string Flag { get; }
    public string Name { get; }
    public string City { get; }
    public bool Current { get; }
    public Visibility CheckVisibility { get; }
    public string YourPick { get; }
    public Visibility YourPickVisibility { get; }

    /// <summary>
    /// The announcement: "Name, City?, Your pick?, Selected?" - a city equal to the name
    /// is omitted.
    /// </summary>
    public override string ToString()
    {
        // For example, Name "Japan", City "Tokyo" on the checked row gives "Japan, Tokyo, "
        // followed by the selected label. City "Japan" gives just "Japan".
        var localized = City.Length > 0 && !string.Equals(City, Name, StringComparison.Ordinal)
            ? Name + ", " + City
            : Name;
        if (YourPick.Length > 0)
            localized += ", " + YourPick;
        return Current ? localized + ", " + Localization.T("connect.label.selected") : localized;
    }
}
