/*
 * Drives the group-editing form of the main window. CaptureCurrentState turns the controls into a
 * GroupConfig, and ComputeDocumentDirty compares that with the _savedState baseline to decide
 * whether Apply and Cancel are enabled. Apply validates a draft, writes it to the per-letter
 * _groups dictionary and takes a new baseline; Cancel pushes the baseline back into the controls.
 * Brightness-only mode hides zone, DST and text and makes capture reuse the baseline's values for
 * them. The flags _isApplyingSettings, _isSwitchingGroup and
 * _suppressBrightnessOnlyTransitionEffects mute dirty tracking, form-to-group syncing and checkbox
 * side effects while code fills controls, as during LoadSettingsAsync at startup. Closing the
 * window stops timers and transports and persists settings.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Data;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a fixed-size help window in code: intro text, an OS note, three link buttons taking
    /// their URLs from the InstructionsUrl, WarrantyUrl and EulaUrl fields, and a Close button.
    /// </summary>
    private async Task ShowHelpLinksDialogAsync()
    {
        var dlg = new Window { Title = "WELDAVIK ZenneVel 6.2 — Help", Width = 440, Height = 400, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var intro = new TextBlock
        {
            Text = "Open a page in your browser. For legacy WELDAVIKZenneVel installers, USB drivers, and PDF manuals, see Software Downloads on the WELDAVIK instructions page. The WELDAVIK ZenneVel 6.2 publish ZIP includes the .NET runtime and app DLLs; USB-serial drivers come from your adapter vendor.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        };
        var osNote = new TextBlock
        {
            Text = "This program supports Windows 10 or later. On Mac, macOS 12 (Monterey) or later (Intel or Apple silicon).",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 12)
        };
        void Open(string url)
        {
            // UseShellExecute lets the OS open the URL with its default handler. A failure is
            // shown in the status bar rather than escaping from the click handler.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not open link: {ex.Message}";
            }
        }
        // Each button's Click lambda captures its own url, so every button opens its own page.
        Button LinkButton(string label, string url)
        {
            var b = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Avalonia.Thickness(0, 0, 0, 6) };
            b.Classes.Add("ActBtn");
            b.Click += (_, _) => Open(url);
            return b;
        }
        var close = new Button { Content = "Close", Width = 100, HorizontalAlignment = HorizontalAlignment.Right };
        close.Classes.Add("ActBtn");
        close.Click += (_, _) => dlg.Close();
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 0 };
        panel.Children.Add(intro);
        panel.Children.Add(osNote);
        panel.Children.Add(LinkButton("WELDAVIK product instructions", InstructionsUrl));
        panel.Children.Add(LinkButton("WELDAVIK warranty", WarrantyUrl));
        panel.Children.Add(LinkButton("Software license (SLA / EULA)", EulaUrl));
        panel.Children.Add(close);
        dlg.Content = panel;
        // ShowDialog(this) makes the window modal to the main window, and the await completes only
        // once it closes.
        await dlg.ShowDialog(this);
    }

    private void ApplyButton_Click(object? sender, RoutedEventArgs e)
    {
        // Syncs the letter first so the draft and the conflict check both use the group now picked
        // in the combo, not a stale _currentGroupLetter.
        SyncCurrentGroupLetterFromUi();
        var draft = CaptureCurrentState();
        draft.GroupLetter = _currentGroupLetter;
        if (draft.TextDisplay.Length > LegacyParsing.MaxTextDisplayLength)
        {
            StatusText.Text = $"Text display can be at most {LegacyParsing.MaxTextDisplayLength} characters.";
            return;
        }
        // The parsed Flags are reused twice below: for the conflict check and to rewrite the list
        // in canonical form.
        var clockParsed = LegacyParsing.TryParseClockList(draft.ClockNumbers);
        if (!clockParsed.Ok)
        {
            StatusText.Text = "Clock list error: " + clockParsed.Error;
            return;
        }

        // Overlap with other groups' clocks is rejected only outside brightness-only mode; a
        // brightness-only apply may share clocks with other groups.
        if (BrightnessOnlyCheckBox.IsChecked != true)
        {
            var conflicts = FindConflictingGroups(_currentGroupLetter, clockParsed.Flags);
            if (conflicts.Count > 0)
            {
                ShowStatus("Clock conflict with group(s): " + string.Join(", ", conflicts) + ".", 2000);
                return;
            }
        }
        // Stores the list as ClockListFromFlags renders it, not as typed, so equal selections
        // always compare equal as strings later.
        draft.ClockNumbers = LegacyParsing.ClockListFromFlags(clockParsed.Flags);
        var duration = LegacyParsing.TimeStringToSeconds(draft.Duration);
        if (duration < 0)
        {
            StatusText.Text = "Duration must be in HH:MM:SS format.";
            return;
        }
        // Empty fields pass. A value such as "7" or " 42 " passes; "100", "-1" or "abc" fails.
        if (!TryValidateBrightnessInput(draft.BrightnessPercent) || !TryValidateBrightnessInput(draft.LocationBrightnessPercent))
        {
            StatusText.Text = "Brightness values must be empty or integers 0-99.";
            return;
        }
        draft.Duration = LegacyParsing.SecondsToTimeString(duration);

        // Writes the normalized draft into the controls first. SaveAsBaseline re-captures from the
        // controls, so this order makes the baseline match the stored group and leaves the form
        // clean.
        ApplyStateToControls(draft);
        // Stores a clone so later edits to the draft cannot change the stored group.
        _groups[_currentGroupLetter] = draft.Clone();
        RefreshSelectedClockNumbers();
        SaveAsBaseline();
        // Resolves the catalog codes from the indices only for the status message.
        var tzSave = LegacySelectionCatalog.ResolveTimeZoneCode(draft.TimeZoneIndex);
        var dstSave = LegacySelectionCatalog.ResolveDaylightCode(draft.DaylightIndex);
        StatusText.Text = $"Applied group {_currentGroupLetter}: clocks {draft.ClockNumbers}; zone {tzSave}, DST {dstSave}.";
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // Without this flag, unchecking the box programmatically would run the
        // checked-to-unchecked path and wipe the clock numbers being restored. The finally block
        // clears the flag even if a step throws.
        _suppressBrightnessOnlyTransitionEffects = true;
        try
        {
            _currentGroupLetter = _savedState.GroupLetter;
            ApplyStateToControls(_savedState);
            BrightnessOnlyCheckBox.IsChecked = _savedBrightnessOnly;
            UpdateBrightnessOnlyUiState();
            // Resets the transition tracker to the restored value so the next real toggle compares
            // against it.
            _lastBrightnessOnlyChecked = _savedBrightnessOnly;
        }
        finally
        {
            _suppressBrightnessOnlyTransitionEffects = false;
        }
        RefreshSelectedClockNumbers();
        UpdateChangeState();
        StatusText.Text = "Changes canceled.";
    }

    private void SaveAsBaseline()
    {
        // Becomes the reference for ComputeDocumentDirty and Cancel. UpdateChangeState then
        // normally disables both buttons, because the form now equals the baseline.
        _savedState = CaptureCurrentState();
        _savedBrightnessOnly = BrightnessOnlyCheckBox.IsChecked == true;
        _lastBrightnessOnlyChecked = _savedBrightnessOnly;
        UpdateChangeState();
    }

    /// <summary>
    /// Reads the controls into a new GroupConfig without changing any state. Clock numbers,
    /// duration and brightness always come from the form; empty or null text becomes an empty
    /// string, and Duration becomes "0".
    /// </summary>
    private GroupConfig CaptureCurrentState()
    {
        // In brightness-only mode zone, DST and text are ignored, so the saved values are kept.
        int captureTz;
        int captureDs;
        string captureTextDisplay;
        if (BrightnessOnlyCheckBox.IsChecked == true)
        {
            captureTz = _savedState.TimeZoneIndex;
            captureDs = _savedState.DaylightIndex;
            captureTextDisplay = _savedState.TextDisplay ?? string.Empty;
        }
        else
        {
            captureTz = TimeZone.SelectedIndex;
            captureDs = Daylight.SelectedIndex;
            captureTextDisplay = TextDisplay.Text?.Trim() ?? string.Empty;
        }

        // The preset is derived by matching the zone, DST and text triple against the presets.
        // With no match, PresetNumber is 0 and PresetName is empty, so the preset follows those
        // three values rather than a separate selection.
        var preset = FindPresetByState(
            captureTz,
            captureDs,
            captureTextDisplay);
        return new GroupConfig
        {
            GroupLetter = _currentGroupLetter,
            ClockNumbers = GroupClockNumbers.Text?.Trim() ?? string.Empty,
            PresetNumber = preset?.PresetNumber ?? 0,
            PresetName = preset?.Name ?? string.Empty,
            TimeZoneIndex = captureTz,
            DaylightIndex = captureDs,
            TextDisplay = captureTextDisplay,
            Duration = Duration.Text?.Trim() ?? "0",
            BrightnessPercent = BrightnessPercent.Text?.Trim() ?? string.Empty,
            LocationBrightnessPercent = LocationBrightnessPercent.Text?.Trim() ?? string.Empty
        };
    }

    private void ApplyStateToControls(GroupConfig state, bool clearPresetSearchForGroupChange = false)
    {
        if (clearPresetSearchForGroupChange)
        {
            PresetSearchTextBox.Text = string.Empty;
        }

        // While set, handlers that react to these control writes, such as
        // SyncFormFieldsToCurrentGroup, do nothing. This keeps half-written form values out of
        // _groups.
        _isSwitchingGroup = true;
        try
        {
            GroupLetter.SelectedItem = state.GroupLetter;
            GroupClockNumbers.Text = state.ClockNumbers;
            // Clamping keeps a stored index valid for the current list size; see ClampComboIndex.
            TimeZone.SelectedIndex = ClampComboIndex(TimeZone, state.TimeZoneIndex);
            Daylight.SelectedIndex = ClampComboIndex(Daylight, state.DaylightIndex);
            TextDisplay.Text = state.TextDisplay;
            Duration.Text = state.Duration;
            BrightnessPercent.Text = state.BrightnessPercent ?? string.Empty;
            LocationBrightnessPercent.Text = state.LocationBrightnessPercent ?? string.Empty;
        }
        finally
        {
            _isSwitchingGroup = false;
        }
        // The preset UI is refreshed only after the flag is cleared and every field holds its
        // final value.
        RefreshPresetSelector(preserveQuickSelection: !clearPresetSearchForGroupChange);
        RefreshPresetAssociationUi();
    }

    /// <summary>
    /// An async void event handler. It requires a concrete zone and DST. If the triple already
    /// matches a preset, that preset is selected instead of adding a duplicate.
    /// </summary>
    private async void AddPresetButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        var tz = TimeZone.SelectedIndex;
        var ds = Daylight.SelectedIndex;
        var text = NormalizePresetText(TextDisplay.Text);
        if (!LegacySelectionCatalog.HasConcreteTimeZoneAndDaylight(tz, ds))
        {
            ShowStatus("Pick real Time Zone and Daylight before adding a preset.");
            return;
        }
        var existing = FindPresetByState(tz, ds, text);
        if (existing != null)
        {
            SelectPresetInQuickSelector(existing.PresetNumber, existing.Name ?? string.Empty);
            AddPresetButton.IsVisible = false;
            ShowStatus($"Preset already exists: {existing.Name ?? string.Empty} ({existing.PresetNumber:0000}).", 2000);
            return;
        }

        // Reloads the preset file rather than using the selector's list. The combo item counts are
        // passed to the store.
        var existingPresets = (await _presetFileStore.LoadAsync(_presetFilePath, TimeZone.ItemCount, Daylight.ItemCount)).ToList();
        // Takes the highest non-negative number plus one, with 999 as the floor when there is
        // none. No presets gives 1000; existing 1000 and 1003 give 1004.
        var nextNumber = (existingPresets.Where(x => x.PresetNumber >= 0).Select(x => x.PresetNumber).DefaultIfEmpty(999).Max()) + 1;
        // With empty text, zone 5 and DST 2, the base name is "TZ05-DST02".
        var baseName = text.Length == 0 ? $"TZ{tz:00}-DST{ds:00}" : text;
        var candidateName = baseName;
        var suffix = 2;
        // Name clashes are checked case-insensitively and get numbered suffixes. If "Office" and
        // "office-2" exist, the new name is "Office-3".
        while (existingPresets.Any(p => string.Equals(p.Name, candidateName, StringComparison.OrdinalIgnoreCase)))
        {
            candidateName = $"{baseName}-{suffix}";
            suffix++;
        }

        var created = new PresetEntry
        {
            PresetNumber = nextNumber,
            Name = candidateName,
            TimeZoneIndex = tz,
            DaylightIndex = ds,
            TextDisplay = text
        };

        existingPresets.Add(created);
        // Saves the whole list back, then reloads the selector so the new entry is in it before it
        // is selected.
        await _presetFileStore.SaveAsync(_presetFilePath, existingPresets);
        await RefreshPresetSelectorAsync();
        SelectPresetInQuickSelector(created.PresetNumber, created.Name ?? string.Empty);
        AddPresetButton.IsVisible = false;
        UpdateChangeState();
        ShowStatus($"Added preset: {created.Name ?? string.Empty} ({created.PresetNumber:0000}).", 2000);
    }

    /// <summary>
    /// An empty combo gives -1 (no selection); otherwise the index is clamped. With 10 items, 12
    /// becomes 9 and -3 becomes 0.
    /// </summary>
    private static int ClampComboIndex(ComboBox combo, int index)
    {
        var count = combo.ItemCount;
        if (count <= 0)
        {
            return -1;
        }
        return Math.Clamp(index, 0, count - 1);
    }

    /// <summary>True when form edits not yet applied; used to guard group switch / preset unlock.</summary>
    private bool ShouldBlockGroupSwitch() => ComputeDocumentDirty();

    private bool ComputeDocumentDirty()
    {
        // Reports clean while settings load, so filling the controls does not enable Apply or
        // Cancel.
        if (_isApplyingSettings)
        {
            return false;
        }
        var current = CaptureCurrentState();
        // Compares field by field: preset name ignoring case, everything else exactly. GroupLetter
        // and the brightness-only checkbox are not compared. Toggling brightness-only alone leaves
        // the form clean, because capture then reuses the baseline's zone, DST and text.
        return current.ClockNumbers != _savedState.ClockNumbers ||
               current.PresetNumber != _savedState.PresetNumber ||
               !string.Equals(current.PresetName, _savedState.PresetName, StringComparison.OrdinalIgnoreCase) ||
               current.TimeZoneIndex != _savedState.TimeZoneIndex ||
               current.DaylightIndex != _savedState.DaylightIndex ||
               current.TextDisplay != _savedState.TextDisplay ||
               current.Duration != _savedState.Duration ||
               current.BrightnessPercent != _savedState.BrightnessPercent ||
               current.LocationBrightnessPercent != _savedState.LocationBrightnessPercent;
    }

    /// <summary>Copies the form's fields (except clock numbers) into the current group's entry in <see cref="_groups"/>.</summary>
    private void SyncFormFieldsToCurrentGroup()
    {
        // Skipped while controls are filled programmatically, so intermediate values are never
        // written into the slot.
        if (_isSwitchingGroup || _isApplyingSettings)
        {
            return;
        }
        // A letter with no entry is left alone; no slot is created here.
        if (!_groups.TryGetValue(_currentGroupLetter, out var slot))
        {
            return;
        }
        // The slot is the object held in _groups, changed in place. The current group's stored
        // entry therefore follows these form edits before Apply is pressed.
        var fromForm = CaptureCurrentState();
        slot.TimeZoneIndex = fromForm.TimeZoneIndex;
        slot.DaylightIndex = fromForm.DaylightIndex;
        slot.TextDisplay = fromForm.TextDisplay;
        slot.Duration = fromForm.Duration;
        slot.BrightnessPercent = fromForm.BrightnessPercent;
        slot.LocationBrightnessPercent = fromForm.LocationBrightnessPercent;
        slot.PresetNumber = fromForm.PresetNumber;
        slot.PresetName = fromForm.PresetName;
    }

    private void UpdateChangeState()
    {
        var dirty = ComputeDocumentDirty();
        // Both buttons are enabled exactly when the form differs from the baseline.
        ApplyButton.IsEnabled = dirty;
        CancelButton.IsEnabled = dirty;
    }

    /// <summary>Brightness-only updates only brightness; zone, DST, and message-board text do not apply — hide those fields.</summary>
    private void UpdateBrightnessOnlyUiState()
    {
        // Each hidden field has a matching "ignore" label that is shown in its place.
        var brightnessOnly = BrightnessOnlyCheckBox.IsChecked == true;
        BrightnessRowLabel.Text = "Clock brightness";
        BrightnessOnlyRowRemark.IsVisible = brightnessOnly;
        TimeZone.IsVisible = !brightnessOnly;
        TimeZoneIgnoreLabel.IsVisible = brightnessOnly;
        Daylight.IsVisible = !brightnessOnly;
        DaylightIgnoreLabel.IsVisible = brightnessOnly;
        TextDisplay.IsVisible = !brightnessOnly;
        TextDisplayIgnoreLabel.IsVisible = brightnessOnly;
    }

    private void BrightnessOnlyCheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        UpdateBrightnessOnlyUiState();
        // Visibility and change state always update, but clearing the clocks is skipped during
        // Cancel and settings load.
        if (!_suppressBrightnessOnlyTransitionEffects)
        {
            var brightnessOnlyNow = BrightnessOnlyCheckBox.IsChecked == true;
            // Only a checked-to-unchecked change, tracked through _lastBrightnessOnlyChecked,
            // clears the clock numbers. Checking the box never does.
            if (!brightnessOnlyNow && _lastBrightnessOnlyChecked)
            {
                ClearGroupClockNumbersAfterBrightnessOnlyOff();
            }

            _lastBrightnessOnlyChecked = brightnessOnlyNow;
        }

        UpdateChangeState();
    }

    /// <summary>
    /// When brightness-only is turned off, reset Group Clock Numbers so the user is not left with
    /// legacy hidden flags from a brightness-only session; Apply can then use the new mode cleanly.
    /// </summary>
    private void ClearGroupClockNumbersAfterBrightnessOnlyOff()
    {
        // Clears both the text box and the stored slot, so the old list is not restored from
        // _groups later.
        GroupClockNumbers.Text = string.Empty;
        if (_groups.TryGetValue(_currentGroupLetter, out var slot))
        {
            slot.ClockNumbers = string.Empty;
        }

        RefreshSelectedClockNumbers();
    }

    private static bool TryParseBrightnessPercent(string? raw, out int value)
    {
        // Returns false for empty input as well as invalid input, so callers cannot tell the two
        // apart; TryValidateBrightnessInput handles empty separately.
        value = 0;
        var trimmed = (raw ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }
        if (!int.TryParse(trimmed, out var parsed))
        {
            return false;
        }
        if (parsed is < 0 or > 99)
        {
            return false;
        }
        value = parsed;
        return true;
    }

    private static bool TryValidateBrightnessInput(string? raw)
    {
        var trimmed = (raw ?? string.Empty).Trim();
        // Empty means no value and counts as valid; anything else must parse as 0-99.
        if (trimmed.Length == 0)
        {
            return true;
        }
        return TryParseBrightnessPercent(trimmed, out _);
    }

    /// <summary>When only one field has a value, the other uses the same (0–99).</summary>
    private static bool TryResolveBrightnessPair(
        string? mainRaw,
        string? locationRaw,
        out int mainValue,
        out int locationValue)
    {
        // A field that fails to parse counts as missing. Main "50" with location "" gives 50 and
        // 50. Main "x" with location "30" gives 30 and 30. Two empty fields return false with both
        // at 0.
        var mainOk = TryParseBrightnessPercent(mainRaw, out mainValue);
        var locOk = TryParseBrightnessPercent(locationRaw, out locationValue);
        if (!mainOk && !locOk)
        {
            mainValue = locationValue = 0;
            return false;
        }

        if (!mainOk)
        {
            mainValue = locationValue;
        }

        if (!locOk)
        {
            locationValue = mainValue;
        }

        return true;
    }

    /// <summary>
    /// Brightness-only needs a brightness value and at least one clock marked in the <strong>current</strong> group's Group Clock Numbers.
    /// </summary>
    private bool ValidateBrightnessForTransmit()
    {
        // Outside brightness-only mode there is nothing to check. In that mode the form is read,
        // not the stored group.
        if (BrightnessOnlyCheckBox.IsChecked != true)
        {
            return true;
        }

        if (!TryResolveBrightnessPair(BrightnessPercent.Text, LocationBrightnessPercent.Text, out _, out _))
        {
            ShowStatus("Brightness only: enter main and/or location brightness 0–99.", 2200);
            return false;
        }

        if (!CurrentGroupHasBrightnessOnlyClockSelections(out var err))
        {
            // An empty err means the list was blank or had no clocks marked, so that case gets its
            // own message.
            ShowStatus(
                err.Length > 0
                    ? $"Brightness only: invalid clock list for this group — {err}"
                    : "Brightness only: set Group Clock Numbers for the current group with at least one clock selected.",
                3200);
            return false;
        }

        return true;
    }

    /// <summary>Same checks as <see cref="ValidateBrightnessForTransmit"/> without status messages.</summary>
    private bool ValidateBrightnessForTransmitQuiet()
    {
        if (BrightnessOnlyCheckBox.IsChecked != true)
        {
            return true;
        }

        // Must stay in step with ValidateBrightnessForTransmit, because the two are expected to
        // agree on every input.
        if (!TryResolveBrightnessPair(BrightnessPercent.Text, LocationBrightnessPercent.Text, out _, out _))
        {
            return false;
        }

        return CurrentGroupHasBrightnessOnlyClockSelections(out _);
    }

    /// <summary>Brightness-only uses the clock numbers currently on the form for the current group.</summary>
    private bool CurrentGroupHasBrightnessOnlyClockSelections(out string parseError)
    {
        parseError = string.Empty;
        // Syncs the letter and reads the list from the form, so unapplied edits count.
        SyncCurrentGroupLetterFromUi();
        var raw = CaptureCurrentState().ClockNumbers ?? string.Empty;
        // A blank or whitespace-only list fails with an empty error. A parse failure passes its
        // error out, and a valid list still needs at least one true flag.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var parsed = LegacyParsing.TryParseClockList(raw);
        if (!parsed.Ok)
        {
            parseError = parsed.Error;
            return false;
        }

        return parsed.Flags.Any(f => f);
    }

    private async Task LoadSettingsAsync()
    {
        // Dirty tracking and form-to-group syncing stay off for the whole load. The finally block
        // turns them back on and takes the loaded form as the baseline, even if a step throws.
        _isApplyingSettings = true;
        try
        {
            // Checked before loading so a first launch can be told apart from an existing file.
            var hadPersistedSettings = File.Exists(_settingsFilePath);
            var settings = await _settingsStore.LoadAsync(_settingsFilePath, new AppSettings());
            // Read before migration, because MigrateCatalogIndicesInSettings sets the version to
            // 2. A migrated file is re-saved only if it existed and was older.
            var settingsSchemaBefore = settings.SettingsSchemaVersion;
            // An already active port takes precedence over the persisted name.
            _pendingComPort = _activeComPort ?? LoadPersistedComPortName();
            MigrateCatalogIndicesInSettings(settings);
            if (hadPersistedSettings && settingsSchemaBefore < 2)
            {
                await _settingsStore.SaveAsync(_settingsFilePath, settings);
            }
            UseLocalTimeCheckBox.IsChecked = settings.UseLocalTime;
            LoadInternalToolSettings(settings);
            // Apply without the brightness-only transition side effects.
            _suppressBrightnessOnlyTransitionEffects = true;
            try
            {
                BrightnessOnlyCheckBox.IsChecked = settings.BrightnessOnly;
                _savedBrightnessOnly = settings.BrightnessOnly;
                _lastBrightnessOnlyChecked = settings.BrightnessOnly;
                UpdateBrightnessOnlyUiState();
            }
            finally
            {
                _suppressBrightnessOnlyTransitionEffects = false;
            }

            // The standard map is used when there is no file, or a file without groups. Otherwise
            // stored groups are cloned only for letters already in _groups; unknown letters are
            // ignored, and GroupLetter is forced to the dictionary key.
            var useStandardFirstLaunchClockMap = !hadPersistedSettings ||
                                                 settings.Groups == null ||
                                                 settings.Groups.Count == 0;

            if (useStandardFirstLaunchClockMap)
            {
                ApplyStandardLetterToClockMapToAllGroups();
            }
            else if (settings.Groups != null && settings.Groups.Count > 0)
            {
                foreach (var (letter, cfg) in settings.Groups)
                {
                    if (_groups.ContainsKey(letter) && cfg != null)
                    {
                        _groups[letter] = cfg.Clone();
                        _groups[letter].GroupLetter = letter;
                    }
                }
            }

            foreach (var kv in _groups)
            {
                // Runs for every group after either branch, so each group gets default clock
                // numbers where EnsureDefaultClockNumbersForGroup applies them.
                EnsureDefaultClockNumbersForGroup(kv.Value);
            }

            // " b " becomes "B". A blank or unknown letter falls back to "A".
            var resolvedLetter = string.IsNullOrWhiteSpace(settings.SelectedGroup)
                ? "A"
                : settings.SelectedGroup.Trim().ToUpperInvariant();
            if (!_groups.ContainsKey(resolvedLetter))
            {
                resolvedLetter = "A";
            }

            _currentGroupLetter = resolvedLetter;
            // Set around the combo write so its selection handlers do not treat this as a user's
            // group switch.
            _isSwitchingGroup = true;
            GroupLetter.SelectedItem = resolvedLetter;
            _isSwitchingGroup = false;
            if (_groups.TryGetValue(resolvedLetter, out var groupState))
            {
                ApplyStateToControls(groupState);
                RefreshSelectedClockNumbers();
            }

            // Restore message-board fields. Defensive defaults guard against older settings files
            // that predate this feature — JSON deserialization won't crash but the values may be null.
            MsgBoardMessageText.Text = settings.MessageBoardText ?? string.Empty;
            MsgBoardBoardNumber.Text = string.IsNullOrWhiteSpace(settings.MessageBoardBoardNumber) ? "0" : settings.MessageBoardBoardNumber.Trim();
            var savedPresIdx = settings.MessageBoardPresentationIndex;
            // An out-of-range stored index leaves the combo's current selection untouched.
            if (savedPresIdx >= 0 && savedPresIdx < MessageBoardPresentationLabels.Length)
            {
                MsgBoardPresentation.SelectedIndex = savedPresIdx;
            }

            var ethernet = settings.Ethernet ?? new EthernetSettings();
            var invDoc = await _settingsStore.LoadAsync(_ethernetInventoryPath, new EthernetClockInventoryDocument());
            _ethernetInventoryCatalog.Clear();
            foreach (var kv in invDoc.Modules)
            {
                // Entries with a blank key or a null value are skipped. Keys are normalized, so
                // keys that normalize alike collapse to one entry, and the last one read wins.
                if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null)
                {
                    continue;
                }

                var macKey = NormalizeEthernetMacKey(kv.Key);
                _ethernetInventoryCatalog[macKey] = EthernetClockInventoryMerge.CloneEntry(macKey, kv.Value);
            }

            // A port of zero or below is shown as "9100".
            EthernetListenPortTextBox.Text = ethernet.PublishListenPort > 0 ? ethernet.PublishListenPort.ToString() : "9100";
            // Mutes the token guard while the box is filled programmatically. The persisted copy
            // is read back through GetEthernetWriteToken.
            _suppressEthernetTokenGuard = true;
            try
            {
                EthernetWriteTokenTextBox.Text = ethernet.WriteToken ?? string.Empty;
                _persistedPcEthernetWriteToken = GetEthernetWriteToken();
            }
            finally
            {
                _suppressEthernetTokenGuard = false;
            }

            EthernetShowHiddenCheckBox.IsChecked = ethernet.ShowHiddenModules;
            EthernetBulkApplyCheckBox.IsChecked = ethernet.BulkApplyToVisibleModules;
            EthernetInventorySortComboBox.ItemsSource = EthernetInventorySortModes;
            // The mode is matched ignoring case and stored lowercase; an unknown mode falls back
            // to "sync".
            EthernetInventorySortComboBox.SelectedItem =
                EthernetInventorySortModes.Contains(ethernet.InventorySortMode, StringComparer.OrdinalIgnoreCase)
                    ? ethernet.InventorySortMode.ToLowerInvariant()
                    : "sync";
            _stickySelectedEthernetMacs.Clear();
            // Blank MACs are dropped and the rest trimmed.
            foreach (var mac in ethernet.SelectedModuleMacs.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                _stickySelectedEthernetMacs.Add(mac.Trim());
            }
            _ethernetMetadata.Clear();
            // Keys here are used as stored, not normalized. Null strings become empty.
            foreach (var kv in ethernet.Modules)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null)
                {
                    continue;
                }

                _ethernetMetadata[kv.Key] = new EthernetModuleMetadata
                {
                    FriendlyName = kv.Value.FriendlyName ?? string.Empty,
                    SiteLabel = kv.Value.SiteLabel ?? string.Empty,
                    Hidden = kv.Value.Hidden,
                    WriteToken = kv.Value.WriteToken ?? string.Empty,
                    WriteTokenUpdatedUtc = kv.Value.WriteTokenUpdatedUtc
                };
            }

            // The inventory catalog takes in the legacy settings modules first; metadata and the
            // live registry are then derived from the merged catalog.
            MergeLegacySettingsModulesIntoInventoryCatalog(ethernet);
            SyncAllMetadataFromInventoryCatalog();
            SeedLiveRegistryFromInventoryCatalog();
            await RefreshPresetSelectorAsync();
            _setupTemplates = await _settingsStore.LoadAsync(_setupTemplatesPath, new SetupTemplatesDocument());
            RefreshSetupTemplateCombo();
            _ethernetProfiles = await _settingsStore.LoadAsync(_ethernetProfilesPath, new EthernetConfigProfilesDocument());
            RefreshEthernetConfigProfileCombo();
            // Runs after presets, templates and profiles load, and overwrites the editor fields
            // with the loaded inventory.
            RefreshEthernetInventoryList(overwriteEditorFields: true);
            RefreshPorts();
        }
        finally
        {
            _isApplyingSettings = false;
            SaveAsBaseline();
            UpdateChangeState();
        }
    }

    private void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Timers, the listener and the serial link are stopped before persisting, so no tick or
        // transport callback runs during the save.
        _zuluTimer.Stop();
        _autoSendTimer.Stop();
        StopEthernetListener();
        _serialTransport.Disconnect();
        try
        {
            PersistComPortOnly();
            PersistSettingsSync();
            PersistEthernetInventorySync();
            // The message board list is written only if it changed.
            if (_msgBoardListDirty)
            {
                SaveMessageBoardListFileSync();
            }
        }
        catch (Exception)
        {
            // Still quit if the persist step throws (e.g. disk lock at shutdown).
        }
    }

    /// <summary>
    /// Schema 2: catalog pick-list indices differ from the catalog core lists' loose row
    /// indices (catalog index = loose index + 1). Older app builds stored catalog indices as if they were loose row indices.
    /// </summary>
    private static void MigrateCatalogIndicesInSettings(AppSettings settings)
    {
        // Runs once per file: the version is set to 2 even when there are no groups.
        if (settings.SettingsSchemaVersion >= 2)
        {
            return;
        }

        if (settings.Groups != null)
        {
            foreach (var g in settings.Groups.Values)
            {
                // Shifts each index up one, clamped to the list. A stored 4 becomes 5, and a value
                // already at the last index stays there.
                g.TimeZoneIndex = Math.Clamp(g.TimeZoneIndex + 1, 0, LegacySelectionCatalog.TimeZoneDisplay.Count - 1);
                g.DaylightIndex = Math.Clamp(g.DaylightIndex + 1, 0, LegacySelectionCatalog.DaylightDisplay.Count - 1);
            }
        }

        settings.SettingsSchemaVersion = 2;
    }

    /// <summary>
    /// True only when both of the group's indices name concrete catalog entries rather than
    /// placeholder rows.
    /// </summary>
    private static bool GroupHasConcreteSerialCatalog(GroupConfig g) =>
        LegacySelectionCatalog.HasConcreteTimeZoneAndDaylight(g.TimeZoneIndex, g.DaylightIndex);

    private void SyncCurrentGroupLetterFromUi()
    {
        // Only a single letter is accepted, and it is uppercased: "c" becomes "C". An empty value,
        // "AB" or a digit leaves _currentGroupLetter unchanged.
        var fromCombo = GroupLetter.SelectedItem?.ToString()?.Trim();
        if (string.IsNullOrEmpty(fromCombo) || fromCombo.Length != 1 || !char.IsLetter(fromCombo[0]))
        {
            return;
        }

        _currentGroupLetter = char.ToUpperInvariant(fromCombo[0]).ToString();
    }

    /// <summary>
    /// Uses the same capture as <c>Apply</c> for the group whose form is on screen,
    /// and the stored group entry for other groups.
    /// </summary>
    private GroupConfig GetEffectiveGroupConfigForSerial(string letter)
    {
        // Matches ignoring case, so "a" selects the on-screen group, captured with its unapplied
        // edits. Other letters return the stored object itself, not a copy; an unknown letter gets
        // a new default GroupConfig.
        if (letter.Equals(_currentGroupLetter, StringComparison.OrdinalIgnoreCase))
        {
            return CaptureCurrentState();
        }

        return _groups.TryGetValue(letter, out var g) ? g : new GroupConfig();
    }
}
