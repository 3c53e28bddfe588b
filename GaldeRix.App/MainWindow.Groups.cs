/*
 * Manages the 26 group slots A to Z held in _groups: it builds them with the default
 * letter-to-clock mapping, handles the group combo box selection change, and checks clock numbers
 * against other groups. Clock lists are parsed with LegacyParsing.TryParseClockList, whose Flags
 * array is indexed directly by clock number. A group switch is refused while Brightness only is
 * checked or ShouldBlockGroupSwitch reports pending edits. In that case the old letter is put
 * back, and _isSwitchingGroup makes the nested selection event that this raises return at once.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clears and rebuilds all 26 groups. Index i gets letter 'A'+i and clock list i+1, so index 2
    /// becomes group C with clock "3". Every other field starts at zero, empty, "00:00:00" or
    /// DefaultBrightnessPercent.
    /// </summary>
    private void InitializeGroups()
    {
        _groups.Clear();
        for (var i = 0; i < 26; i++)
        {
            var letter = ((char)('A' + i)).ToString();
            _groups[letter] = new GroupConfig
            {
                GroupLetter = letter,
                ClockNumbers = (i + 1).ToString(),
                PresetNumber = 0,
                PresetName = string.Empty,
                TimeZoneIndex = 0,
                DaylightIndex = 0,
                TextDisplay = string.Empty,
                Duration = "00:00:00",
                BrightnessPercent = DefaultBrightnessPercent,
                LocationBrightnessPercent = DefaultBrightnessPercent
            };
        }
    }
    /// <summary>
    /// Resets only the letter and clock list, and only for letters already in _groups. Presets,
    /// brightness and the other settings are kept.
    /// </summary>
    private void ApplyStandardLetterToClockMapToAllGroups()
    {
        for (var i = 0; i < 26; i++)
        {
            var letter = ((char)('A' + i)).ToString();
            if (_groups.TryGetValue(letter, out var g))
            {
                g.GroupLetter = letter;
                g.ClockNumbers = (i + 1).ToString();
            }
        }
    }
    private async void GroupLetter_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Writing GroupLetter.SelectedItem below fires this handler again, and this flag makes
        // that nested call do nothing.
        if (_isSwitchingGroup)
        {
            return;
        }

        var newLetter = TryGetSelectedGroupLetter(sender, e);
        if (newLetter is null || newLetter.Equals(_currentGroupLetter, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // While Brightness only is checked, the group is pinned: the selection snaps back and a
        // message is shown.
        if (BrightnessOnlyCheckBox.IsChecked == true)
        {
            _isSwitchingGroup = true;
            GroupLetter.SelectedItem = _currentGroupLetter; // Restore so user sees the letter is controlled by Brightness only.
            _isSwitchingGroup = false;
            UpdateChangeState();
            await ShowInfoAsync("Cannot switch group", "You must unselect Brightness only to move to a different group.");
            return;
        }

        // Change state is refreshed first so ShouldBlockGroupSwitch judges the edits as they stand
        // now.
        UpdateChangeState();
        if (ShouldBlockGroupSwitch())
        {
            _isSwitchingGroup = true;
            GroupLetter.SelectedItem = _currentGroupLetter;
            _isSwitchingGroup = false;
            StatusText.Text = "Apply change or Cancel group and clock number edits before switching groups.";
            UpdateChangeState();
            return;
        }

        // The new letter is committed only after both guards pass. The default clock, the controls
        // and the selected clocks are then loaded in that order, and the baseline is taken last,
        // once the controls show the new group.
        _currentGroupLetter = newLetter;
        _lastDisplayedTarget = null;
        if (_groups.TryGetValue(_currentGroupLetter, out var next))
        {
            EnsureDefaultClockNumbersForGroup(next);
            ApplyStateToControls(next, true);
            RefreshSelectedClockNumbers();
            SaveAsBaseline();
            StatusText.Text = $"Loaded Group {_currentGroupLetter}.";
        }
    }

    /// <summary>
    /// Prefers the first added item that normalizes to a single letter, then falls back to the
    /// combo box's current item. Otherwise it returns null.
    /// </summary>
    private static string TryGetSelectedGroupLetter(object? sender, SelectionChangedEventArgs e)
    {
        foreach (var item in e.AddedItems)
        {
            var normalized = NormalizeGroupLetterToken(item?.ToString());
            if (normalized is not null)
            {
                return normalized;
            }
        }

        if (sender is ComboBox cb)
        {
            return NormalizeGroupLetterToken(cb.SelectedItem?.ToString());
        }

        return null;
    }

    /// <summary>
    /// Accepts exactly one letter after trimming and upper-cases it: " b " becomes "B", while "AB",
    /// "1" or null give null.
    /// </summary>
    private static string NormalizeGroupLetterToken(string raw)
    {
        var t = raw?.Trim();
        if (string.IsNullOrEmpty(t) || t.Length != 1 || !char.IsLetter(t[0]))
        {
            return null;
        }

        return char.ToUpperInvariant(t[0]).ToString();
    }
    /// <summary>
    /// Gives an empty group its letter's default clock. It returns unchanged when the list fails to
    /// parse, already marks a clock, the letter is outside A to Z, the default falls outside
    /// LegacyParsing's range, or another group already uses that number.
    /// </summary>
    private void EnsureDefaultClockNumbersForGroup(GroupConfig group)
    {
        var parsed = LegacyParsing.TryParseClockList(group.ClockNumbers?.Trim() ?? string.Empty);
        if (!parsed.Ok)
        {
            return;
        }

        // If a group already has configured clocks, never override it.
        if (parsed.Flags.Any(flag => flag))
        {
            return;
        }

        var letterToken = group.GroupLetter?.Trim();
        if (string.IsNullOrEmpty(letterToken))
        {
            return;
        }

        var letter = char.ToUpperInvariant(letterToken[0]);
        if (letter < 'A' || letter > 'Z')
        {
            return;
        }

        // For example, 'D' - 'A' + 1 gives clock 4.
        var defaultClockNumber = letter - 'A' + 1; // A->1, B->2, ... Z->26
        if (defaultClockNumber is < LegacyParsing.MinClockNumber or > LegacyParsing.MaxClockNumber)
        {
            return;
        }

        if (IsClockNumberUsedInOtherGroup(group.GroupLetter ?? string.Empty, defaultClockNumber))
        {
            return;
        }

        group.ClockNumbers = defaultClockNumber.ToString();
    }

    /// <summary>
    /// Skips the named group ignoring case, as well as groups whose list fails to parse. The bounds
    /// check keeps a clock number beyond a shorter Flags array from throwing.
    /// </summary>
    private bool IsClockNumberUsedInOtherGroup(string groupLetter, int clockNumber)
    {
        foreach (var entry in _groups)
        {
            if (entry.Key.Equals(groupLetter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var parsed = LegacyParsing.TryParseClockList(entry.Value.ClockNumbers ?? string.Empty);
            if (parsed.Ok &&
                clockNumber >= 0 &&
                clockNumber < parsed.Flags.Length &&
                parsed.Flags[clockNumber])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects the selected clock indexes into a set, then lists every other group whose parsed
    /// clocks share at least one of them. For example, if flag 3 is selected and group B's list
    /// marks clock 3, then B is returned. Groups that fail to parse are skipped, and the order
    /// follows _groups.
    /// </summary>
    private List<string> FindConflictingGroups(string currentGroupLetter, bool[] selectedFlags)
    {
        var selected = selectedFlags
            .Select((isSelected, idx) => new { isSelected, idx })
            .Where(x => x.isSelected)
            .Select(x => x.idx)
            .ToHashSet();

        var conflicts = new List<string>();
        foreach (var entry in _groups)
        {
            if (entry.Key.Equals(currentGroupLetter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var parsed = LegacyParsing.TryParseClockList(entry.Value.ClockNumbers ?? string.Empty);
            if (!parsed.Ok)
            {
                continue;
            }

            if (parsed.Flags.Select((isSelected, idx) => new { isSelected, idx })
                .Any(x => x.isSelected && selected.Contains(x.idx)))
            {
                conflicts.Add(entry.Key);
            }
        }

        return conflicts;
    }
}
