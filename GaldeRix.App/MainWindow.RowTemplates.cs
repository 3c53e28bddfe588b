/*
 * Builds row visuals in code for list items, with no XAML. Each builder creates a control tree and
 * binds it by property name to whatever item becomes the row's data context, so the item object
 * supplies the text, brushes, heights and selection state. The preset row shows only a label,
 * while the device row lays out a checkbox, a status badge, a summary and a selection badge across
 * four grid columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using GaldeRix.Core.Models;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Four named outcomes for refreshing over Ethernet; nothing in these templates reads them.
    /// </summary>
    private enum EthernetRefreshStatus
    {
        Synced,
        Offline,
        NoResponse,
        Failed
    }

    /// <summary>
    /// The minimum height is bound rather than fixed, so each preset item decides how tall its own
    /// row is.
    /// </summary>
    private static Control BuildPresetListRowTemplate()
    {
        var row = new Border();
        row.Bind(Layoutable.MinHeightProperty, new Binding("PresetListRowMinHeight"));

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("ListLabel"));
        row.Child = label;

        return row;
    }

    /// <summary>
    /// Builds a device row in which the checkbox, the status badge and the selection badge all
    /// follow properties of the bound item.
    /// </summary>
    private static Control BuildSelectableDeviceRowTemplate()
    {
        // Only the bottom edge is one pixel thick, so stacked rows draw a single divider between
        // neighbours instead of doubled borders.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0)
        };
        row.Bind(Border.BackgroundProperty, new Binding("CardBackground"));
        row.Bind(Border.BorderBrushProperty, new Binding("CardBorderBrush"));

        // Only the third column is star-sized, so the summary takes the remaining width and the
        // badges and checkbox keep their natural size.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Child = grid;

        var selectBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // Avalonia binds IsChecked two-way by default, so clicking the box writes the new state
        // back to the item's IsSelected.
        selectBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        grid.Children.Add(selectBox);

        var statusBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        statusBadge.Bind(Border.BackgroundProperty, new Binding("StatusBadgeBackground"));
        Grid.SetColumn(statusBadge, 1);
        grid.Children.Add(statusBadge);

        var statusText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBadgeForeground"));
        statusBadge.Child = statusText;

        var summaryText = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF0F2942)),
            TextWrapping = TextWrapping.Wrap
        };
        // Wrapping takes effect because column 2 has a bounded star width, so a long summary grows
        // the row downward.
        summaryText.Bind(TextBlock.TextProperty, new Binding("SummaryLine"));
        Grid.SetColumn(summaryText, 2);
        grid.Children.Add(summaryText);

        var checkedBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1474B4)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The same IsSelected value that drives the checkbox shows or hides this badge, so the two
        // stay in step.
        checkedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        Grid.SetColumn(checkedBadge, 3);
        grid.Children.Add(checkedBadge);

        checkedBadge.Child = new TextBlock
        {
            Text = "Checked",
            Foreground = new ImmutableSolidColorBrush(Colors.White),
            FontWeight = FontWeight.SemiBold,
            FontSize = 11
        };

        return row;
    }
}
