/*
 * Handles the main window's tab switching, the UI changes that follow a serial or Ethernet
 * transport choice, the Ethernet publish listener's start and stop, and the checked-module and
 * metadata state behind the Ethernet inventory. SelectMainTab maps index 0 to time zone, 1 to
 * message board, 2 to inventory and 3 to config, then refreshes the status and hint text.
 * HandleTransportModeChanged reruns that selection, falling back to tab 0 when serial is chosen
 * while an Ethernet tab is open. Checked inventory items are mirrored into a sticky MAC set, which
 * settings snapshots persist, and per-module metadata is looked up by trimmed MAC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using GaldeRix.Core;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;
using GaldeRix.Infrastructure.Transport;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a modal dialog with the message in a scrollable area above a right-aligned OK button
    /// row; the returned task completes when the dialog closes.
    /// </summary>
    private async Task ShowInfoAsync(string title, string message)
    {
        // 456 is the 480-wide dialog minus the 12 px left and right margins, so wrapped text never
        // needs horizontal room.
        var messageBlock = new TextBlock
        {
            Text = message,
            Margin = new Thickness(12, 12, 12, 8),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 456
        };
        // Horizontal scrolling is disabled so the text wraps; vertical scrolling starts past 440
        // px, so long messages scroll instead of pushing the dialog beyond its 620 px MaxHeight.
        var scroll = new ScrollViewer
        {
            Content = messageBlock,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 440
        };
        Grid.SetRow(scroll, 0);

        // SizeToContent.Height lets short messages shrink the dialog, bounded by MinHeight 150 and
        // MaxHeight 620.
        var dialog = new Window
        {
            Title = title,
            Width = 480,
            MinHeight = 150,
            MaxHeight = 620,
            SizeToContent = SizeToContent.Height,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var okButton = new Button { Content = "OK", MinWidth = 96 };
        okButton.Classes.Add("ActBtn");
        // Closing the dialog here is what completes the awaited ShowDialog below.
        okButton.Click += (_, _) => dialog.Close();

        var infoOkPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(12, 8, 12, 12)
        };
        infoOkPanel.Children.Add(okButton);
        Grid.SetRow(infoOkPanel, 1);

        // Row 0 ("*") gives the scroll area the remaining height and row 1 ("Auto") sizes to the
        // button panel; the Grid.SetRow calls above place each child.
        dialog.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children = { scroll, infoOkPanel }
        };
        // Passing this as owner makes the dialog modal to the main window and lets CenterOwner
        // position it.
        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// Binds the presentation labels and recent-message list, selects the first presentation, loads
    /// the saved message list and fills in the default brightness text.
    /// </summary>
    private void InitializeMessageBoardTab()
    {
        MsgBoardPresentation.ItemsSource = MessageBoardPresentationLabels;
        MsgBoardPresentation.SelectedIndex = 0;
        MsgBoardRecentCombo.ItemsSource = _msgBoardRecent;
        LoadMessageBoardListFromFile();
        MsgBoardBrightness.Text = DefaultBrightnessPercent;
    }

    private void InitializeEthernetTab()
    {
        EthernetInventoryListBox.ItemsSource = _ethernetInventoryItems;

        EthernetIpModeComboBox.ItemsSource = new[] { "dhcp", "static" };
        EthernetIpModeComboBox.SelectedIndex = 0;
        // The default port 9100 is written only when the box is blank, so a value already in it is
        // kept.
        if (string.IsNullOrWhiteSpace(EthernetListenPortTextBox.Text))
        {
            EthernetListenPortTextBox.Text = "9100";
        }

        RefreshEthernetInventoryList(true);
        UpdateSelectedEthernetModuleUi(true);
        UpdateEthernetProfilePreview();
        InitializeEthernetInventoryTransferUi();
        UpdateEthernetInventoryEmptyStateUi();
        UpdateEthernetFormSourcePreview();
    }

    /// <summary>
    /// Each tab root and button is null-checked, so the method runs without error even when a
    /// control reference is null. An index outside 0 to 3 hides every tab root and highlights no
    /// button.
    /// </summary>
    private void SelectMainTab(int index)
    {
        // Stored first because UpdateSerialConnectionHints, called at the end, reads _mainTabIndex
        // to decide which hints to show.
        _mainTabIndex = index;
        if (TimeZoneTabRoot != null)
        {
            TimeZoneTabRoot.IsVisible = index == 0;
        }

        if (EthernetInventoryTabRoot != null)
        {
            EthernetInventoryTabRoot.IsVisible = index == 2;
        }

        if (EthernetConfigTabRoot != null)
        {
            EthernetConfigTabRoot.IsVisible = index == 3;
        }

        if (MessageBoardTabRoot != null)
        {
            MessageBoardTabRoot.IsVisible = index == 1;
        }

        SelectInternalMainTab(index);
        // Classes.Set adds or removes the MainTabSelected style class, so for indices 0 to 3
        // exactly one tab button carries the highlight.
        MainTabTimeZoneButton?.Classes.Set("MainTabSelected", index == 0);
        MainTabInventoryButton?.Classes.Set("MainTabSelected", index == 2);
        MainTabConfigButton?.Classes.Set("MainTabSelected", index == 3);
        MainTabMessageBoardButton?.Classes.Set("MainTabSelected", index == 1);
        UpdateInternalMainTabSelection(index);
        UpdateEthernetConfigModeUi();
        UpdateContextTransportStatus();
        UpdateSerialConnectionHints();
    }

    /// <summary>
    /// Inventory (2) and config (3) are the tabs whose buttons UpdateTransportModeUi shows only in
    /// Ethernet mode.
    /// </summary>
    private static bool IsEthernetMainTab(int index)
    {
        return index is 2 or 3;
    }

    private void HandleTransportModeChanged()
    {
        // Auto-send is unchecked on entering Ethernet mode because UpdateTransportModeUi hides
        // that checkbox there, and it would otherwise stay checked while out of sight.
        if (IsEthernetTransportSelected() && (AutoSendCheckBox.IsChecked ?? false))
        {
            AutoSendCheckBox.IsChecked = false;
        }

        UpdateTransportModeUi();

        // Example: with _mainTabIndex 3 and serial chosen, the window returns to tab 0, since the
        // buttons for tabs 2 and 3 are now hidden. In every other case the current tab is
        // reselected so visibility, hints and status match the new transport.
        if (IsSerialTransportSelected() && IsEthernetMainTab(_mainTabIndex))
        {
            SelectMainTab(0);
        }
        else
        {
            SelectMainTab(_mainTabIndex);
        }
    }

    /// <summary>
    /// Switches between the serial and Ethernet toolbars, shows the inventory and config tab
    /// buttons and their separators only in Ethernet mode, and hides the serial-only auto-send and
    /// continuous-send controls there.
    /// </summary>
    private void UpdateTransportModeUi()
    {
        var ethernetSelected = IsEthernetTransportSelected();

        if (SerialToolbarRoot != null)
        {
            SerialToolbarRoot.IsVisible = !ethernetSelected;
        }

        if (EthernetToolbarRoot != null)
        {
            EthernetToolbarRoot.IsVisible = ethernetSelected;
        }

        if (MainTabInventoryButton != null)
        {
            MainTabInventoryButton.IsVisible = ethernetSelected;
        }

        if (MainTabConfigButton != null)
        {
            MainTabConfigButton.IsVisible = ethernetSelected;
        }

        if (MainTabInventorySeparator != null)
        {
            MainTabInventorySeparator.IsVisible = ethernetSelected;
        }

        if (MainTabConfigSeparator != null)
        {
            MainTabConfigSeparator.IsVisible = ethernetSelected;
        }

        UpdateTechnicianMfgUi();

        if (AutoSendCheckBox != null)
        {
            AutoSendCheckBox.IsVisible = !ethernetSelected;
        }

        if (Continuous1sInfoButton != null)
        {
            Continuous1sInfoButton.IsVisible = !ethernetSelected;
        }

        if (SendNowButton != null)
        {
            // The button label is the same for both transports; only the tooltip explains the
            // different send behaviour.
            SendNowButton.Content = "Send to clock";
            ToolTip.SetTip(
                SendNowButton,
                ethernetSelected
                    ? "Send the current time zone, daylight savings, text, and brightness to checked Ethernet modules."
                    : "Send once: one packet per selected clock (single pass). Use Send continuously 1s to repeat every second.");
        }

        UpdateSerialMfgUi();
        UpdateSerialConnectionHints();
    }

    /// <summary>
    /// The manufacturing transport buttons are enabled only while the serial transport is
    /// connected. The remote border is always shown, and the hide toggle is visible only in
    /// manufacturing mode.
    /// </summary>
    private void UpdateSerialMfgUi()
    {
        if (MfgRemoteBorder != null)
        {
            MfgRemoteBorder.IsVisible = true;
        }

        if (MfgToggleHideButton != null)
        {
            MfgToggleHideButton.IsVisible = _inMfgMode;
        }

        var connected = _serialTransport.IsConnected;

        if (MfgRewButton != null)
        {
            MfgRewButton.IsEnabled = connected;
        }

        if (MfgPlayButton != null)
        {
            MfgPlayButton.IsEnabled = connected;
        }

        if (MfgFfButton != null)
        {
            MfgFfButton.IsEnabled = connected;
        }

        if (MfgStopButton != null)
        {
            MfgStopButton.IsEnabled = connected;
        }

        // Outside manufacturing mode the toggle is hidden, so its IsEnabled is left unchanged.
        if (MfgToggleHideButton != null && _inMfgMode)
        {
            MfgToggleHideButton.IsEnabled = connected;
        }

        UpdateTechnicianMfgUi();
    }

    /// <summary>
    /// Forwards to UpdateInternalMfgUi, giving both transport-mode and serial updates one shared
    /// hook.
    /// </summary>
    private void UpdateTechnicianMfgUi()
    {
        UpdateInternalMfgUi();
    }

    private void UpdateContextTransportStatus()
    {
        if (TransportStatusText == null)
        {
            return;
        }

        if (IsEthernetTransportSelected())
        {
            var checkedCount = GetSelectedEthernetModules().Count;
            // A non-null token source means a listener was started and not yet stopped, so the
            // status shows its UDP port.
            if (_ethernetListenerCts != null)
            {
                TransportStatusText.Text = $"Ethernet listener: UDP {ParseEthernetListenPortOrDefault()} | {FormatCheckedModuleCountPhrase(checkedCount)}";
            }
            else
            {
                TransportStatusText.Text = $"Ethernet listener: Idle | {FormatCheckedModuleCountPhrase(checkedCount)}";
            }
        }
        else if (_serialTransport.IsConnected)
        {
            // CurrentPortName can be null while connected; the word Connected is shown in its
            // place, and the baud figure is always the transport's default constant.
            var portName = _serialTransport.CurrentPortName ?? "Connected";
            TransportStatusText.Text = $"Serial: {portName} @ {SerialClockTransport.DefaultBaudRate}";
        }
        else
        {
            TransportStatusText.Text = "Serial: Disconnected";
        }
    }

    private void UpdateSerialConnectionHints()
    {
        // Ethernet mode counts as ready even with no modules checked; the Ethernet target hints
        // below cover that case instead of the connect hints.
        var transportReady = IsEthernetTransportSelected() || _serialTransport.IsConnected;

        if (TimeZoneConnectHint != null)
        {
            TimeZoneConnectHint.IsVisible = _mainTabIndex == 0 && !transportReady;
        }

        if (TimeZoneEthernetTargetHint != null)
        {
            // The target hint text is rebuilt on each call, so its module count matches the
            // checked items at that moment.
            var showEthernetHint = _mainTabIndex == 0 && IsEthernetTransportSelected();
            TimeZoneEthernetTargetHint.IsVisible = showEthernetHint;
            if (showEthernetHint && TimeZoneEthernetTargetHintText != null)
            {
                TimeZoneEthernetTargetHintText.Text = BuildEthernetTransportHint("Time Zone sends");
            }
        }

        if (MsgBoardConnectHint != null)
        {
            MsgBoardConnectHint.IsVisible = _mainTabIndex == 1 && !transportReady;
        }

        if (MsgBoardEthernetTargetHint != null)
        {
            var showEthernetHint = _mainTabIndex == 1 && IsEthernetTransportSelected();
            MsgBoardEthernetTargetHint.IsVisible = showEthernetHint;
            if (showEthernetHint && MsgBoardEthernetTargetHintText != null)
            {
                MsgBoardEthernetTargetHintText.Text = BuildEthernetTransportHint("Message Board sends");
            }
        }
    }

    private void EthernetStartListenerButton_Click(object? sender, RoutedEventArgs e)
    {
        StartEthernetListener();
    }

    private void EthernetStopListenerButton_Click(object? sender, RoutedEventArgs e)
    {
        StopEthernetListener();
    }

    /// <summary>
    /// Only one listener runs at a time, guarded by _ethernetListenerCts; a second start just
    /// reports the running port and refreshes the status.
    /// </summary>
    private void StartEthernetListener()
    {
        if (_ethernetListenerCts != null)
        {
            EthernetListenerStatusText.Text = $"Listener already running on UDP {ParseEthernetListenPortOrDefault()}.";
            UpdateContextTransportStatus();
            UpdateEthernetInventoryEmptyStateUi();
            return;
        }

        var port = ParseEthernetListenPortOrDefault();
        // The parsed or default port is written back so the text box shows the port actually
        // bound.
        EthernetListenPortTextBox.Text = port.ToString();
        // The local cts is what the background task captures, so its token stays valid after
        // StopEthernetListener clears the field.
        var cts = new CancellationTokenSource();
        _ethernetListenerCts = cts;
        EthernetListenerStatusText.Text = $"Listening for NTP_clock-9.0 publish packets on UDP {port}...";
        UpdateContextTransportStatus();
        UpdateEthernetInventoryEmptyStateUi();
        // The listen loop runs on the thread pool and is not awaited; the window keeps only the
        // token source to stop it.
        _ = Task.Run(() => ListenForEthernetPublishesAsync(port, cts.Token));
    }

    private void StopEthernetListener()
    {
        if (_ethernetListenerCts == null)
        {
            return;
        }

        // Cancel signals the listen loop's token; the method does not wait for the loop to finish
        // before updating the UI.
        _ethernetListenerCts.Cancel();
        _ethernetListenerCts = null;
        EthernetListenerStatusText.Text = "Listener stopped.";
        UpdateContextTransportStatus();
        UpdateEthernetInventoryEmptyStateUi();
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is trimmed while letter case is kept, so "
    /// AA:BB " becomes "AA:BB".
    /// </summary>
    private static string NormalizeEthernetMacKey(string? macAddress)
    {
        return (macAddress ?? string.Empty).Trim();
    }

    /// <summary>
    /// Replaces the whole sticky set with the given MACs, skipping blank ones and trimming the
    /// rest. The save is skipped while _isApplyingSettings is set, so applying loaded settings does
    /// not trigger a write.
    /// </summary>
    private void RememberSelectedEthernetModules(IEnumerable<string> macAddresses, bool persist = true)
    {
        _stickySelectedEthernetMacs.Clear();
        foreach (var mac in macAddresses.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            _stickySelectedEthernetMacs.Add(mac.Trim());
        }

        if (persist && !_isApplyingSettings)
        {
            PersistSettingsSync();
        }
    }

    /// <summary>
    /// Programmatic filling of the editors (flagged by _isUpdatingEthernetEditors) does not count
    /// as an edit. The context MAC is updated only when exactly one module is checked; with zero or
    /// several checked, the previous context stays.
    /// </summary>
    private void MarkEthernetEditorDirty()
    {
        if (_isUpdatingEthernetEditors)
        {
            return;
        }

        if (TryGetSelectedEthernetModule(out var selectedModule))
        {
            _ethernetEditorContextMac = selectedModule.MacAddress;
        }

        _ethernetEditorDirty = true;
    }

    /// <summary>
    /// A null contextMac clears the dirty flag but keeps the existing context MAC.
    /// </summary>
    private void ClearEthernetEditorDirtyState(string? contextMac = null)
    {
        _ethernetEditorDirty = false;
        if (contextMac != null)
        {
            _ethernetEditorContextMac = contextMac;
        }
    }

    /// <summary>
    /// With visibleOnly the listed items change; otherwise every cached item changes, including
    /// ones filtered out of the list.
    /// </summary>
    private void SetCheckedStateForVisibleEthernetModules(bool isChecked, bool visibleOnly = true)
    {
        IEnumerable<EthernetInventoryListItem> targetItems = visibleOnly
            ? _ethernetInventoryItems
            : _ethernetInventoryItemCache.Values;

        // The flag makes HandleEthernetInventoryItemPropertyChanged ignore each item's change, so
        // the selection is remembered and saved once after the loop; finally resets it even if a
        // setter throws.
        _isRefreshingEthernetInventory = true;
        try
        {
            foreach (var item in targetItems)
            {
                item.IsSelected = isChecked;
            }
        }
        finally
        {
            _isRefreshingEthernetInventory = false;
        }

        // The selection is rebuilt from the whole cache, so checked modules not shown in the list
        // stay remembered.
        RememberSelectedEthernetModules(
            _ethernetInventoryItemCache.Values
                .Where(x => x.IsSelected)
                .Select(x => x.MacAddress));
        UpdateSelectedEthernetModuleUi(false);
    }

    /// <summary>
    /// Reacts only to IsSelected changes made outside a bulk update, such as a user ticking one
    /// item's checkbox.
    /// </summary>
    private void HandleEthernetInventoryItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not EthernetInventoryListItem || e.PropertyName != nameof(EthernetInventoryListItem.IsSelected))
        {
            return;
        }

        if (_isRefreshingEthernetInventory)
        {
            return;
        }

        RememberSelectedEthernetModules(
            _ethernetInventoryItemCache.Values
                .Where(x => x.IsSelected)
                .Select(x => x.MacAddress));
        UpdateSelectedEthernetModuleUi(false);
    }

    /// <summary>
    /// Builds new metadata objects with null strings replaced by empty ones, so the snapshot shares
    /// no objects with the live dictionary; the copy's keys compare case-insensitively.
    /// </summary>
    private Dictionary<string, EthernetModuleMetadata> CloneEthernetMetadata()
    {
        return _ethernetMetadata.ToDictionary(
            x => x.Key,
            x => new EthernetModuleMetadata
            {
                FriendlyName = x.Value.FriendlyName ?? string.Empty,
                SiteLabel = x.Value.SiteLabel ?? string.Empty,
                Hidden = x.Value.Hidden,
                WriteToken = x.Value.WriteToken ?? string.Empty,
                WriteTokenUpdatedUtc = x.Value.WriteTokenUpdatedUtc
            },
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Captures current UI and in-memory state as schema version 2. Fallbacks: presentation index
    /// -1 becomes 0, a null board number becomes "0", and an unselected sort mode becomes "sync";
    /// groups are cloned so later edits don't change the snapshot.
    /// </summary>
    private AppSettings CreateSettingsSnapshot()
    {
        var settings = new AppSettings
        {
            SettingsSchemaVersion = 2,
            SelectedGroup = _currentGroupLetter,
            UseLocalTime = UseLocalTimeCheckBox.IsChecked ?? false,
            BrightnessOnly = BrightnessOnlyCheckBox.IsChecked ?? false,
            LastComPort = GetSelectedComPortName(),
            Groups = _groups.ToDictionary(
                x => x.Key,
                x => x.Value.Clone(),
                StringComparer.OrdinalIgnoreCase),
            MessageBoardText = MsgBoardMessageText.Text ?? string.Empty,
            MessageBoardBoardNumber = MsgBoardBoardNumber.Text?.Trim() ?? "0",
            MessageBoardPresentationIndex = MsgBoardPresentation.SelectedIndex < 0 ? 0 : MsgBoardPresentation.SelectedIndex,
            Ethernet = new EthernetSettings
            {
                PublishListenPort = ParseEthernetListenPortOrDefault(),
                ShowHiddenModules = EthernetShowHiddenCheckBox.IsChecked ?? false,
                BulkApplyToVisibleModules = EthernetBulkApplyCheckBox.IsChecked ?? false,
                InventorySortMode = EthernetInventorySortComboBox.SelectedItem?.ToString()?.Trim().ToLowerInvariant() ?? "sync",
                WriteToken = GetEthernetWriteToken(),
                SelectedModuleMacs = _stickySelectedEthernetMacs.ToList(),
                Modules = CloneEthernetMetadata()
            }
        };
        // Adds the internal tool settings to the same object before it is returned.
        ApplyInternalToolSettings(settings);
        return settings;
    }

    private void PersistSettingsSync()
    {
        // Saves synchronously, writing a complete new snapshot each time.
        _settingsStore.SaveSync(_settingsFilePath, CreateSettingsSnapshot());
    }

    /// <summary>
    /// Adds an empty metadata entry under the normalized key when none exists, so callers always
    /// receive an object they can edit in place.
    /// </summary>
    private EthernetModuleMetadata GetOrCreateEthernetMetadata(string macAddress)
    {
        var key = NormalizeEthernetMacKey(macAddress);
        if (!_ethernetMetadata.TryGetValue(key, out var metadata))
        {
            metadata = new EthernetModuleMetadata();
            _ethernetMetadata[key] = metadata;
        }

        return metadata;
    }

    /// <summary>
    /// Unlike GetOrCreateEthernetMetadata, this lookup never adds an entry and returns null for an
    /// unknown MAC.
    /// </summary>
    private EthernetModuleMetadata? GetEthernetMetadata(string macAddress)
    {
        var key = NormalizeEthernetMacKey(macAddress);
        return _ethernetMetadata.TryGetValue(key, out var metadata) ? metadata : null;
    }

    /// <summary>
    /// Order of precedence: the trimmed friendly name, then the record's DisplayName, then the MAC.
    /// Example: friendly name "  Lobby " gives "Lobby"; a blank friendly name and blank DisplayName
    /// give the MAC.
    /// </summary>
    private string GetEffectiveEthernetDisplayName(EthernetModuleRecord record)
    {
        var metadata = GetEthernetMetadata(record.MacAddress);
        if (!string.IsNullOrWhiteSpace(metadata?.FriendlyName))
        {
            return metadata!.FriendlyName.Trim();
        }

        return string.IsNullOrWhiteSpace(record.DisplayName) ? record.MacAddress : record.DisplayName;
    }

    /// <summary>
    /// Modules with no metadata or no site label get an empty string.
    /// </summary>
    private string GetEffectiveEthernetSiteLabel(EthernetModuleRecord record)
    {
        return GetEthernetMetadata(record.MacAddress)?.SiteLabel?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Modules with no metadata count as not hidden.
    /// </summary>
    private bool IsEthernetModuleHidden(EthernetModuleRecord record)
    {
        return GetEthernetMetadata(record.MacAddress)?.Hidden ?? false;
    }

    private IReadOnlyList<EthernetInventoryListItem> GetSelectedEthernetInventoryItems()
    {
        // Reads only the listed items, not the full cache, so checked modules filtered out of the
        // list are not included.
        return _ethernetInventoryItems.Where(x => x.IsSelected).ToList();
    }

    private List<EthernetModuleRecord> GetSelectedEthernetModules()
    {
        // Drops records with a blank MAC and keeps the first record per MAC, ignoring case, so
        // "aa:bb" and "AA:BB" count as one module.
        return GetSelectedEthernetInventoryItems()
            .Select(x => x.Record)
            .Where(x => !string.IsNullOrWhiteSpace(x.MacAddress))
            .GroupBy(x => x.MacAddress, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToList();
    }

    /// <summary>
    /// Succeeds only when exactly one module is checked; otherwise the out value is a new empty
    /// record and the result is false.
    /// </summary>
    private bool TryGetSelectedEthernetModule(out EthernetModuleRecord record)
    {
        var selected = GetSelectedEthernetModules();
        if (selected.Count == 1)
        {
            record = selected[0];
            return true;
        }

        record = new EthernetModuleRecord();
        return false;
    }

    /// <summary>
    /// Friendly name, site label and the save button are enabled and disabled together.
    /// </summary>
    private void SetEthernetMetadataEditorsEnabled(bool enabled)
    {
        EthernetFriendlyNameTextBox.IsEnabled = enabled;
        EthernetSiteLabelTextBox.IsEnabled = enabled;
        EthernetSaveMetadataButton.IsEnabled = enabled;
    }

    private void UpdateEthernetFormSourcePreview()
    {
        if (EthernetSelectedModulePreviewText != null)
        {
            EthernetSelectedModulePreviewText.Text = _ethernetFormSourceDescription;
        }
    }

    private static string FormatCheckedModuleCountPhrase(int count)
    {
        // Gives "1 checked module" for one and "0 checked modules" or "3 checked modules"
        // otherwise.
        return count == 1 ? "1 checked module" : $"{count} checked modules";
    }

    /// <summary>
    /// When nothing is checked the hint tells the user to check a device first, since Ethernet
    /// sends target only checked modules.
    /// </summary>
    private string BuildEthernetTransportHint(string actionLabel)
    {
        var selected = GetSelectedEthernetModules();
        if (selected.Count > 0)
        {
            return $"Ethernet transport is active. {actionLabel} will use {FormatCheckedModuleCountPhrase(selected.Count)} from Ethernet > Clock inventory.";
        }

        return $"Ethernet transport is active. {actionLabel} will use the checked Ethernet devices from Ethernet > Clock inventory. Check at least one device first.";
    }

    private void ApplyEthernetSelectionContext(string message, bool warning = false)
    {
        // Warnings use an orange-brown text colour and the selection message uses blue; the border
        // colours below follow the same flag.
        var accent = warning ? Brush.Parse("#7A2E0B") : Brush.Parse("#173A63");
        if (EthernetSelectionContextText != null)
        {
            EthernetSelectionContextText.Text = message;
            EthernetSelectionContextText.Foreground = accent;
        }

        if (EthernetSelectionContextTitleText != null)
        {
            EthernetSelectionContextTitleText.Text = warning ? "Warning" : "Selection";
            EthernetSelectionContextTitleText.Foreground = accent;
        }

        if (EthernetSelectionContextBorder != null)
        {
            EthernetSelectionContextBorder.Background = Brush.Parse(warning ? "#FFF4E0" : "#EEF4FA");
            EthernetSelectionContextBorder.BorderBrush = Brush.Parse(warning ? "#D9B866" : "#C5D0DC");
        }
    }

    private static string GetRecordQueryIntervalText(EthernetModuleRecord record)
    {
        // Zero or a negative interval becomes empty, so MatchesWhenKnown treats it as unknown.
        return record.QueryIntervalMinutes > 0 ? record.QueryIntervalMinutes.ToString() : string.Empty;
    }

    /// <summary>
    /// A blank value on either side matches anything; two values that are both present are compared
    /// after trimming through TrimmedTextEquals. Example: "" against "pool" is true.
    /// </summary>
    private static bool MatchesWhenKnown(string? left, string? right)
    {
        var leftText = left?.Trim() ?? string.Empty;
        var rightText = right?.Trim() ?? string.Empty;
        return leftText.Length == 0 || rightText.Length == 0 || TrimmedTextEquals(leftText, rightText);
    }

    /// <summary>
    /// Zero or one record always shares a config. Each later record is compared only with the
    /// first, and unknown fields match anything, with a publish port of 0 counting as unknown.
    /// Example: NTP servers "", "a", "b" pass, because the first is blank.
    /// </summary>
    private bool ModuleRecordsShareComparableConfig(IReadOnlyList<EthernetModuleRecord> records)
    {
        if (records.Count <= 1)
        {
            return true;
        }

        var first = records[0];
        return records.Skip(1).All(record =>
            MatchesWhenKnown(record.NtpServer, first.NtpServer) &&
            MatchesWhenKnown(GetRecordQueryIntervalText(record), GetRecordQueryIntervalText(first)) &&
            MatchesWhenKnown(record.IpMode, first.IpMode) &&
            MatchesWhenKnown(record.StaticIp, first.StaticIp) &&
            MatchesWhenKnown(record.StaticGateway, first.StaticGateway) &&
            MatchesWhenKnown(record.StaticNetmask, first.StaticNetmask) &&
            MatchesWhenKnown(record.PublishIp, first.PublishIp) &&
            MatchesWhenKnown(record.PublishPort > 0 ? record.PublishPort.ToString() : string.Empty, first.PublishPort > 0 ? first.PublishPort.ToString() : string.Empty));
    }
}
