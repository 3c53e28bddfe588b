/*
 * Sends message-board commands over serial or Ethernet, keeps the Ethernet module list in step
 * with the catalog, and manages setup templates, group clearing/reset, the recent-message file and
 * the settings and preset file paths. Both send paths check the board number, brightness,
 * presentation and text the same way. After a send succeeds, the text is moved to the top of the
 * recent list and the list file is rewritten. The flags _isApplyingSettings,
 * _isRefreshingEthernetInventory and _suppressMsgBoardRecentSync are raised while state is set
 * from code and lowered in finally blocks. Group and template changes end by saving a new baseline
 * and recomputing the change state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GaldeRix.Core;
using GaldeRix.Core.Models;

namespace GaldeRix.App;

public partial class MainWindow {




    /// <summary>
    /// Sends to every checked Ethernet module in turn: a setup request first, then a text request
    /// only when the message is non-empty. The recent list is updated only after the whole loop
    /// finishes, so any exception skips it.
    /// </summary>
    private async Task SendSelectedEthernetMbkbAsync()
    {
        var targets = GetEthernetActionTargets(true);
        // When no module is checked, nothing is validated or sent.
        if (targets.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, overrideHold: true);
            return;
        }

        var boardRaw = MsgBoardBoardNumber.Text?.Trim() ?? string.Empty;
        if (boardRaw.Length == 0)
        {
            // A blank board number means address 0, the broadcast address.
            boardRaw = "0";
        }

        // Non-numeric input and anything outside 0..99 stops the send, e.g. "100" or "-1".
        if (!int.TryParse(boardRaw, out var boardNum) || boardNum is < 0 or > 99)
        {
            await ShowInfoAsync("Ethernet MBKB", "Board number must be 0–99 (0 = broadcast).");
            return;
        }

        var brightRaw = MsgBoardBrightness.Text?.Trim() ?? string.Empty;
        if (brightRaw.Length == 0)
        {
            // A blank brightness takes DefaultBrightnessPercent, which then passes through the
            // same 0..99 check.
            brightRaw = DefaultBrightnessPercent;
        }

        if (!int.TryParse(brightRaw, out var brightNum) || brightNum is < 0 or > 99)
        {
            await ShowInfoAsync("Ethernet MBKB", "Brightness must be 0–99 (blank defaults to 25%).");
            return;
        }

        var presIdx = MsgBoardPresentation.SelectedIndex;
        // A missing selection (-1) or an index past the label list falls back to presentation 0
        // instead of failing.
        if (presIdx < 0 || presIdx >= MessageBoardPresentationLabels.Length)
        {
            presIdx = 0;
        }

        // Null means the text was rejected and the user has already been told. An empty string is
        // accepted and means setup only.
        string? message = await ValidateMessageBoardTextAsync("Ethernet MBKB");
        if (message is null)
            return;

        // The setup request sets sync to "1" only when no text follows. Otherwise sync is left
        // empty here, and the text request carries sync=1.
        var setupQuery = BuildEthernetQuery(
            new KeyValuePair<string, string>("addr", boardNum.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("style", presIdx.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("bright", brightNum.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("sync", message.Length == 0 ? "1" : string.Empty));
        var textQuery = BuildEthernetQuery(
            new KeyValuePair<string, string>("addr", boardNum.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("text", message),
            new KeyValuePair<string, string>("sync", "1"));
        try
        {
            foreach (var record in targets)
            {
                // The paced request is asked to pause afterwards only when a text request follows
                // for the same module. Each response goes through EnsureEthernetWriteSucceeded
                // before the next step.
                EnsureEthernetWriteSucceeded(await GetEthernetApiValuesWithPacingAsync(
                    record,
                    BuildProtectedEthernetRoute(record, "/api/mbkb?" + setupQuery),
                    pauseAfterRequest: message.Length > 0).ConfigureAwait(true));
                if (message.Length > 0)
                {
                    var values = await GetEthernetApiValuesAsync(
                            record,
                            BuildProtectedEthernetRoute(record, "/api/mbkb?" + textQuery))
                        .ConfigureAwait(true);
                    EnsureEthernetWriteSucceeded(values);
                }
            }

            // Reached only when every module's requests completed. PromoteMessageBoardRecent
            // ignores blank text, so a setup-only send leaves the list as it was, but the file is
            // still rewritten.
            PromoteMessageBoardRecent(message);
            SaveMessageBoardListFileSync();
            ShowStatus(
                targets.Count == 1
                    ? "MBKB command sent through " + GetEffectiveEthernetDisplayName(targets[0]) + "."
                    : $"MBKB command sent through {targets.Count} checked modules.",
                2200,
                overrideHold: true);
        }
        catch (Exception ex)
        {
            // A failure stops the loop. Modules earlier in the list have already received their
            // commands.
            ShowStatus("Ethernet MBKB send failed: " + ex.Message, 3500, overrideHold: true);
        }
    }

    /// <summary>
    /// Rebuilds the visible module list from the catalog snapshot and keeps both the item objects
    /// and the selection stable. Items are cached by normalized MAC, so a module keeps the same
    /// list item across refreshes. This lets SyncObservableCollection move existing entries instead
    /// of recreating them.
    /// </summary>
    private void RefreshEthernetInventoryList(bool overwriteEditorFields = true)
    {
        var selectedMacs = GetSelectedEthernetInventoryItems()
            .Select(x => x.MacAddress)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // With no live selection, for example after a filter hid every selected card, the
        // remembered sticky set is restored instead.
        if (selectedMacs.Count == 0 && _stickySelectedEthernetMacs.Count > 0)
        {
            selectedMacs = _stickySelectedEthernetMacs.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        var filtered = GetEthernetInventoryCatalogSnapshot()
            .Where(x => (EthernetShowHiddenCheckBox.IsChecked ?? false) || !IsEthernetModuleHidden(x))
            .Where(MatchesEthernetInventoryFilters)
            .ToList();
        // The filtered, sorted list becomes _ethernetInventorySnapshot before the items are built
        // from it.
        filtered = SortEthernetInventoryRecords(filtered);
        _ethernetInventorySnapshot = filtered;

        var desiredItems = new List<EthernetInventoryListItem>();
        foreach (var record in filtered)
        {
            var macKey = NormalizeEthernetMacKey(record.MacAddress);
            // The property-change handler is attached only when an item is first created and
            // cached. Reused items keep their one subscription.
            if (!_ethernetInventoryItemCache.TryGetValue(macKey, out var item))
            {
                item = new EthernetInventoryListItem
                {
                    MacAddress = record.MacAddress
                };
                item.PropertyChanged += HandleEthernetInventoryItemPropertyChanged;
                _ethernetInventoryItemCache[macKey] = item;
            }

            // The record is replaced on every refresh, so a reused item shows the latest catalog
            // data.
            item.Record = record;
            desiredItems.Add(item);
        }

        SyncObservableCollection(_ethernetInventoryItems, desiredItems);
        UpdateEthernetInventoryEmptyStateUi();

        // With nothing shown, the selection is cleared outright because there is no item to
        // restore it onto.
        if (_ethernetInventoryItems.Count == 0)
        {
            ClearEthernetInventorySelection();
            UpdateSelectedEthernetModuleUi(overwriteEditorFields);
            return;
        }

        RestoreEthernetInventorySelection(selectedMacs);
        UpdateSelectedEthernetModuleUi(overwriteEditorFields);
    }

    /// <summary>
    /// Unselects every cached item, including ones not currently shown, with the refreshing flag
    /// raised. The finally block lowers the flag even if a setter throws. The remembered selection
    /// is then emptied without writing settings.
    /// </summary>
    private void ClearEthernetInventorySelection()
    {
        _isRefreshingEthernetInventory = true;
        try
        {
            foreach (var item in _ethernetInventoryItemCache.Values)
            {
                item.IsSelected = false;
            }
        }
        finally
        {
            _isRefreshingEthernetInventory = false;
        }

        RememberSelectedEthernetModules(Array.Empty<string>(), persist: false);
        UpdateEthernetInventoryVisualStates();
    }

    /// <summary>
    /// Selects each shown item whose MAC is in selectedMacs, compared case-insensitively, with the
    /// refreshing flag raised for the whole loop.
    /// </summary>
    private void RestoreEthernetInventorySelection(IReadOnlyCollection<string> selectedMacs)
    {
        _isRefreshingEthernetInventory = true;
        try
        {
            foreach (var item in _ethernetInventoryItems)
            {
                item.IsSelected = selectedMacs.Contains(item.MacAddress, StringComparer.OrdinalIgnoreCase);
            }
        }
        finally
        {
            _isRefreshingEthernetInventory = false;
        }

        // Remembered modules outside the current view stay in the sticky set; persist: false
        // skips the settings write.
        RememberSelectedEthernetModules(
            _stickySelectedEthernetMacs
                .Where(mac => !_ethernetInventoryItems.Any(x => string.Equals(NormalizeEthernetMacKey(x.MacAddress), mac, StringComparison.OrdinalIgnoreCase)))
                .Concat(_ethernetInventoryItems.Where(x => x.IsSelected).Select(x => x.MacAddress))
                .ToList(),
            persist: false);
        UpdateEthernetInventoryVisualStates();
    }

    /// <summary>
    /// Makes target equal desired, in order, using moves and inserts so bound views keep their
    /// existing entries. Walking desired left to right, a slot that already holds the right element
    /// is left alone; otherwise an existing copy is moved in, or the element is inserted. Example:
    /// target [A,B,C], desired [C,A]. C is moved from index 2 to 0, giving [C,A,B]. A already
    /// matches. B is then trimmed.
    /// </summary>
    private static void SyncObservableCollection<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
    {
        for (var desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
        {
            if (desiredIndex >= target.Count || !EqualityComparer<T>.Default.Equals(target[desiredIndex], desired[desiredIndex]))
            {
                var existingIndex = target.IndexOf(desired[desiredIndex]);
                if (existingIndex >= 0)
                {
                    target.Move(existingIndex, desiredIndex);
                }
                else
                {
                    target.Insert(desiredIndex, desired[desiredIndex]);
                }
            }
        }

        // After the loop the first desired.Count slots match desired, so anything beyond them is
        // removed from the end.
        while (target.Count > desired.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }

    private void RefreshEthernetInventoryVisualStates()
    {
        foreach (var item in _ethernetInventoryItems)
        {
            ApplyEthernetInventoryItemVisuals(item);
        }
    }

    /// <summary>
    /// Reads the current selection and writes it back onto every shown item, then reapplies visuals
    /// so card colours follow the selection.
    /// </summary>
    private void UpdateEthernetInventoryVisualStates()
    {
        var selectedMacs = GetSelectedEthernetInventoryItems()
            .Select(x => x.MacAddress)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var item in _ethernetInventoryItems)
        {
            item.IsSelected = selectedMacs.Contains(item.MacAddress);
            ApplyEthernetInventoryItemVisuals(item);
        }
    }

    /// <summary>
    /// Builds the display strings and colours for one card from its record and the status visuals.
    /// For a record with no site label, a blank sync state and no last-seen time, the summary has
    /// no bracketed label and ends "sync -- | seen --:--:-- UTC".
    /// </summary>
    private void ApplyEthernetInventoryItemVisuals(EthernetInventoryListItem item)
    {
        var record = item.Record;
        var effectiveSiteLabel = GetEffectiveEthernetSiteLabel(record);
        var lastSeen = record.LastSeenUtc?.ToString("HH:mm:ss") ?? "--:--:--";
        var statusVisuals = GetEthernetStatusVisuals(record);

        item.DisplayName = GetEffectiveEthernetDisplayName(record);
        item.SiteLabelDisplay = string.IsNullOrWhiteSpace(effectiveSiteLabel) ? string.Empty : $"[{effectiveSiteLabel}]";
        item.SummaryLine =
            $"{item.DisplayName}{(string.IsNullOrWhiteSpace(effectiveSiteLabel) ? string.Empty : $" {item.SiteLabelDisplay}")} | " +
            $"IP {record.IpAddress} | MAC {record.MacAddress} | " +
            $"sync {(string.IsNullOrWhiteSpace(record.SyncState) ? "--" : record.SyncState)} | " +
            $"seen {lastSeen} UTC";
        // DetailLine is always cleared here.
        item.DetailLine = string.Empty;
        item.StatusLabel = statusVisuals.Status;
        item.StatusBadgeBackground = statusVisuals.BadgeBackground;
        item.StatusBadgeForeground = statusVisuals.BadgeForeground;
        // Selection overrides the status-based background and uses the darker border. Unselected
        // cards keep the status colour with the neutral border.
        item.CardBackground = item.IsSelected ? "#DDEEFF" : statusVisuals.CardBackground;
        item.CardBorderBrush = item.IsSelected ? "#1474B4" : "#D3DAE4";
    }

    /// <summary>
    /// Returns the typed port only when it parses and lies in 1..65535. Blank, non-numeric, 0 or
    /// 70000 all yield 9100.
    /// </summary>
    private int ParseEthernetListenPortOrDefault()
    {
        return int.TryParse(EthernetListenPortTextBox.Text?.Trim(), out var listenPort) &&
               listenPort is >= 1 and <= 65535
            ? listenPort
            : 9100;
    }

    /// <summary>
    /// Lists saved templates sorted case-insensitively, each keyed with a "user:" prefix that the
    /// load handler strips to look the template up again. Selects the first entry, or -1 when the
    /// list is empty.
    /// </summary>
    private void RefreshSetupTemplateCombo()
    {
        SetupTemplateCombo.Items.Clear();
        foreach (var key in _setupTemplates.Templates.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            SetupTemplateCombo.Items.Add(
                new SetupTemplateComboItem
                {
                    Display = key,
                    Key = "user:" + key
                });
        }

        SetupTemplateCombo.SelectedIndex = SetupTemplateCombo.ItemCount > 0 ? 0 : -1;
    }

    /// <summary>
    /// Blank group for one letter: no clocks, preset 0 with an empty name, zone and DST indexes 0,
    /// no text, a zero duration and the default brightness in both brightness fields.
    /// </summary>
    private static GroupConfig NewClearedGroupConfig(string letter) =>
        new()
        {
            GroupLetter = letter,
            ClockNumbers = string.Empty,
            PresetNumber = 0,
            PresetName = string.Empty,
            TimeZoneIndex = 0,
            DaylightIndex = 0,
            TextDisplay = string.Empty,
            Duration = "00:00:00",
            BrightnessPercent = DefaultBrightnessPercent,
            LocationBrightnessPercent = DefaultBrightnessPercent
        };

    /// <summary>
    /// Pushes the stored config for the current letter into the controls. Does nothing if that
    /// letter is not in _groups.
    /// </summary>
    private void ReloadCurrentGroupUiFromGroups()
    {
        if (!_groups.TryGetValue(_currentGroupLetter, out var current))
        {
            return;
        }

        ApplyStateToControls(current, clearPresetSearchForGroupChange: false);
        RefreshSelectedClockNumbers();
    }

    /// <summary>
    /// Replaces only the current letter's group with a cleared one. SyncCurrentGroupLetterFromUi
    /// runs first so the cleared letter is the one the UI shows. _isApplyingSettings covers the
    /// reload. The finally block lowers it, then saves the baseline, so the cleared state counts as
    /// unchanged even if a refresh throws.
    /// </summary>
    private void ClearCurrentGroupButton_Click(object? sender, RoutedEventArgs e)
    {
        SyncCurrentGroupLetterFromUi();
        _isApplyingSettings = true;
        try
        {
            _groups[_currentGroupLetter] = NewClearedGroupConfig(_currentGroupLetter);
            ReloadCurrentGroupUiFromGroups();
            RefreshPresetSelector(preserveQuickSelection: true);
            RefreshPresetAssociationUi();
        }
        finally
        {
            _isApplyingSettings = false;
            SaveAsBaseline();
            UpdateChangeState();
        }

        ShowStatus($"Group {_currentGroupLetter} cleared.", 2000, overrideHold: true);
    }

    /// <summary>
    /// Only after confirmation, rebuilds all groups, applies the letter-to-clock map and fills in
    /// default clock numbers per group. The flag and baseline handling is the same as for clearing
    /// one group.
    /// </summary>
    private async Task ResetAllGroupsButton_ClickAsync()
    {
        if (!await ShowConfirmAsync("Reset all groups", "Reset every group (A–Z) to the standard map (A = clock 1, B = 2, …) with default zone/DST fields? This discards all group edits not yet reflected in your saved templates."))
        {
            return;
        }

        _isApplyingSettings = true;
        try
        {
            InitializeGroups();
            ApplyStandardLetterToClockMapToAllGroups();
            foreach (var kv in _groups)
            {
                EnsureDefaultClockNumbersForGroup(kv.Value);
            }

            ReloadCurrentGroupUiFromGroups();
            RefreshPresetSelector(preserveQuickSelection: true);
            RefreshPresetAssociationUi();
        }
        finally
        {
            _isApplyingSettings = false;
            SaveAsBaseline();
            UpdateChangeState();
        }

        ShowStatus("All groups reset to the standard letter map.", 2800, overrideHold: true);
    }

    /// <summary>
    /// Applies a saved template: the two checkboxes and both brightness-only trackers first, then
    /// the groups. Both suppression flags stay raised for the whole apply and are lowered in
    /// finally before the baseline is saved.
    /// </summary>
    private void ApplyTemplateEntry(SetupTemplateEntry entry)
    {
        _isApplyingSettings = true;
        _suppressBrightnessOnlyTransitionEffects = true;
        try
        {
            BrightnessOnlyCheckBox.IsChecked = entry.BrightnessOnly;
            UseLocalTimeCheckBox.IsChecked = entry.UseLocalTime;
            _savedBrightnessOnly = entry.BrightnessOnly;
            _lastBrightnessOnlyChecked = entry.BrightnessOnly;
            UpdateBrightnessOnlyUiState();

            foreach (var kv in entry.Groups)
            {
                // Letters not already in _groups and null entries are skipped, so a template
                // cannot add letters. Letters the template lacks keep their current values.
                if (!_groups.ContainsKey(kv.Key) || kv.Value is null)
                {
                    continue;
                }

                // Cloned so later edits to the live group leave the stored template untouched. The
                // letter is forced to the dictionary key in case the stored value disagrees.
                var cloned = kv.Value.Clone();
                cloned.GroupLetter = kv.Key;
                _groups[kv.Key] = cloned;
            }

            ReloadCurrentGroupUiFromGroups();
            RefreshPresetSelector(preserveQuickSelection: true);
            RefreshPresetAssociationUi();
        }
        finally
        {
            _suppressBrightnessOnlyTransitionEffects = false;
            _isApplyingSettings = false;
            SaveAsBaseline();
            UpdateChangeState();
        }
    }

    /// <summary>
    /// Stops early on an empty list or no selection with a status message, and silently on a key
    /// without the "user:" prefix. Otherwise the prefix is stripped (e.g. "user:Office" gives
    /// "Office") and the name is looked up.
    /// </summary>
    private async Task LoadSetupTemplateButton_ClickAsync()
    {
        if (SetupTemplateCombo.ItemCount == 0)
        {
            ShowStatus("No saved templates yet — use Save as template.", 2200, overrideHold: true);
            return;
        }

        if (SetupTemplateCombo.SelectedItem is not SetupTemplateComboItem item)
        {
            ShowStatus("Select a template in the list.", 1500, overrideHold: true);
            return;
        }

        if (!item.Key.StartsWith("user:", StringComparison.Ordinal))
        {
            return;
        }

        var name = item.Key["user:".Length..];
        if (!_setupTemplates.Templates.TryGetValue(name, out var entry))
        {
            await ShowInfoAsync("Load template", $"Template \"{name}\" was not found in setup-templates.json.");
            return;
        }

        ApplyTemplateEntry(entry);
        ShowStatus($"Loaded template \"{name}\".", 2200, overrideHold: true);
    }

    /// <summary>
    /// Saves a snapshot of all groups and both checkboxes under a trimmed name. Blank names,
    /// invalid file-name characters and ':' are refused.
    /// </summary>
    private async Task SaveSetupTemplateButton_ClickAsync()
    {
        var raw = SaveTemplateNameTextBox.Text?.Trim() ?? string.Empty;
        if (raw.Length == 0)
        {
            await ShowInfoAsync("Save template", "Enter a name, for example: Office, Main building, brightness only, or time-only workflow.");
            return;
        }

        if (raw.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || raw.Contains(':'))
        {
            await ShowInfoAsync("Save template", "That name cannot contain ':' or other reserved characters.");
            return;
        }

        var entry = new SetupTemplateEntry
        {
            BrightnessOnly = BrightnessOnlyCheckBox.IsChecked ?? false,
            UseLocalTime = UseLocalTimeCheckBox.IsChecked ?? false,
            Groups = _groups.ToDictionary(k => k.Key, v => v.Value.Clone(), StringComparer.OrdinalIgnoreCase)
        };

        // An existing template with the same key is overwritten, and the whole template set is
        // then written to disk.
        _setupTemplates.Templates[raw] = entry;
        await _settingsStore.SaveAsync(_setupTemplatesPath, _setupTemplates).ConfigureAwait(true);
        RefreshSetupTemplateCombo();
        var key = "user:" + raw;
        // The rebuilt combo selects its first entry, so the just-saved template is found by its
        // prefixed key and reselected.
        foreach (var obj in SetupTemplateCombo.Items)
        {
            if (obj is SetupTemplateComboItem it && it.Key == key)
            {
                SetupTemplateCombo.SelectedItem = obj;
                break;
            }
        }

        ShowStatus($"Saved template \"{raw}\" ({entry.Groups.Count} groups).", 2500, overrideHold: true);
    }

    private async Task SetupTemplatesInfoButton_ClickAsync()
    {
        await ShowInfoAsync(
            "Setup templates",
            "You do not need to click Apply after Load template — the main window updates immediately and the baseline is refreshed.\n\n" +
            "• Clear this group — empties clock numbers and zone/DST/text for the current letter only.\n" +
            "• Reset all groups — restores the standard A→1, B→2, … map for every letter (asks for confirmation).\n" +
            "• Save as template — stores all groups A–Z plus Brightness only and Use local time under the name you type. " +
            "Use names like Office, Warehouse, brightness only, etc.\n" +
            "• Load template — restores a saved snapshot; groups not listed in that file keep their previous values.\n\n" +
            "Templates are stored next to your settings in %AppData%\\WELDAVIKGaldeRix.2\\setup-templates.json. " +
            "Main settings still save when you exit the app.");
    }

    /// <summary>
    /// Copies a chosen recent line into the message box. This is skipped while
    /// PromoteMessageBoardRecent selects a line from code, so a send does not write back into the
    /// text box.
    /// </summary>
    private void MsgBoardRecentCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressMsgBoardRecentSync)
        {
            return;
        }

        if (MsgBoardRecentCombo.SelectedItem is string line)
        {
            MsgBoardMessageText.Text = line;
        }
    }

    /// <summary>
    /// Loads the recent list in file order: lines are trimmed, blank lines and duplicates are
    /// dropped, and at most MessageBoardMaxRecentLines are kept. A missing file leaves the list
    /// empty. A read error keeps whatever was loaded before it.
    /// </summary>
    private void LoadMessageBoardListFromFile()
    {
        _msgBoardRecent.Clear();
        try
        {
            if (!File.Exists(_messageBoardListPath))
            {
                return;
            }

            foreach (var raw in File.ReadAllLines(_messageBoardListPath))
            {
                var line = raw.Trim();
                // Once the list is full, the remaining lines are skipped rather than ending the
                // loop.
                if (line.Length == 0 || _msgBoardRecent.Count >= MessageBoardMaxRecentLines)
                {
                    continue;
                }

                if (!_msgBoardRecent.Contains(line))
                {
                    _msgBoardRecent.Add(line);
                }
            }
        }
        catch (Exception)
        {
            // non-fatal
        }
    }

    /// <summary>
    /// Writes up to the maximum number of lines, creating the folder first. The dirty flag is
    /// cleared only after a successful write, so a failure leaves it set.
    /// </summary>
    private void SaveMessageBoardListFileSync()
    {
        try
        {
            var dir = Path.GetDirectoryName(_messageBoardListPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllLines(_messageBoardListPath, _msgBoardRecent.Take(MessageBoardMaxRecentLines));
            _msgBoardListDirty = false;
        }
        catch (Exception)
        {
            // non-fatal
        }
    }

    /// <summary>
    /// Moves text to the top of the recent list. Blank text is ignored, every exact (ordinal,
    /// case-sensitive) copy is removed, the text is inserted first and the list is trimmed to the
    /// maximum. With a maximum of 3 and [X,Y,Z], promoting "Z" gives [Z,X,Y] and promoting "W"
    /// gives [W,X,Y].
    /// </summary>
    private void PromoteMessageBoardRecent(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return;
        }

        // Runs backwards so each RemoveAt cannot shift indexes that are still to be visited.
        for (var i = _msgBoardRecent.Count - 1; i >= 0; i--)
        {
            if (string.Equals(_msgBoardRecent[i], trimmed, StringComparison.Ordinal))
            {
                _msgBoardRecent.RemoveAt(i);
            }
        }

        _msgBoardRecent.Insert(0, trimmed);
        while (_msgBoardRecent.Count > MessageBoardMaxRecentLines)
        {
            _msgBoardRecent.RemoveAt(_msgBoardRecent.Count - 1);
        }

        _msgBoardListDirty = true;

        // The guard stops the selection-changed handler from copying the line back into the
        // message box.
        _suppressMsgBoardRecentSync = true;
        try
        {
            MsgBoardRecentCombo.SelectedItem = trimmed;
        }
        finally
        {
            _suppressMsgBoardRecentSync = false;
        }
    }

    /// <summary>
    /// The serial send path. When Ethernet is the chosen transport, the whole send goes to the
    /// Ethernet method instead. Validation matches the Ethernet path, and the send's errors are
    /// caught below.
    /// </summary>
    private async void MsgBoardSendButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        if (IsEthernetTransportSelected())
        {
            await SendSelectedEthernetMbkbAsync();
            return;
        }

        if (!_serialTransport.IsConnected)
        {
            ShowStatus("Connect the serial port first (top of window).", 2500, overrideHold: true);
            return;
        }

        var boardRaw = MsgBoardBoardNumber.Text?.Trim() ?? string.Empty;
        if (boardRaw.Length == 0)
        {
            boardRaw = "0";
        }

        if (!int.TryParse(boardRaw, out var boardNum) || boardNum is < 0 or > 99)
        {
            await ShowInfoAsync("Message Board", "Board number must be 0–99 (0 = broadcast).");
            return;
        }

        var brightRaw = MsgBoardBrightness.Text?.Trim() ?? string.Empty;
        if (brightRaw.Length == 0)
        {
            brightRaw = DefaultBrightnessPercent;
        }

        if (!int.TryParse(brightRaw, out var brightNum) || brightNum is < 0 or > 99)
        {
            await ShowInfoAsync("Message Board", "Brightness must be 0–99 (blank defaults to 25% to save power).");
            return;
        }

        var presIdx = MsgBoardPresentation.SelectedIndex;
        if (presIdx < 0 || presIdx >= MessageBoardPresentationLabels.Length)
        {
            presIdx = 0;
        }

        string? msg = await ValidateMessageBoardTextAsync("Message Board");
        if (msg is null)
            return;

        // CR; board address (0–99); C style; B brightness; A text; D emit. No LF.
        const string Cr = "\r";
        var addrField = boardNum.ToString(CultureInfo.InvariantCulture);
        // Brightness is always two digits (5 becomes "05"), while the address is not padded (7
        // stays "7").
        var brightField = brightNum.ToString("D2");
        // Example: board 3, style 1, brightness 25 and text HELLO give "\r3C1\r3B25\r3AHELLO\r3D".
        var cmd = $"{Cr}{addrField}C{presIdx}{Cr}{addrField}B{brightField}{Cr}{addrField}A{msg}{Cr}{addrField}D";

        try
        {
            await _serialTransport.SendAsciiAsync(cmd).ConfigureAwait(true);
            // The recent list changes only after the send returns without throwing.
            PromoteMessageBoardRecent(msg);
            SaveMessageBoardListFileSync();
            ShowStatus("Message Board command sent.", 1800, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus("Message Board send failed: " + ex.Message, 3500, overrideHold: true);
        }
    }

    private async void MsgBoardHelpButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Message Board",
            "Board number: use 0 to address every board (default / broadcast), or 1–99 for one board.\n\n" +
            "Brightness: separate from Time Zone Main %. Use the lowest level that is still easy to read—this saves power and " +
            "helps the display last longer. Blank defaults to 25% when you send.\n\n" +
            "Text supports printable 7-bit ASCII only, up to 160 characters.\n\n" +
            "Connect the serial port first (same COM link as the Time Zone tab).");
    }

    /// <summary>
    /// Settings live in the user's roaming application-data folder, under AppDataFolderName.
    /// </summary>
    private static string BuildSettingsFilePath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(root, AppDataFolderName, "settings.json");
    }

    /// <summary>
    /// Resolves the preset CSV in this order: an existing user copy (refreshed from the bundled
    /// file if it looks like the legacy default), a fresh copy of the bundled file, then paths
    /// relative to the working and app directories, then the bundled file. The last resort is the
    /// user path, even if that file does not exist.
    /// </summary>
    private static string BuildPresetFilePath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var userPresets = Path.Combine(root, AppDataFolderName, "WELDAVIKZenneVel-Presets.csv");
        var bundled = Path.Combine(AppContext.BaseDirectory, "Assets", "WELDAVIKZenneVel-Presets.csv");

        if (File.Exists(userPresets))
        {
            RefreshLegacyDefaultPresetFile(userPresets, bundled);
            return userPresets;
        }

        // The folder must exist before the bundled file can be copied into it.
        Directory.CreateDirectory(Path.Combine(root, AppDataFolderName));

        if (File.Exists(bundled))
        {
            try
            {
                // Copy without overwrite throws if the target appeared in the meantime. The exists
                // check below covers both outcomes.
                File.Copy(bundled, userPresets);
            }
            catch
            {
                // Fall back below if the copy cannot be made.
            }
        }

        if (File.Exists(userPresets))
        {
            return userPresets;
        }

        var currentDirectory = Directory.GetCurrentDirectory();
        var candidates = new[]
        {
            Path.Combine(currentDirectory, "WELDAVIKZenneVel-Presets.csv"),
            Path.Combine(currentDirectory, "..", "WELDAVIKZenneVel-Presets.csv"),
            Path.Combine(currentDirectory, "..", "..", "WELDAVIKZenneVel-Presets.csv"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "WELDAVIKZenneVel-Presets.csv"),
            Path.Combine(AppContext.BaseDirectory, "WELDAVIKZenneVel-Presets.csv"),
            Path.Combine(currentDirectory, "WELDAVIKZenneVel-Presets.txt"),
            Path.Combine(currentDirectory, "..", "WELDAVIKZenneVel-Presets.txt"),
            Path.Combine(AppContext.BaseDirectory, "WELDAVIKZenneVel-Presets.txt")
        };
        foreach (var candidateRaw in candidates)
        {
            // GetFullPath collapses the ".." segments before the existence check.
            var candidate = Path.GetFullPath(candidateRaw);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return File.Exists(bundled) ? bundled : userPresets;
    }

    /// <summary>
    /// Overwrites the user preset file with the bundled one only if the bundled file exists and the
    /// user file matches the legacy default. The backup copy comes first, so if the backup throws,
    /// the overwrite never runs.
    /// </summary>
    private static void RefreshLegacyDefaultPresetFile(string userPresets, string bundled)
    {
        if (!File.Exists(bundled) || !LooksLikeLegacyDefaultPresetFile(userPresets))
        {
            return;
        }

        try
        {
            var backup = Path.Combine(
                Path.GetDirectoryName(userPresets) ?? string.Empty,
                $"WELDAVIKZenneVel-Presets.legacy-backup-{DateTime.UtcNow:yyyyMMddHHmmss}.csv");
            File.Copy(userPresets, backup, overwrite: false);
            File.Copy(bundled, userPresets, overwrite: true);
        }
        catch
        {
            // Best effort only; the existing preset file remains valid.
        }
    }

    /// <summary>
    /// Skips blank lines, '#' lines and one header line, then requires the next four rows to be
    /// numbered 1..4 with the four zone names in that order, compared case-insensitively. Fewer
    /// rows, or any read error, means not legacy.
    /// </summary>
    private static bool LooksLikeLegacyDefaultPresetFile(string userPresets)
    {
        try
        {
            var rows = File.ReadLines(userPresets)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0 && !x.StartsWith('#'))
                .Skip(1)
                .Take(4)
                .Select(SplitPresetCsvLine)
                .ToList();

            return rows.Count == 4 &&
                PresetRowMatches(rows[0], 1, "PACIFIC") &&
                PresetRowMatches(rows[1], 2, "MOUNTAIN") &&
                PresetRowMatches(rows[2], 3, "CENTRAL") &&
                PresetRowMatches(rows[3], 4, "EASTERN");
        }
        catch
        {
            return false;
        }
    }

    private static bool PresetRowMatches(IReadOnlyList<string> row, int number, string name)
    {
        // The row needs at least two fields, a first field that parses to the given number, and a
        // second field equal to the name; a row "1,Pacific,x" passes for number 1.
        return row.Count >= 2 &&
            int.TryParse(row[0], out var parsedNumber) &&
            parsedNumber == number &&
            string.Equals(row[1], name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits one CSV line while honouring double quotes. Commas inside quotes do not split, a
    /// doubled quote inside quotes becomes one literal quote, other quote characters are dropped,
    /// and each field is trimmed. Example: 1,"A, B",x gives [1, A, B, x] as three fields, with "A,
    /// B" kept whole.
    /// </summary>
    private static List<string> SplitPresetCsvLine(string line)
    {
        var output = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // Only inside quotes is "" an escaped quote. The extra i++ skips its second
                // character.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (c == ',' && !inQuotes)
            {
                output.Add(sb.ToString().Trim());
                sb.Clear();
                continue;
            }

            sb.Append(c);
        }

        // The final field is always added, so an empty line yields one empty field and a trailing
        // comma yields an empty last field.
        output.Add(sb.ToString().Trim());
        return output;
    }
}
