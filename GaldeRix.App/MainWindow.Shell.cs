/*
 * Drives the preset quick selector. _presetOptions holds the loaded presets behind an ignore-group
 * placeholder, and _filteredPresetOptions is the filtered view bound to PresetQuickSelect.
 * Reloading refills the full list, rebuilds the filtered view, then matches the current time zone,
 * daylight and text display against a preset. _isUpdatingPresetSelector is raised around
 * programmatic selection changes and makes RefreshPresetAssociationUi return early while set.
 * Presets are identified by number plus case-insensitive name, and display text is capped at
 * LegacyParsing.MaxTextDisplayLength. A status helper lets a message hold the status line for a
 * set time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;
using AppThemeVariant = Avalonia.Styling.ThemeVariant;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    private static IReadOnlyList<string> GetComboItems(ComboBox comboBox)
    {
        // Reads ItemsSource when it is set, otherwise Items, and turns each item into its ToString
        // text with null as empty.
        if (comboBox.ItemsSource is { } source)
        {
            return source.Cast<object>().Select(x => x?.ToString() ?? string.Empty).ToArray();
        }

        return comboBox.Items.Cast<object>().Select(x => x?.ToString() ?? string.Empty).ToArray();
    }

    /// <summary>
    /// Trims the name and caps it at LegacyParsing.MaxTextDisplayLength characters. A longer name
    /// keeps only its leading characters, and null yields an empty string.
    /// </summary>
    private static string BuildPresetTextDisplay(string presetName)
    {
        var normalized = (presetName ?? string.Empty).Trim();
        return normalized.Length <= LegacyParsing.MaxTextDisplayLength ? normalized : normalized[..LegacyParsing.MaxTextDisplayLength];
    }

    private async Task RefreshPresetSelectorAsync()
    {
        // The time zone and daylight item counts are handed to the loader along with the file
        // path.
        var presets = await _presetFileStore.LoadAsync(
            _presetFilePath,
            TimeZone.ItemCount,
            Daylight.ItemCount);

        _presetOptions.Clear();
        // The ignore-group placeholder always sits first. Loaded presets follow, sorted by number
        // and then by name ignoring case.
        _presetOptions.Add(CreateIgnoreGroupPreset());
        _presetOptions.AddRange(presets
            .OrderBy(x => x.PresetNumber)
            .ThenBy(x => x.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase));

        // The selector is rebuilt before the association is recomputed, because that step looks up
        // indexes in the new filtered list.
        RefreshPresetSelector();
        RefreshPresetAssociationUi();
    }

    private void RefreshPresetSelector(bool preserveQuickSelection = true)
    {
        // The previous pick is captured before the filtered list is cleared, since
        // TryGetSelectedPreset reads that list.
        var current = preserveQuickSelection ? TryGetSelectedPreset() : null;
        var search = PresetSearchTextBox.Text?.Trim() ?? string.Empty;
        var enumerable = _presetOptions.Where(x => PresetFilter.MatchesMainWindowQuickList(x, search));
        if (search.Length > 0)
            enumerable = PresetFilter.OrderSearchMatches(enumerable, search);

        var list = enumerable.ToList();

        // The flag stays raised for the whole rebuild and is cleared in finally even if something
        // throws.
        _isUpdatingPresetSelector = true;
        try
        {
            // Any selection is dropped before the view is refilled, and an empty result also
            // closes the dropdown.
            PresetQuickSelect.SelectedItem = null;
            PresetQuickSelect.SelectedIndex = -1;
            if (list.Count == 0)
                PresetQuickSelect.IsDropDownOpen = false;

            _filteredPresetOptions.Clear();
            foreach (var p in list)
                _filteredPresetOptions.Add(p);
            // While the dropdown or filter popup is open, a spacer entry takes index 0 and shifts
            // every preset down by one. Restore indexes are searched in this same list, so they
            // account for the shift.
            if (IsPresetDropdownSearchVisible())
                _filteredPresetOptions.Insert(0, PresetDropdownSearchSpacer);

            // ItemsSource is reassigned only when the combo box is not already bound to this
            // collection.
            if (!ReferenceEquals(PresetQuickSelect.ItemsSource, _filteredPresetOptions))
                PresetQuickSelect.ItemsSource = _filteredPresetOptions;

            int restoreIndex;
            // With a search active, the previous preset is reselected only if it survived the
            // filter and is not the spacer; otherwise nothing is selected.
            if (PresetSearchFiltersList())
            {
                restoreIndex = current is not null
                    ? FindFilteredPresetIndex(current.PresetNumber, current.Name ?? string.Empty)
                    : -1;
                if (restoreIndex >= 0 && restoreIndex < _filteredPresetOptions.Count
                    && !_filteredPresetOptions[restoreIndex].IsPresetListSpacer)
                {
                    var match = _filteredPresetOptions[restoreIndex];
                    PresetQuickSelect.SelectedItem = match;
                    PresetQuickSelect.SelectedIndex = restoreIndex;
                }
                else
                {
                    PresetQuickSelect.SelectedItem = null;
                    PresetQuickSelect.SelectedIndex = -1;
                }

                return;
            }

            // Without a search the same restore applies. An index that lands on the spacer leaves
            // the selection cleared from earlier in the rebuild.
            restoreIndex = current is not null
                ? FindFilteredPresetIndex(current.PresetNumber, current.Name ?? string.Empty)
                : -1;

            if (restoreIndex >= 0 && restoreIndex < _filteredPresetOptions.Count)
            {
                var chosen = _filteredPresetOptions[restoreIndex];
                if (!chosen.IsPresetListSpacer)
                {
                    PresetQuickSelect.SelectedItem = chosen;
                    PresetQuickSelect.SelectedIndex = restoreIndex;
                }
            }
            else
            {
                PresetQuickSelect.SelectedItem = null;
                PresetQuickSelect.SelectedIndex = -1;
            }
        }
        finally
        {
            _isUpdatingPresetSelector = false;
        }
    }

    private bool IsPresetDropdownSearchVisible() =>
        PresetQuickSelect.IsDropDownOpen
        || (PresetFilterPopup?.IsOpen ?? false);

    private int FindFilteredPresetIndex(int presetNumber, string presetName)
    {
        return FindFilteredPresetIndex(_filteredPresetOptions, presetNumber, presetName);
    }

    /// <summary>
    /// A linear scan returns the first entry with the same number and a name that matches ignoring
    /// case, or -1.
    /// </summary>
    private static int FindFilteredPresetIndex(IList<PresetEntry> list, int presetNumber, string presetName)
    {
        for (var i = 0; i < list.Count; i++)
        {
            var candidate = list[i];
            if (candidate.PresetNumber == presetNumber &&
                string.Equals(candidate.Name, presetName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private PresetEntry TryGetSelectedPreset()
    {
        // A selected item counts only if it is a real preset still in the filtered list. Otherwise
        // SelectedIndex is used, and null comes back when that index is out of range.
        if (PresetQuickSelect.SelectedItem is PresetEntry byItem &&
            !byItem.IsPresetListSpacer &&
            _filteredPresetOptions.Contains(byItem))
        {
            return byItem;
        }

        var i = PresetQuickSelect.SelectedIndex;
        return i < 0 || i >= _filteredPresetOptions.Count ? null : _filteredPresetOptions[i];
    }

    private void SelectPresetInQuickSelector(int presetNumber, string presetName)
    {
        if (_presetOptions.Count == 0)
        {
            return;
        }

        PresetEntry target;
        // A negative number selects the ignore-group placeholder. Otherwise the number and name
        // must match in the full list and then be found again in the filtered view; if either step
        // fails, the selection is cleared.
        if (presetNumber < 0)
        {
            target = _presetOptions.FirstOrDefault(x => x.IsIgnoreGroupPlaceholder);
        }
        else
        {
            target = _presetOptions.FirstOrDefault(x =>
                x.PresetNumber == presetNumber &&
                string.Equals(x.Name, presetName, StringComparison.OrdinalIgnoreCase));
        }

        if (target is null)
        {
            ClearPresetQuickSelection();
            return;
        }

        var filteredIndex = FindFilteredPresetIndex(target.PresetNumber, target.Name ?? string.Empty);
        if (filteredIndex < 0)
        {
            ClearPresetQuickSelection();
            return;
        }

        _isUpdatingPresetSelector = true;
        try
        {
            PresetQuickSelect.SelectedItem = _filteredPresetOptions[filteredIndex];
            PresetQuickSelect.SelectedIndex = filteredIndex;
        }
        finally
        {
            _isUpdatingPresetSelector = false;
        }
    }

    private static string NormalizePresetText(string text) => (text ?? string.Empty).Trim();

    /// <summary>
    /// Non-blank saved text wins; otherwise the text comes from the name. Both are capped at the
    /// same LegacyParsing.MaxTextDisplayLength characters.
    /// </summary>
    private static string ResolvePresetDisplayText(PresetEntry preset)
    {
        // Saved text that is non-blank after trimming wins. If MaxTextDisplayLength were 8, a
        // 12-character saved text would keep only its first 8 characters.
        var savedText = NormalizePresetText(preset.TextDisplay);
        if (savedText.Length > 0)
        {
            return savedText.Length <= LegacyParsing.MaxTextDisplayLength
                ? savedText
                : savedText[..LegacyParsing.MaxTextDisplayLength];
        }

        return BuildPresetTextDisplay(preset.Name ?? string.Empty);
    }

    /// <summary>
    /// Returns the first preset, placeholder included, whose time zone and daylight indexes match
    /// and whose resolved display text equals the trimmed text ignoring case.
    /// </summary>
    private PresetEntry FindPresetByState(int timeZoneIndex, int daylightIndex, string textDisplay)
    {
        var normalized = NormalizePresetText(textDisplay);
        return _presetOptions.FirstOrDefault(p =>
            p.TimeZoneIndex == timeZoneIndex &&
            p.DaylightIndex == daylightIndex &&
            string.Equals(ResolvePresetDisplayText(p), normalized, StringComparison.OrdinalIgnoreCase));
    }

    private void ClearPresetQuickSelection()
    {
        _isUpdatingPresetSelector = true;
        PresetQuickSelect.SelectedItem = null;
        PresetQuickSelect.SelectedIndex = -1;
        _isUpdatingPresetSelector = false;
    }

    /// <summary>
    /// Whitespace-only search text does not count as filtering.
    /// </summary>
    private bool PresetSearchFiltersList() =>
        !string.IsNullOrWhiteSpace(PresetSearchTextBox.Text?.Trim());

    private void RefreshPresetAssociationUi()
    {
        // Nothing is done during a programmatic selector update or before any options are loaded.
        if (_isUpdatingPresetSelector || _presetOptions.Count == 0)
        {
            return;
        }

        var timeZoneIndex = TimeZone.SelectedIndex;
        var daylightIndex = Daylight.SelectedIndex;
        var textDisplay = NormalizePresetText(TextDisplay.Text);
        var canAddPreset = LegacySelectionCatalog.HasConcreteTimeZoneAndDaylight(
            timeZoneIndex, daylightIndex);

        // While a search filters the list, the selection is left alone and only the add button's
        // visibility follows the time zone and daylight choice.
        if (PresetSearchFiltersList())
        {
            AddPresetButton.IsVisible = canAddPreset;
            return;
        }

        // A matching preset is selected and the add button hidden. With no match the selection is
        // cleared, and adding is offered only for a concrete time zone and daylight pair.
        var matchedPreset = FindPresetByState(timeZoneIndex, daylightIndex, textDisplay);
        if (matchedPreset is not null)
        {
            SelectPresetInQuickSelector(matchedPreset.PresetNumber, matchedPreset.Name ?? string.Empty);
            AddPresetButton.IsVisible = false;
            return;
        }

        ClearPresetQuickSelection();
        AddPresetButton.IsVisible = canAddPreset;
    }

    private void ShowStatus(string message, int holdMs = 0, bool overrideHold = true)
    {
        var now = DateTime.UtcNow;
        // A call with overrideHold false is dropped while an earlier hold is still running.
        if (!overrideHold && now < _statusHoldUntilUtc)
        {
            return;
        }

        StatusText.Text = message;
        // A positive holdMs starts a new hold, so 3000 keeps this message for three seconds
        // against non-overriding calls. Zero ends any hold by setting DateTime.MinValue.
        _statusHoldUntilUtc = holdMs > 0 ? now.AddMilliseconds(holdMs) : DateTime.MinValue;
    }
}
