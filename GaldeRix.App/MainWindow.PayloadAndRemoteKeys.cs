/*
 * Builds the serial payload for one group and clock, and handles remote-key presses that are
 * queued per clock and then sent right away. F-key presses are mapped to a key byte, which
 * QueueIrcForDisplayedClock stores in _pendingIrcByTarget under a "group:clock" key.
 * TrySendRemoteKeyImmediatelyAsync then rebuilds _sendTargets, picks the locked target and calls
 * BuildPayload, which removes the queued key through ResolveAndConsumeIrcKey so the key goes into
 * one payload only. The remote-key paths share the _inMfgMode, _sendingNow, _lastDisplayedTarget
 * and _sendCursor fields. Leaving manufacturing mode clears every queued key, and modal dialogs
 * collect confirmation before risky keys are sent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The result depends on whether a remote key is queued for this clock, then on the
    /// brightness-only box, then on timeOnly, checked in that order. A negative parsed duration is
    /// clamped to 0. With timeOnly true and no queued key, the address byte is 0; otherwise it is
    /// the clock address. For example, clock 3 with timeOnly and no key gives address 0, and the
    /// same call with key 0xEC queued gives address 3.
    /// </summary>
    private byte[] BuildPayload(string groupLetter, byte targetClockAddress, bool timeOnly)
    {
        var state = GetStateForTransmission(groupLetter);
        var duration = LegacyParsing.TimeStringToSeconds(state.Duration);
        if (duration < 0)
        {
            duration = 0;
        }

        // This removes the queued key from the map, so a second BuildPayload call for the same
        // clock gets 0. It must run before the address is chosen, because the address depends on
        // it.
        var ircKey = ResolveAndConsumeIrcKey(groupLetter, targetClockAddress);
        var addressByte = timeOnly && ircKey == 0 ? (byte)0 : targetClockAddress;
        var brightnessOnly = BrightnessOnlyCheckBox.IsChecked == true;
        int brightnessSeg;
        int brightnessAlpha;
        bool brightnessResolved;
        // Brightness-only mode reads the live text boxes, so unsaved edits are sent. Other modes
        // read the saved or captured group state.
        if (brightnessOnly)
        {
            brightnessResolved = TryResolveBrightnessPair(
                BrightnessPercent.Text?.Trim(),
                LocationBrightnessPercent.Text?.Trim(),
                out brightnessSeg,
                out brightnessAlpha);
        }
        else
        {
            brightnessResolved = TryResolveBrightnessPair(
                state.BrightnessPercent,
                state.LocationBrightnessPercent,
                out brightnessSeg,
                out brightnessAlpha);
        }

        // This is false in brightness-only mode because that branch writes brightness on its own.
        // The time branches then add a brightness subpacket only when the pair resolved.
        var includeBrightness = !brightnessOnly && brightnessResolved;

        var snapshot = new ClockTransmissionSnapshot
        {
            UtcTime = UseLocalTimeCheckBox.IsChecked == true ? DateTime.Now : DateTime.UtcNow,
            DurationSeconds = (int)duration,
            IrcKey = ircKey
        };

        // A queued remote key takes priority over the other branches. The zone, DST and text are
        // blanked, and no brightness is written.
        if (ircKey != 0)
        {
            snapshot.WeldavikFlags = 0b0001_1111;
            snapshot.ZoneCode = 0;
            snapshot.DstCode = 0;
            snapshot.TextDisplay = string.Empty;
        }
        else if (brightnessOnly)
        {
            // Brightness-only packet: set location brightness state only.
            snapshot.WeldavikFlags = 0b0011_1111;
            snapshot.ZoneCode = 0;
            snapshot.DstCode = 0;
            snapshot.TextDisplay = string.Empty;
            snapshot.WriteBrightness = true;
            snapshot.BrightnessSeg = (byte)brightnessSeg;
            snapshot.BrightnessAlpha = (byte)brightnessAlpha;
        }
        else if (timeOnly && ircKey == 0)
        {
            // Time+location by default; only add brightness subpacket when the brightness pair resolves.
            snapshot.WeldavikFlags = 0b0001_1111;
            // Zone and DST codes come from the group's list indexes, not from the raw text.
            snapshot.ZoneCode = LegacySelectionCatalog.ResolveTimeZoneCode(state.TimeZoneIndex);
            snapshot.DstCode = LegacySelectionCatalog.ResolveDaylightCode(state.DaylightIndex);
            snapshot.TextDisplay = state.TextDisplay;
            if (includeBrightness)
            {
                snapshot.WeldavikFlags |= 0b0010_0000;
                snapshot.WriteBrightness = true;
                snapshot.BrightnessSeg = (byte)brightnessSeg;
                snapshot.BrightnessAlpha = (byte)brightnessAlpha;
            }
        }
        else
        {
            snapshot.ZoneCode = LegacySelectionCatalog.ResolveTimeZoneCode(state.TimeZoneIndex);
            snapshot.DstCode = LegacySelectionCatalog.ResolveDaylightCode(state.DaylightIndex);
            snapshot.TextDisplay = state.TextDisplay;
            if (includeBrightness)
            {
                // This is assigned, not ORed. Without brightness, WeldavikFlags keeps the
                // snapshot's default value.
                snapshot.WeldavikFlags = 0b0010_0000;
                snapshot.WriteBrightness = true;
                snapshot.BrightnessSeg = (byte)brightnessSeg;
                snapshot.BrightnessAlpha = (byte)brightnessAlpha;
            }
        }

        // This bit is applied after the branches and only to remote-key packets in manufacturing
        // mode. Combined with 0b0001_1111 it gives 0b0101_1111.
        if (_inMfgMode && ircKey != 0)
        {
            snapshot.WeldavikFlags |= 0b0100_0000;
        }

        return WeldavikBlockBuilder.BuildTimeBlock(addressByte, snapshot);
    }

    /// <summary>
    /// For the group shown in the UI, the live controls are captured so unsaved edits are sent.
    /// Other groups come from _groups, and an unknown letter gets a new default GroupConfig instead
    /// of null. The current-group check ignores case.
    /// </summary>
    private GroupConfig GetStateForTransmission(string groupLetter)
    {
        if (groupLetter.Equals(_currentGroupLetter, StringComparison.OrdinalIgnoreCase))
        {
            return CaptureCurrentState();
        }

        return _groups.TryGetValue(groupLetter, out var state)
            ? state
            : new GroupConfig();
    }

    private bool IsSendingTimeOnlyAddressing()
    {
        return SendTimeOnlyCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Time-only addressing reaches the wire only when its box is checked and brightness-only is
    /// off. Brightness-only packets therefore keep the clock's own address.
    /// </summary>
    private bool UseTimeOnlyAddressingForWire()
    {
        if (!IsSendingTimeOnlyAddressing())
        {
            return false;
        }

        return BrightnessOnlyCheckBox.IsChecked != true;
    }

    /// <summary>Human-readable wire target summary.</summary>
    private static string FormatSendTargetSummary(IReadOnlyList<TransmissionTarget> targets)
    {
        // An empty list gives an empty string. Targets A:3, A:1 and A:2 form one group and give
        // "group A, clocks 1–3". Letters are grouped ignoring case, so "a" and "A" merge, and two
        // or more groups give only the group and target counts.
        if (targets.Count == 0)
        {
            return string.Empty;
        }

        var byGroup = targets.GroupBy(t => t.GroupLetter, StringComparer.OrdinalIgnoreCase).ToList();
        if (byGroup.Count == 1)
        {
            var group = byGroup[0].Key;
            var clocks = byGroup[0].Select(t => t.ClockNumber).Distinct().OrderBy(x => x).ToList();
            return $"group {group}, {FormatClockListPhrase(clocks)}";
        }

        return $"{byGroup.Count} groups, {targets.Count} clocks total";
    }

    /// <summary>
    /// The input must be sorted and distinct, because the range check only compares neighbours.
    /// [4,5,6] gives "clocks 4–6" and [1,3,4] gives "clocks 1, 3, 4".
    /// </summary>
    private static string FormatClockListPhrase(List<int> sortedDistinct)
    {
        if (sortedDistinct.Count == 0)
        {
            return "no clocks";
        }

        if (sortedDistinct.Count == 1)
        {
            return $"clock {sortedDistinct[0]}";
        }

        var isConsecutive = true;
        for (var i = 1; i < sortedDistinct.Count; i++)
        {
            if (sortedDistinct[i] != sortedDistinct[i - 1] + 1)
            {
                isConsecutive = false;
                break;
            }
        }

        if (isConsecutive)
        {
            return $"clocks {sortedDistinct[0]}–{sortedDistinct[^1]}";
        }

        return "clocks " + string.Join(", ", sortedDistinct);
    }

    private TransmissionTarget? GetTimeOnlyTarget()
    {
        // The last displayed target is used only when it belongs to the current group, so a target
        // left over from another group is ignored.
        if (_lastDisplayedTarget is not null &&
            _lastDisplayedTarget.GroupLetter.Equals(_currentGroupLetter, StringComparison.OrdinalIgnoreCase))
        {
            return _lastDisplayedTarget;
        }

        // Fallback to the first selected clock in current group if send cycle hasn't produced output yet.
        var state = GetEffectiveGroupConfigForSerial(_currentGroupLetter);
        // A null clock list is parsed as an empty string. A failed parse skips straight to the
        // group's first target.
        var parsed = LegacyParsing.TryParseClockList(state.ClockNumbers ?? string.Empty);
        if (parsed.Ok)
        {
            // The clock number is the index in Flags. If nothing is selected, FirstOrDefault
            // returns the default tuple with selected false, and the code falls through to the
            // group's first target.
            var selected = parsed.Flags.Select((selected, idx) => (selected, idx)).FirstOrDefault(x => x.selected);
            if (selected.selected)
            {
                return new TransmissionTarget
                {
                    GroupLetter = _currentGroupLetter,
                    ClockNumber = selected.idx
                };
            }
        }

        return BuildFirstTargetForGroupLetter(_currentGroupLetter);
    }

    /// <summary>
    /// The group letter is synced from the UI first so the comparisons below use what the user now
    /// sees. The fallbacks run in order: the last displayed target, the first entry of the rebuilt
    /// _sendTargets for this group, then BuildFirstTargetForGroupLetter.
    /// </summary>
    private TransmissionTarget? GetMfgLockedTarget()
    {
        SyncCurrentGroupLetterFromUi();
        if (_lastDisplayedTarget is not null &&
            _lastDisplayedTarget.GroupLetter.Equals(_currentGroupLetter, StringComparison.OrdinalIgnoreCase))
        {
            return _lastDisplayedTarget;
        }

        var first = _sendTargets.FirstOrDefault(x => x.GroupLetter.Equals(_currentGroupLetter, StringComparison.OrdinalIgnoreCase));
        if (first is not null)
        {
            return first;
        }

        return BuildFirstTargetForGroupLetter(_currentGroupLetter);
    }

    private void RebuildSendTargets()
    {
        SyncCurrentGroupLetterFromUi();
        var brightnessOnly = BrightnessOnlyCheckBox.IsChecked == true;

        // In brightness-only mode only the current group is sent. Otherwise every configured group
        // is included, ordered by letter ignoring case.
        IEnumerable<string> groupLettersOrdered = brightnessOnly
            ? new[] { _currentGroupLetter }
            : _groups.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

        var wireTargets = SerialSendTargetBuilder.Build(
            groupLettersOrdered,
            letter => GetEffectiveGroupConfigForSerial(letter),
            brightnessOnly,
            GroupHasConcreteSerialCatalog);
        _sendTargets = wireTargets
            .Select(x => new TransmissionTarget { GroupLetter = x.GroupLetter, ClockNumber = x.ClockNumber })
            .ToList();

        // If the list shrank under the cursor, the cursor is reset to -1. For example, cursor 5
        // with 3 targets becomes -1.
        if (_sendCursor >= _sendTargets.Count)
        {
            _sendCursor = -1;
        }
    }

    /// <summary>
    /// The index into Flags is the clock address, so flags [false, true, true] give _selectedClocks
    /// [1, 2]. An unparsable list clears the selection.
    /// </summary>
    private void RefreshSelectedClockNumbers()
    {
        var parsed = LegacyParsing.TryParseClockList(GroupClockNumbers.Text ?? string.Empty);
        if (!parsed.Ok)
        {
            _selectedClocks = [];
            return;
        }

        _selectedClocks = parsed.Flags
            .Select((selected, address) => new { selected, address })
            .Where(x => x.selected)
            .Select(x => x.address)
            .ToList();
    }

    /// <summary>
    /// F5, F6 and F7 without modifiers queue register keys and need no manufacturing mode. F9
    /// without modifiers and Shift+F8 need manufacturing mode and may open the password dialog.
    /// Other keys return unhandled. Handled is set before any await so the key is not processed
    /// further.
    /// </summary>
    private async void MainWindow_KeyDownAsync(object? sender, KeyEventArgs e)
    {
        byte? immediateKey = null;
        if (e.Key == Key.F5 && e.KeyModifiers == KeyModifiers.None)
        {
            immediateKey = 0xEC;
        }
        if (e.Key == Key.F6 && e.KeyModifiers == KeyModifiers.None)
        {
            immediateKey = 0xAC;
        }
        if (e.Key == Key.F7 && e.KeyModifiers == KeyModifiers.None)
        {
            immediateKey = 0x9C;
        }

        if (immediateKey is not null)
        {
            e.Handled = true;
            await QueueRegisterRemoteKeyAsync(immediateKey.Value);
            return;
        }

        byte? mfgKey = null;
        if (e.Key == Key.F9 && e.KeyModifiers == KeyModifiers.None)
        {
            mfgKey = 0x4E;
        }
        if (e.Key == Key.F8 && e.KeyModifiers == KeyModifiers.Shift)
        {
            mfgKey = 0xDC;
        }

        if (mfgKey is null)
        {
            return;
        }

        e.Handled = true;

        if (!await EnsureMfgModeAsync())
        {
            return;
        }

        await QueueMfgRemoteKeyAsync(mfgKey.Value);
    }

    private async Task QueueRegisterRemoteKeyAsync(byte key)
    {
        // The connection is checked before queuing, so nothing is left pending while the port is
        // closed.
        if (!_serialTransport.IsConnected)
        {
            ShowStatus("Connect COM port before using register remote keys.", 2200, overrideHold: true);
            return;
        }

        if (!QueueIrcForDisplayedClock(key))
        {
            return;
        }

        await TrySendRemoteKeyImmediatelyAsync();
    }

    private async Task QueueMfgRemoteKeyAsync(byte key)
    {
        // Only the Shift+F8 byte asks for confirmation. This happens before the connection check,
        // so a cancel leaves nothing queued.
        if (key == 0xDC)
        {
            var confirm = await ShowConfirmAsync(
                "WELDAVIK ZenneVel Factory Reset",
                "Reset Clock(s) to Factory Defaults\nARE YOU SURE?");
            if (!confirm)
            {
                ShowStatus("Factory reset canceled.", 1000, overrideHold: true);
                return;
            }
        }

        if (!_serialTransport.IsConnected)
        {
            ShowStatus("Connect COM port before using MFG remote keys.", 2200, overrideHold: true);
            return;
        }

        if (!QueueIrcForDisplayedClock(key))
        {
            return;
        }

        await TrySendRemoteKeyImmediatelyAsync();
    }

    private async Task TrySendRemoteKeyImmediatelyAsync()
    {
        // If the port is closed or another send is running, this returns with the key still in
        // _pendingIrcByTarget.
        if (!_serialTransport.IsConnected || _sendingNow)
        {
            return;
        }

        // The target is chosen the same way as in QueueIrcForDisplayedClock, so the lookup key
        // matches the one just queued. If the target changed in between, ContainsKey fails and
        // nothing is sent.
        RebuildSendTargets();
        var target = GetMfgLockedTarget();
        if (target is null)
        {
            return;
        }

        var key = BuildTargetKey(target.GroupLetter, target.ClockNumber);
        if (!_pendingIrcByTarget.ContainsKey(key))
        {
            return;
        }

        try
        {
            // The flag is set inside the try and cleared in finally, so a failed SendAsync does
            // not block later sends.
            _sendingNow = true;
            var timeOnly = UseTimeOnlyAddressingForWire();
            // BuildPayload consumes the queued key, so the same press is not sent again by a later
            // payload.
            var payload = BuildPayload(target.GroupLetter, (byte)target.ClockNumber, timeOnly);
            await _serialTransport.SendAsync(payload);
            ShowStatus($"Remote key sent immediately to clock {target.ClockNumber} (group {target.GroupLetter}).", 1800, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus("Remote key immediate send failed: " + ex.Message, 2500, overrideHold: true);
        }
        finally
        {
            _sendingNow = false;
        }
    }

    private async void EnterMfgButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await EnsureMfgModeAsync();
    }

    private void ExitMfgButton_Click(object? sender, RoutedEventArgs e)
    {
        SetMfgMode(false);
        ShowStatus("Manufacturing mode disabled.", 1200, overrideHold: true);
    }

    private async Task<bool> EnsureMfgModeAsync()
    {
        // Once enabled, the mode is kept for the session, so repeated key presses do not reopen
        // the password dialog.
        if (_inMfgMode)
        {
            return true;
        }

        var mfgWindow = new MfgModeWindow();
        await mfgWindow.ShowDialog(this);
        if (!mfgWindow.IsAuthorized)
        {
            ShowStatus("Incorrect manufacturing password.", 2000, overrideHold: true);
            return false;
        }

        // The technician flag comes from the same dialog instance and is passed into SetMfgMode
        // together with the enabled state.
        var technician = IsInternalToolAuthorized(mfgWindow);
        SetMfgMode(true, technician);
        ShowStatus(GetMfgEnabledStatus(technician), 2000, overrideHold: true);
        return true;
    }

    /// <summary>
    /// _inMfgMode is assigned first because the Update*Ui calls read it. Turning the mode off drops
    /// every queued remote key, leaves any internal tab for tab 0, and strips the title suffix.
    /// Turning it on adds the suffix only if it is not already there. Saving is skipped when
    /// persist is false or while settings are being applied.
    /// </summary>
    private void SetMfgMode(bool enabled, bool technician = false, bool persist = true)
    {
        _inMfgMode = enabled;
        SetInternalMfgMode(enabled, technician);
        UpdateSerialMfgUi();
        UpdateEthernetConfigModeUi();
        UpdateTechnicianMfgUi();
        if (!_inMfgMode)
        {
            ClearInternalMfgMode();
            _pendingIrcByTarget.Clear();
            if (IsInternalMainTab(_mainTabIndex))
            {
                SelectMainTab(0);
            }

            var title = Title ?? string.Empty;
            if (title.EndsWith(MfgSuffix, StringComparison.Ordinal))
            {
                Title = title[..^MfgSuffix.Length];
            }

            if (persist && !_isApplyingSettings)
            {
                SaveMfgSessionToDisk();
            }
            return;
        }

        // Force a fresh display snapshot after entering MFG mode.
        _lastDisplayedTarget = null;

        var title2 = Title ?? string.Empty;
        if (!title2.EndsWith(MfgSuffix, StringComparison.Ordinal))
        {
            Title = title2 + MfgSuffix;
        }

        if (persist && !_isApplyingSettings)
        {
            SaveMfgSessionToDisk();
        }
    }

    private void UpdateEthernetConfigModeUi()
    {
        // Each control is null-checked, so this can run before all of them are available.
        if (EthernetConfigLockedBorder is not null)
        {
            EthernetConfigLockedBorder.IsVisible = !_inMfgMode;
        }

        if (EthernetConfigUnlockedBorder is not null)
        {
            EthernetConfigUnlockedBorder.IsVisible = _inMfgMode;
        }

        if (EthernetConfigMfgStatusText is not null)
        {
            EthernetConfigMfgStatusText.Text = _inMfgMode
                ? "MFG mode is enabled. Configuration actions are unlocked for this session."
                : "MFG mode is required for NTP, network, controller/security, token, reboot, lock, and saved-profile configuration actions.";
        }
    }

    /// <summary>
    /// A later key for the same clock overwrites the earlier one, so only the latest press is sent.
    /// </summary>
    private bool QueueIrcForDisplayedClock(byte key)
    {
        RebuildSendTargets();

        var targetClock = GetMfgLockedTarget();
        if (targetClock is null)
        {
            ShowStatus("Remote: select at least one clock in Group Clock Numbers for the current group.", 2200, overrideHold: true);
            return false;
        }

        var pendingKey = BuildTargetKey(targetClock.GroupLetter, targetClock.ClockNumber);
        _pendingIrcByTarget[pendingKey] = key;
        ShowStatus($"Queued remote key for group {targetClock.GroupLetter}, clock {targetClock.ClockNumber}.", 1500, overrideHold: true);
        return true;
    }

    /// <summary>
    /// 0 means no key queued, and BuildPayload treats 0 the same way, so a key byte of 0 could not
    /// be told apart from no key.
    /// </summary>
    private byte ResolveAndConsumeIrcKey(string groupLetter, byte address)
    {
        var key = BuildTargetKey(groupLetter, address);
        if (!_pendingIrcByTarget.TryGetValue(key, out var ircKey))
        {
            return 0;
        }

        _pendingIrcByTarget.Remove(key);
        return ircKey;
    }

    /// <summary>
    /// Group A, clock 3 gives "A:3". The same format is used when queuing and when consuming, so
    /// both must keep calling this method.
    /// </summary>
    private static string BuildTargetKey(string groupLetter, int clockNumber)
    {
        return $"{groupLetter}:{clockNumber}";
    }

    private async Task<bool> ShowConfirmAsync(string title, string message)
    {
        // The result starts false and only Yes sets it true, so closing the window from its title
        // bar counts as No.
        var result = false;
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            Height = 180,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var text = new TextBlock
        {
            Text = message,
            Margin = new Thickness(12, 12, 12, 0),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        var yes = new Button { Content = "Yes", Width = 90 };
        var no = new Button { Content = "No", Width = 90 };
        yes.Click += (_, _) =>
        {
            result = true;
            dialog.Close();
        };
        no.Click += (_, _) =>
        {
            result = false;
            dialog.Close();
        };

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(12)
        };
        buttons.Children.Add(no);
        buttons.Children.Add(yes);
        // The text block stays in row 0, the star row, and the buttons take the auto-sized bottom
        // row.
        Grid.SetRow(buttons, 1);

        dialog.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                text,
                buttons
            }
        };

        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Approval is possible only after the typed text, trimmed, matches the trimmed phrase ignoring
    /// case. Closing the window any other way returns false.
    /// </summary>
    private async Task<bool> ShowTypedConfirmAsync(
        string title,
        string message,
        string requiredPhrase,
        string approveButtonText = "Approve")
    {
        var approved = false;
        var phrase = requiredPhrase.Trim();
        var dialog = new Window
        {
            Title = title,
            Width = 520,
            MinHeight = 240,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var text = new TextBlock
        {
            Text = message,
            Margin = new Thickness(12, 12, 12, 0),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        var hint = new TextBlock
        {
            Text = $"Type \"{phrase}\" to continue.",
            Margin = new Thickness(12, 10, 12, 0),
            Foreground = Avalonia.Media.Brush.Parse("#7A2E0B"),
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        };
        var entry = new TextBox
        {
            Margin = new Thickness(12, 8, 12, 0),
            Watermark = phrase
        };
        var cancel = new Button { Content = "Cancel", Width = 96 };
        var approveButton = new Button { Content = approveButtonText, Width = 108, IsEnabled = false };

        // The Approve button is re-evaluated on each edit, so deleting a character disables it
        // again.
        entry.TextChanged += (_, _) =>
        {
            var typed = entry.Text?.Trim() ?? string.Empty;
            approveButton.IsEnabled = string.Equals(
                typed,
                phrase,
                StringComparison.OrdinalIgnoreCase);
        };
        // Enter approves only while the button is enabled, so pressing Enter early does nothing.
        entry.KeyDown += (_, ke) =>
        {
            if (ke.Key != Key.Enter || approveButton.IsEnabled != true)
            {
                return;
            }

            ke.Handled = true;
            approved = true;
            dialog.Close();
        };

        cancel.Click += (_, _) =>
        {
            approved = false;
            dialog.Close();
        };
        approveButton.Click += (_, _) =>
        {
            approved = true;
            dialog.Close();
        };

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(12)
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(approveButton);
        Grid.SetRow(buttons, 3);

        dialog.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            Children =
            {
                text,
                hint,
                entry,
                buttons
            }
        };
        // Rows are assigned after the grid is built. The text block gets no row and stays in row
        // 0.
        Grid.SetRow(hint, 1);
        Grid.SetRow(entry, 2);

        await dialog.ShowDialog(this);
        return approved;
    }
}
