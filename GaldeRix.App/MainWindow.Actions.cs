/*
 * Wires the main window's controls, timers and window events to their handlers, and implements the
 * preset quick-select flow. Several handlers check shared flags before acting:
 * _isApplyingSettings, _isUpdatingEthernetEditors, _suppressEthernetTokenGuard,
 * _isUpdatingPresetSelector and _suppressPresetSearchRefresh. Code sets these flags around
 * programmatic changes so that those changes do not persist settings, reapply a preset or trigger
 * a search refresh. A preset choice is committed only when the quick-select dropdown closes.
 * Opening the dropdown shows the filter popup and focuses its search box. Closing it applies the
 * chosen preset, clears the search text with refreshes suppressed, and reselects the same preset
 * in the rebuilt filtered list.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.App;

public partial class MainWindow
{
    /// <summary>
    /// Every call adds each subscription again, including the anonymous lambdas, which cannot be
    /// removed with -= afterwards. A second call would therefore make every handler run twice per
    /// event.
    /// </summary>
    private void WireEvents()
    {
        ApplyButton.Click += ApplyButton_Click;
        CancelButton.Click += CancelButton_Click;
        PresetsButton.Click += PresetsButton_ClickAsync;
        PresetQuickSelect.SelectionChanged += PresetQuickSelect_SelectionChanged;
        PresetQuickSelect.DropDownOpened += PresetQuickSelect_DropDownOpened;
        PresetQuickSelect.DropDownClosed += PresetQuickSelect_DropDownClosed;
        PresetSearchTextBox.TextChanged += PresetSearchTextBox_TextChanged;
        AddPresetButton.Click += AddPresetButton_ClickAsync;
        EthernetWriteTokenTextBox.LostFocus += EthernetWriteTokenTextBox_LostFocusAsync;
        HelpButton.Click += HelpButton_ClickAsync;
        ExitButton.Click += (_, _) => Close();
        RefreshPortsButton.Click += (_, _) => RefreshPorts();
        ComPort.SelectionChanged += ComPort_SelectionChanged;
        ComPort.DropDownClosed += (_, _) => ComPort_DropDownClosed();
        ConnectPortButton.Click += ConnectPortButton_Click;
        TransportModeComboBox.SelectionChanged += (_, _) => HandleTransportModeChanged();
        SendNowButton.Click += SendNowButton_ClickAsync;
        EnterMfgButton.Click += EnterMfgButton_ClickAsync;
        ExitMfgButton.Click += ExitMfgButton_Click;
        // Each transport button queues one fixed key code through QueueRegisterRemoteKeyAsync. The
        // toggle-hide button below works differently: it goes through EnsureMfgModeAsync and then
        // QueueMfgRemoteKeyAsync.
        MfgRewButton.Click += async (_, _) => await QueueRegisterRemoteKeyAsync(0xEC);
        MfgPlayButton.Click += async (_, _) => await QueueRegisterRemoteKeyAsync(0xAC);
        MfgFfButton.Click += async (_, _) => await QueueRegisterRemoteKeyAsync(0x9C);
        MfgStopButton.Click += async (_, _) => await QueueRegisterRemoteKeyAsync(0x8C);
        MfgToggleHideButton.Click += async (_, _) =>
        {
            // The key is queued only when EnsureMfgModeAsync returns true; on false the click does
            // nothing further.
            if (await EnsureMfgModeAsync())
            {
                await QueueMfgRemoteKeyAsync(0x4E);
            }
        };
        MfgRemoteInfoButton.Click += MfgRemoteInfoButton_ClickAsync;
        SendTimeOnlyInfoButton.Click += SendTimeOnlyInfoButton_ClickAsync;
        GroupClockNumbersInfoButton.Click += GroupClockNumbersInfoButton_ClickAsync;
        BrightnessInfoButton.Click += BrightnessInfoButton_ClickAsync;
        DurationInfoButton.Click += DurationInfoButton_ClickAsync;
        AutoSendCheckBox.IsCheckedChanged += AutoSendCheckBox_IsCheckedChanged;
        BrightnessOnlyCheckBox.IsCheckedChanged += BrightnessOnlyCheckBox_IsCheckedChanged;
        SendTimeOnlyCheckBox.IsCheckedChanged += (_, _) => UpdateChangeState();
        Continuous1sInfoButton.Click += Continuous1sInfoButton_ClickAsync;
        UseLocalTimeInfoButton.Click += UseLocalTimeInfoButton_ClickAsync;
        SerialHelpInfoButton.Click += SerialHelpInfoButton_ClickAsync;
        EthernetOverviewInfoButton.Click += EthernetOverviewInfoButton_ClickAsync;
        EthernetListenerInfoButton.Click += EthernetListenerInfoButton_ClickAsync;
        EthernetMfgConfigInfoButton.Click += EthernetMfgConfigInfoButton_ClickAsync;
        EthernetControllerSecurityInfoButton.Click += EthernetControllerSecurityInfoButton_ClickAsync;
        EthernetProfilesInfoButton.Click += EthernetProfilesInfoButton_ClickAsync;
        EthernetInventoryInfoButton.Click += EthernetInventoryInfoButton_ClickAsync;
        GroupLetter.SelectionChanged += GroupLetter_SelectionChanged;
        GroupClockNumbers.TextChanged += (_, _) =>
        {
            RefreshSelectedClockNumbers();
            UpdateChangeState();
        };
        TimeZone.SelectionChanged += (_, _) =>
        {
            UpdateChangeState();
            RefreshPresetAssociationUi();
        };
        Daylight.SelectionChanged += (_, _) =>
        {
            UpdateChangeState();
            RefreshPresetAssociationUi();
        };
        TextDisplay.TextChanged += (_, _) =>
        {
            UpdateChangeState();
            RefreshPresetAssociationUi();
        };
        Duration.TextChanged += (_, _) => UpdateChangeState();
        BrightnessPercent.TextChanged += (_, _) => UpdateChangeState();
        LocationBrightnessPercent.TextChanged += (_, _) => UpdateChangeState();
        // Each tick of this timer does two things: it rewrites the UTC clock text and recomputes
        // the Ethernet inventory visual states. The inventory visuals therefore follow the timer's
        // cadence, not only explicit refreshes.
        _zuluTimer.Tick += (_, _) =>
        {
            ZuluStatusText.Text = $"Zulu: {DateTime.UtcNow:HH:mm:ss}";
            RefreshEthernetInventoryVisualStates();
        };
        _autoSendTimer.Tick += AutoSendTimer_TickAsync;
        KeyDown += MainWindow_KeyDownAsync;
        Closing += MainWindow_Closing;
        MainTabTimeZoneButton.Click += (_, _) => SelectMainTab(0);
        MainTabMessageBoardButton.Click += (_, _) => SelectMainTab(1);
        MainTabInventoryButton.Click += (_, _) => SelectMainTab(2);
        MainTabConfigButton.Click += (_, _) => SelectMainTab(3);
        WireInternalToolsEvents();
        EthernetStartListenerButton.Click += EthernetStartListenerButton_Click;
        EthernetStopListenerButton.Click += EthernetStopListenerButton_Click;
        EthernetInventorySelectAllVisibleButton.Click += (_, _) => SetCheckedStateForVisibleEthernetModules(isChecked: true, visibleOnly: true);
        EthernetInventorySelectFilteredButton.Click += (_, _) => SetCheckedStateForVisibleEthernetModules(isChecked: true, visibleOnly: true);
        // This button passes isChecked false with visibleOnly false. Unlike the two select buttons
        // above, it is not limited to the modules the filters currently show.
        EthernetInventoryClearCheckedButton.Click += (_, _) => SetCheckedStateForVisibleEthernetModules(isChecked: false, visibleOnly: false);
        EthernetEnterMfgModeButton.Click += async (_, _) =>
        {
            if (await EnsureMfgModeAsync())
            {
                SelectMainTab(3);
            }
        };
        // The Ethernet exit button reuses the serial exit handler, passing a null sender and a
        // fresh RoutedEventArgs. That handler must not depend on its sender.
        EthernetExitMfgModeButton.Click += (_, _) => ExitMfgButton_Click(null, new RoutedEventArgs());
        EthernetNameFilterTextBox.TextChanged += (_, _) => RefreshEthernetInventoryList();
        EthernetSiteFilterTextBox.TextChanged += (_, _) => RefreshEthernetInventoryList();
        // The sort choice is saved only when _isApplyingSettings is clear, so settings pushed into
        // the combo programmatically are not written straight back. The list is re-sorted in
        // either case.
        EthernetInventorySortComboBox.SelectionChanged += (_, _) =>
        {
            if (!_isApplyingSettings)
            {
                PersistSettingsSync();
            }

            RefreshEthernetInventoryList();
        };
        EthernetFriendlyNameTextBox.TextChanged += (_, _) => EthernetEditorField_ValueChanged();
        EthernetSiteLabelTextBox.TextChanged += (_, _) => EthernetEditorField_ValueChanged();
        EthernetNtpServerTextBox.TextChanged += (_, _) => EthernetEditorField_ValueChanged();
        EthernetQueryIntervalTextBox.TextChanged += (_, _) => EthernetEditorField_ValueChanged();
        EthernetStaticIpTextBox.TextChanged += (_, _) => EthernetEditorField_ValueChanged();
        EthernetStaticGatewayTextBox.TextChanged += (_, _) => EthernetEditorField_ValueChanged();
        EthernetStaticNetmaskTextBox.TextChanged += (_, _) => EthernetEditorField_ValueChanged();
        EthernetPublishIpTextBox.TextChanged += (_, _) => EthernetEditorField_ValueChanged();
        EthernetPublishPortTextBox.TextChanged += (_, _) => EthernetEditorField_ValueChanged();
        // The token text is persisted only when all three flags are clear. Editor refreshes and
        // token-guard updates can change the text without causing a save, while user edits are
        // saved immediately.
        EthernetWriteTokenTextBox.TextChanged += (_, _) =>
        {
            EthernetEditorField_ValueChanged();
            if (!_isApplyingSettings && !_isUpdatingEthernetEditors && !_suppressEthernetTokenGuard)
            {
                PersistSettingsSync();
            }
        };
        EthernetIpModeComboBox.SelectionChanged += (_, _) =>
        {
            EthernetEditorField_ValueChanged();
            // Switching IP mode also recomputes which single-device actions are enabled, using the
            // current count of selected modules.
            UpdateEthernetSingleDeviceActionState(GetSelectedEthernetModules().Count);
        };
        EthernetProfileIncludeNetworkCheckBox.IsCheckedChanged += (_, _) => EthernetEditorField_ValueChanged();
        // The list and the form are refreshed because the set of visible modules changes even
        // when the filters do not.
        EthernetShowHiddenCheckBox.IsCheckedChanged += (_, _) =>
        {
            RefreshEthernetInventoryList(overwriteEditorFields: true);
            if (!_isApplyingSettings)
            {
                PersistSettingsSync();
            }
        };
        EthernetBulkApplyCheckBox.IsCheckedChanged += (_, _) =>
        {
            if (!_isApplyingSettings)
            {
                PersistSettingsSync();
            }
        };
        EthernetRefreshStatusButton.Click += async (_, _) => await RefreshSelectedEthernetModuleStatusAsync();
        EthernetSaveMetadataButton.Click += (_, _) => SaveSelectedEthernetMetadata();
        EthernetHideModuleButton.Click += (_, _) => HideSelectedEthernetModule();
        EthernetRemoveModuleButton.Click += async (_, _) => await RemoveSelectedEthernetModulesAsync();
        EthernetUnhideAllButton.Click += (_, _) => UnhideAllEthernetModules();
        EthernetConfigProfileComboBox.SelectionChanged += (_, _) => UpdateEthernetProfilePreview();
        EthernetLoadConfigProfileButton.Click += async (_, _) => await LoadEthernetConfigProfileButton_ClickAsync();
        EthernetSaveConfigProfileButton.Click += async (_, _) => await SaveEthernetConfigProfileButton_ClickAsync();
        EthernetPublishConfigProfileButton.Click += async (_, _) => await PublishEthernetConfigProfileButton_ClickAsync();
        EthernetLoadCheckedDeviceButton.Click += async (_, _) => await LoadCheckedEthernetDeviceToFormAsync();
        EthernetApplyConfigButton.Click += async (_, _) => await ApplySelectedEthernetModuleConfigAsync();
        EthernetApplyNetworkButton.Click += async (_, _) => await ApplySelectedEthernetNetworkConfigAsync();
        EthernetGenerateWriteTokenButton.Click += async (_, _) => await GenerateEthernetWriteTokenAsync();
        EthernetRemoteRebootButton.Click += async (_, _) => await RebootSelectedEthernetModuleAsync();
        EthernetLockServiceWindowButton.Click += async (_, _) => await LockSelectedEthernetServiceWindowAsync();
        EthernetApplyZoneButton.Click += async (_, _) => await ApplySelectedEthernetZoneAsync();
        EthernetApplyBrightnessButton.Click += async (_, _) => await ApplySelectedEthernetBrightnessAsync();
        EthernetSendUiTextButton.Click += async (_, _) => await SendSelectedEthernetUiTextAsync();
        MsgBoardRecentCombo.SelectionChanged += MsgBoardRecentCombo_SelectionChanged;
        MsgBoardSendButton.Click += MsgBoardSendButton_ClickAsync;
        MsgBoardHelpButton.Click += MsgBoardHelpButton_ClickAsync;
        ClearCurrentGroupButton.Click += ClearCurrentGroupButton_Click;
        ResetAllGroupsButton.Click += async (_, _) => await ResetAllGroupsButton_ClickAsync();
        LoadSetupTemplateButton.Click += async (_, _) => await LoadSetupTemplateButton_ClickAsync();
        SaveSetupTemplateButton.Click += async (_, _) => await SaveSetupTemplateButton_ClickAsync();
        SetupTemplatesInfoButton.Click += async (_, _) => await SetupTemplatesInfoButton_ClickAsync();
    }

    private void PresetQuickSelect_DropDownOpened(object? sender, EventArgs e)
    {
        // The filter popup is sized to the combo box's width. Before the combo has been laid out
        // its width is 0, so the check on values above 1 leaves the border's size untouched in
        // that case.
        if (PresetFilterPopup?.Child is Border popupBorder && PresetQuickSelect.Bounds.Width > 1)
        {
            var w = PresetQuickSelect.Bounds.Width;
            popupBorder.Width = w;
            popupBorder.MinWidth = w;
        }

        if (PresetFilterPopup is not null)
        {
            PresetFilterPopup.IsOpen = true;
        }

        // The list is rebuilt while keeping the current quick selection. Focus then moves to the
        // search box so typed text filters straight away.
        RefreshPresetSelector(preserveQuickSelection: true);
        PresetSearchTextBox?.Focus();
    }

    private void PresetQuickSelect_DropDownClosed(object? sender, EventArgs e)
    {
        // The selection is captured before the popup closes and the search is cleared. Both steps
        // rebuild the filtered list, which can change SelectedItem. Spacer rows never count as a
        // choice.
        PresetEntry? chosenPreset = null;
        if (PresetQuickSelect.SelectedItem is PresetEntry selectedPreset
            && !selectedPreset.IsPresetListSpacer)
        {
            chosenPreset = selectedPreset;
        }

        if (PresetFilterPopup is not null)
        {
            PresetFilterPopup.IsOpen = false;
        }

        // When _isUpdatingPresetSelector is set, the close came from a programmatic selector
        // update and the captured preset is not applied to the controls.
        if (!_isUpdatingPresetSelector && chosenPreset is not null)
        {
            ApplySelectedPresetToControls(chosenPreset);
        }

        // The suppress flag makes the search box's TextChanged handler return early, so clearing
        // the text does not trigger its own refresh. The finally block resets the flag even if
        // setting the text throws.
        _suppressPresetSearchRefresh = true;
        try
        {
            PresetSearchTextBox.Text = string.Empty;
        }
        finally
        {
            _suppressPresetSearchRefresh = false;
        }

        // A single refresh runs after the search is cleared, and the chosen preset is then located
        // again in the full list.
        RefreshPresetSelector(preserveQuickSelection: true);
        if (chosenPreset is { IsPresetListSpacer: false })
        {
            _isUpdatingPresetSelector = true;
            try
            {
                // The preset is found by number and name among the rebuilt filtered options. The
                // bounds check covers a -1 result and any index past the list's end. For example,
                // if preset 12 now sits at position 3, idx is 3 and both SelectedItem and
                // SelectedIndex are set to it while the update flag marks the change as
                // programmatic.
                var idx = FindFilteredPresetIndex(chosenPreset.PresetNumber, chosenPreset.Name ?? string.Empty);
                if (idx >= 0 && idx < _filteredPresetOptions.Count)
                {
                    PresetQuickSelect.SelectedItem = _filteredPresetOptions[idx];
                    PresetQuickSelect.SelectedIndex = idx;
                }
            }
            finally
            {
                _isUpdatingPresetSelector = false;
            }
        }
    }

    /// <summary>
    /// While the dropdown-close handler clears the text, this handler skips its work. Any exception
    /// from the refresh is shown through ShowStatus and not allowed to escape the event handler.
    /// </summary>
    private void PresetSearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressPresetSearchRefresh)
        {
            return;
        }

        try
        {
            RefreshPresetSelector(preserveQuickSelection: true);
            RefreshPresetAssociationUi();
        }
        catch (Exception ex)
        {
            ShowStatus("Preset search error: " + ex.Message, 2500);
        }
    }

    /// <summary>
    /// The handler loads the presets, shows the dialog modally, and writes the dialog's preset list
    /// back once the dialog closes, whether or not a preset was picked. It then rebuilds the
    /// selector before applying any selected preset, so the quick selector can find it.
    /// </summary>
    private async void PresetsButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        // The store receives the number of options in the time zone and daylight combos together
        // with the file path.
        var existing = await _presetFileStore.LoadAsync(_presetFilePath, TimeZone.ItemCount, Daylight.ItemCount);
        var presetWindow = new PresetsWindow(
            existing,
            LegacySelectionCatalog.TimeZoneDisplay.ToArray(),
            LegacySelectionCatalog.DaylightDisplay.ToArray());
        await presetWindow.ShowDialog(this);
        await _presetFileStore.SaveAsync(_presetFilePath, presetWindow.GetPresets());
        await RefreshPresetSelectorAsync();
        if (presetWindow.SelectedPreset is null)
        {
            StatusText.Text = "Preset dialog closed.";
            return;
        }

        ApplySelectedPresetToControls(presetWindow.SelectedPreset);
        SelectPresetInQuickSelector(presetWindow.SelectedPreset.PresetNumber, presetWindow.SelectedPreset.Name ?? string.Empty);
    }

    private void PresetQuickSelect_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Preset selection is confirmed via dropdown close; do not apply while the selector popup is open.
    }

    /// <summary>
    /// Spacer rows are ignored. _isSwitchingGroup stays set while the controls are rewritten and is
    /// cleared in finally, even if a step throws.
    /// </summary>
    private void ApplySelectedPresetToControls(PresetEntry selected)
    {
        if (selected.IsPresetListSpacer)
        {
            return;
        }

        _isSwitchingGroup = true;
        try
        {
            // The ignore-group placeholder resets both combos to their first entry, empties the
            // text and restores default brightness in both brightness fields. A normal preset
            // leaves the brightness fields as they are and passes its indices through
            // ClampComboIndex for each combo.
            if (selected.IsIgnoreGroupPlaceholder)
            {
                TimeZone.SelectedIndex = 0;
                Daylight.SelectedIndex = 0;
                TextDisplay.Text = string.Empty;
                BrightnessPercent.Text = DefaultBrightnessPercent;
                LocationBrightnessPercent.Text = DefaultBrightnessPercent;
            }
            else
            {
                TimeZone.SelectedIndex = ClampComboIndex(TimeZone, selected.TimeZoneIndex);
                Daylight.SelectedIndex = ClampComboIndex(Daylight, selected.DaylightIndex);
                TextDisplay.Text = ResolvePresetDisplayText(selected);
            }
        }
        finally
        {
            _isSwitchingGroup = false;
        }

        // The association UI is refreshed only after _isSwitchingGroup is cleared, so it sees the
        // final values of all three controls together.
        RefreshPresetAssociationUi();

        // Zone/Daylight/text update in the same UI frame otherwise leaves Apply enabled until a deferred tick.
        Dispatcher.UIThread.Post(UpdateChangeState, DispatcherPriority.Loaded);

        // The placeholder gets a longer message that names the Apply-then-send steps. A normal
        // preset's status shows its number padded to four digits, for example 7 as 0007.
        if (selected.IsIgnoreGroupPlaceholder)
        {
            ShowStatus(
                "Preset selected: " + (selected.Name ?? string.Empty)
                + ". Click Apply change to save, then Send to clock — this group is skipped in serial rotation until zone and daylight are real values.",
                4500);
        }
        else
        {
            ShowStatus(
                $"Preset selected: {selected.Name ?? string.Empty} ({selected.PresetNumber:0000}). Time zone, daylight savings, and text updated — click Apply change to save.",
                2400);
        }
    }

    /// <summary>
    /// Shows the help links dialog. As an async void handler, it returns control to the caller at
    /// the first await.
    /// </summary>
    private async void HelpButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowHelpLinksDialogAsync();
    }

    /// <summary>
    /// UseShellExecute is true so that the operating system opens the URL with its default handler.
    /// On .NET Core without it, Process.Start would try to run the URL as an executable file.
    /// </summary>
    private static void TryOpenUrl(string url)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }
}
