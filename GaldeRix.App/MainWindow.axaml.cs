/*
 * Handles the main window's serial and Ethernet transmit controls: choosing and remembering a COM
 * port, connecting, and sending clock packets. A COM port choice is stored twice: through
 * SavePersistedComPortName, and as LastComPort merged into the settings JSON. The guard flags
 * _suppressComPortSelectionEvents and _isApplyingSettings stop programmatic combo changes from
 * writing back. Sending has three entry points: a manual serial pass, a one-second timer that
 * sends one target per tick, and an Ethernet path that queues work through checked modules. The
 * two serial paths share _sendTargets, _sendCursor and _lastDisplayedTarget, and each one calls
 * RebuildSendTargets before reading the target list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;
using GaldeRix.Infrastructure.Settings;
using GaldeRix.Infrastructure.Transport;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the "Select" entry, marked by PresetNumber -1, with zero zone and daylight indices
    /// and empty text. A fresh instance is returned on each call, so callers may change it without
    /// affecting other lists.
    /// </summary>
    private static PresetEntry CreateIgnoreGroupPreset()
    {
        return new PresetEntry
        {
            PresetNumber = -1,
            Name = "Select",
            TimeZoneIndex = 0,
            DaylightIndex = 0,
            TextDisplay = string.Empty
        };
    }

    /// <summary>
    /// Builds a blank entry marked by PresetNumber -2 with an empty name, keeping it apart from the
    /// -1 "Select" entry.
    /// </summary>
    private static PresetEntry CreatePresetDropdownSearchSpacer()
    {
        return new PresetEntry
        {
            PresetNumber = -2,
            Name = string.Empty,
            TimeZoneIndex = 0,
            DaylightIndex = 0,
            TextDisplay = string.Empty
        };
    }

    /// <summary>
    /// Writes a status message at most once every 14 seconds and drops any others that arrive in
    /// that window, even if their text differs. The timer path uses this so a repeating one-second
    /// tick does not keep overwriting the status line.
    /// </summary>
    private void ShowThrottledNoSerialTargets(string message)
    {
        var nowUtc = DateTime.UtcNow;
        // _noSerialTargetsHintUtc is the earliest time the next message may show. For example, a
        // message at 10:00:00 sets it to 10:00:14, and every call before then returns without
        // changing StatusText.
        if (nowUtc < _noSerialTargetsHintUtc)
        {
            return;
        }

        StatusText.Text = message;
        _noSerialTargetsHintUtc = nowUtc.AddSeconds(14);
    }

    /// <summary>True when at least one group has ≥1 clock tick, regardless of zone/DST <c>concrete</c> indices.</summary>
    private bool AnyGroupHasSelectedClocksIgnoringCatalog()
    {
        // Lets callers tell "no clocks anywhere" apart from "clocks exist but no target was
        // built". The check reads only the clock list, not the zone or DST selection.
        foreach (var kv in _groups)
        {
            var letter = kv.Key;
            var effective = GetEffectiveGroupConfigForSerial(letter);
            // A null clock list is parsed as an empty string, so a group with no list counts as
            // having no clocks instead of throwing.
            var parsedCk = LegacyParsing.TryParseClockList(effective.ClockNumbers ?? string.Empty);
            // The group counts only if its list parsed and at least one flag is set. A list that
            // fails to parse counts as having no clocks.
            if (parsedCk.Ok && parsedCk.Flags.Any(v => v))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>First checked clock for a letter, ignoring zone/DST indices.</summary>
    private TransmissionTarget BuildFirstTargetForGroupLetter(string letter)
    {
        // Uses the same effective config as the serial path, so the result matches the group's
        // list as the serial code reads it.
        var effective = GetEffectiveGroupConfigForSerial(letter);
        var parsedCk = LegacyParsing.TryParseClockList(effective.ClockNumbers ?? string.Empty);
        if (!parsedCk.Ok)
        {
            return null;
        }

        // Scans the flags in index order and returns the first set one, so the lowest checked
        // position wins. The flag index itself becomes ClockNumber. Null comes back when the list
        // fails to parse or has no set flag.
        for (var i = 0; i < parsedCk.Flags.Length; i++)
        {
            if (parsedCk.Flags[i])
            {
                return new TransmissionTarget { GroupLetter = letter, ClockNumber = i };
            }
        }

        return null;
    }

    private void ComPort_DropDownClosed()
    {
        // Does nothing while selection events are suppressed or settings are being applied, so a
        // programmatic change to the combo is not treated as a user choice.
        if (_suppressComPortSelectionEvents || _isApplyingSettings)
        {
            return;
        }

        var port = ReadComPortFromCombo();
        if (string.IsNullOrWhiteSpace(port))
        {
            return;
        }

        // The port name is stored through SavePersistedComPortName first, so it is kept even if
        // the JSON write below throws.
        SavePersistedComPortName(port);
        try
        {
            // The JSON write is best effort, and a failure here never reaches the user or
            // interrupts the dropdown.
            PersistComPortInSettingsJson(port);
        }
        catch (Exception)
        {
            // ignore
        }
    }

    private void ComPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Unlike the dropdown-closed path, this handler still stores the port name while settings
        // are being applied. Only the JSON write is skipped in that case.
        if (_suppressComPortSelectionEvents)
        {
            return;
        }

        var port = ReadComPortFromCombo();
        if (!string.IsNullOrWhiteSpace(port))
        {
            SavePersistedComPortName(port);
        }

        if (_isApplyingSettings)
        {
            return;
        }

        try
        {
            // A blank port reaches this call, but PersistComPortInSettingsJson returns early for
            // blank input, so nothing is written.
            PersistComPortInSettingsJson(port);
        }
        catch (Exception)
        {
            // ignore
        }
    }

    /// <summary>
    /// A port held in _activeComPort, such as the one RefreshPorts selected, takes priority over
    /// whatever the combo currently shows.
    /// </summary>
    private string GetSelectedComPortName()
    {
        if (!string.IsNullOrWhiteSpace(_activeComPort))
        {
            return _activeComPort.Trim();
        }

        return ReadComPortFromCombo();
    }

    /// <summary>
    /// Tries three readings of the combo in turn: the selected item as a string, the list item at
    /// SelectedIndex as a string, and then any item's ToString. Each step counts only when its
    /// result, once trimmed, is non-blank.
    /// </summary>
    private string ReadComPortFromCombo()
    {
        if (ComPort.SelectedItem is string selected)
        {
            var trimmed = selected.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                return trimmed;
            }
        }

        if (ComPort.ItemsSource is IReadOnlyList<string> strings && ComPort.SelectedIndex >= 0 && ComPort.SelectedIndex < strings.Count)
        {
            var fromList = strings[ComPort.SelectedIndex]?.Trim();
            if (!string.IsNullOrWhiteSpace(fromList))
            {
                return fromList;
            }
        }

        // This generic fallback copies the whole item list to reach the selected index, so it
        // works for item sources that cannot be indexed.
        if (ComPort.ItemsSource is System.Collections.IEnumerable enumerable)
        {
            var idx = ComPort.SelectedIndex;
            if (idx >= 0)
            {
                var list = enumerable.Cast<object>().ToList();
                if (idx < list.Count)
                {
                    var raw = list[idx]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        return raw;
                    }
                }
            }
        }

        // Null means no usable selection. Every caller checks for blank with IsNullOrWhiteSpace
        // before using the result.
        return null;
    }

    /// <summary>
    /// Writes only <see cref="AppSettings.LastComPort"/> merged with existing JSON (does not save the group card).
    /// </summary>
    private void PersistComPortInSettingsJson(string port)
    {
        if (string.IsNullOrWhiteSpace(port))
        {
            return;
        }

        // Loads the current settings so that every field except LastComPort is written back
        // unchanged.
        var settings = _settingsStore.LoadSync(_settingsFilePath, new AppSettings());
        // The comparison trims and ignores case, so "com3 " and "COM3" count as the same port and
        // no file write happens.
        if (string.Equals(settings.LastComPort?.Trim(), port.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        settings.LastComPort = port.Trim();
        _settingsStore.SaveSync(_settingsFilePath, settings);
    }

    /// <summary>
    /// Stores the port both ways, using the same priority as GetSelectedComPortName. Unlike the
    /// combo handlers, a failing JSON write is not caught here, so it reaches the caller.
    /// </summary>
    private void PersistComPortOnly()
    {
        var port = GetSelectedComPortName();
        if (string.IsNullOrWhiteSpace(port))
        {
            return;
        }

        SavePersistedComPortName(port);
        PersistComPortInSettingsJson(port);
    }

    private void RefreshPorts()
    {
        // Saves the current selection before ItemsSource is replaced below, because replacing it
        // can clear the combo's selection.
        var ports = SerialClockTransport.ListAvailablePorts().ToList();
        var previousSelection = GetSelectedComPortName();
        // The ?? operator skips only null values, so a blank but non-null _activeComPort still
        // wins over the others. Priority is active, then pending, then the previous selection.
        var preferred = _activeComPort ?? _pendingComPort ?? previousSelection;
        if (!string.IsNullOrWhiteSpace(preferred)
            && !ports.Any(p => string.Equals(p, preferred, StringComparison.OrdinalIgnoreCase)))
        {
            // A preferred port that the system no longer lists is placed first in the list, so a
            // saved port stays visible and selected even when its adapter is unplugged.
            ports.Insert(0, preferred);
        }

        // Suppression stays on while the items and index are changed, so the selection handlers do
        // not store the port during the refresh. The finally block clears it even on the early
        // return.
        _suppressComPortSelectionEvents = true;
        try
        {
            ComPort.ItemsSource = ports;

            if (!string.IsNullOrWhiteSpace(preferred))
            {
                for (var i = 0; i < ports.Count; i++)
                {
                    if (string.Equals(ports[i], preferred, StringComparison.OrdinalIgnoreCase))
                    {
                        // A matching port is selected and becomes active. The pending name is
                        // cleared here because this return skips the clear at the end of the
                        // method.
                        ComPort.SelectedIndex = i;
                        _activeComPort = ports[i];
                        _pendingComPort = null;
                        return;
                    }
                }
            }

            // With no preferred match, the first port is selected only if nothing ended up
            // selected. With an empty list nothing is selected and _activeComPort is left as it
            // was.
            if (ports.Count > 0 && ComPort.SelectedIndex < 0)
            {
                ComPort.SelectedIndex = 0;
                _activeComPort = ports[0];
            }
        }
        finally
        {
            _suppressComPortSelectionEvents = false;
        }

        _pendingComPort = null;
    }

    private void ConnectPortButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The button toggles the connection, so a click while connected always disconnects,
            // and the button label is set to match the new state.
            if (_serialTransport.IsConnected)
            {
                _serialTransport.Disconnect();
                ConnectPortButton.Content = "Connect";
                UpdateContextTransportStatus();
                StatusText.Text = "Serial port disconnected.";
                UpdateSerialConnectionHints();
                UpdateSerialMfgUi();
                return;
            }

            var port = GetSelectedComPortName();
            if (string.IsNullOrWhiteSpace(port))
            {
                StatusText.Text = "Select a COM port first.";
                return;
            }

            // The port is opened at SerialClockTransport.DefaultBaudRate, and any exception from
            // Connect goes to the catch block below.
            _serialTransport.Connect(port, SerialClockTransport.DefaultBaudRate);
            ConnectPortButton.Content = "Disconnect";
            UpdateContextTransportStatus();
            StatusText.Text = $"Connected to {port}.";
            UpdateSerialConnectionHints();
            UpdateSerialMfgUi();
        }
        catch (Exception ex)
        {
            // On failure the button label is left unchanged; only the status texts show the error.
            TransportStatusText.Text = "Serial: Error";
            StatusText.Text = $"COM error: {ex.Message}";
            UpdateSerialConnectionHints();
            UpdateSerialMfgUi();
        }
    }

    private async void SendNowButton_ClickAsync(object? sender, RoutedEventArgs e)
    {

        // The Ethernet transport takes over Send now completely; the serial path is not run in
        // that case.
        if (IsEthernetTransportSelected())
        {
            await SendConfiguredSetupOverEthernetAsync();
            return;
        }

        await SendAllSelectedClocksAsync();
    }

    private async void SendTimeOnlyInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        // Only opens an explanatory dialog and changes no send settings.
        await ShowInfoAsync(
            "Sending time only",
            "What it does:\n" +
            "• Each packet uses clock address 0 and WELDAVIK “time only” flags (zone/DST/text are not updated on the wire the same way as a full send).\n" +
            "• The app still uses your group’s zone/DST/text values inside the block for context.\n\n" +
            "Send now vs this option:\n" +
            "• With Sending time only OFF, Send now sends once per selected clock (normal rotation).\n" +
            "• With it ON, Send now sends a single time-only packet (address 0); Continuous 1s repeats that pattern.\n" +
            "• If Brightness only is also on, Send now still sends one packet per clock in the current group’s list (brightness to each address)—address 0 is not used for that path.\n\n" +
            "Use local time (separate checkbox):\n" +
            "• Only changes whether the PC’s local clock or UTC is used for the time fields in the packet.");
    }

    private async void Continuous1sInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Continuous 1s",
            "When checked, the app sends about once per second while the serial port is connected.\n\n" +
            "• It rotates through the same targets as normal sends (respecting Brightness only, Sending time only, and MFG lock rules).\n" +
            "• Uncheck to stop. Send now is always a single manual pass — it does not turn this on.\n\n" +
            "Tip: Connect the COM port first; otherwise nothing is transmitted.");
    }

    private async void UseLocalTimeInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Use local time",
            "• Checked: the WELDAVIK time block is built using this PC’s local date and time.\n" +
            "• Unchecked: the block uses UTC (Zulu), matching the Zulu clock in the status bar.\n" +
            "• For “Send local time” to work properly, make sure your target clock is set for (0) DST and (0) Zone.\n" +
            "• Depending on your clock model, the ZN and DST selection on this tab might not change the setting on your target clock.");
    }

    private async void SerialHelpInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Serial connection",
            "1. Choose the COM port your USB–serial adapter uses (Refresh Ports if you just plugged in).\n" +
            "2. Click Connect. The status bar should show the port name.\n" +
            "3. Time Zone sends and Message Board both use 9600 8N1 on that same connection.\n" +
            "4. Click Connect again while connected to Disconnect.\n\n" +
            "If no port appears, install the driver from your cable vendor and check Windows Device Manager.");
    }

    private async void EthernetOverviewInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Ethernet workspace",
            "Use the Ethernet tab to discover and manage NTP_clock-9.0 modules over the network.\n\n" +
            "Tab split:\n" +
            "• Clock inventory: discovery, filter, sort, check/uncheck, metadata, and status refresh actions.\n" +
            "• Configurations: NTP, network, controller/security, write token, reboot, lock service window, and saved Ethernet profiles.\n\n" +
            "Checked devices:\n" +
            "• Checked devices are the Ethernet action targets.\n" +
            "• Checks persist by MAC across listener refreshes.\n" +
            "• Use Select all visible, Select filtered, or Clear checked in the Inventory section.\n\n" +
            "Controller/security behavior:\n" +
            "• Controller IP is the authorized writer address for protected remote changes.\n" +
            "• Blank or 0.0.0.0 disables controller-authorized remote writes.\n" +
            "• Loading or publishing saved controller/security fields requires typed approval.");
    }

    private async void EthernetListenerInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "UDP publish listener",
            "The listener watches for NTP_clock-9.0 UDP publish packets on this PC.\n\n" +
            "• Start it from the Ethernet toolbar above.\n" +
            "• Discovered modules are matched by MAC, so IP changes update the same inventory entry instead of creating duplicates.\n" +
            "• The listener only discovers and refreshes status; protected writes still follow the module's controller/security rules.");
    }

    private async void EthernetMfgConfigInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Configurations",
            "Manufacturing mode is required for configuration-changing Ethernet actions.\n\n" +
            "This includes:\n" +
            "• NTP server and query interval changes\n" +
            "• network settings\n" +
            "• controller / security settings\n" +
            "• write token changes\n" +
            "• remote reboot and lock service window\n" +
            "• saved Ethernet profile load/publish actions that affect configuration");
    }

    private async void EthernetControllerSecurityInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Module configuration and profiles",
            "The left form is the only write source for Ethernet configuration actions.\n\n" +
            "Use it like this:\n" +
            "• check one device to load its live module settings into the form\n" +
            "• or load a saved profile into the same form\n" +
            "• then review/edit the form and apply it to the checked Ethernet modules\n\n" +
            "Single-device restrictions:\n" +
            "• network / controller changes, reboot, and token updates still require exactly one checked module.\n\n" +
            "Controller/security:\n" +
            "• Controller IP is the authorized writer address for protected remote writes.\n" +
            "• Blank or 0.0.0.0 disables controller-authorized remote writes.\n" +
            "• If a write token is configured on the module, protected writes must include that token.\n" +
            "• Typed approval is required before dangerous controller/security changes are applied from ZenneVel.");
    }

    private async void EthernetProfilesInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Saved profiles",
            "Saved Ethernet profiles are references only.\n\n" +
            "Workflow:\n" +
            "• select a saved profile on the right\n" +
            "• review it in the preview panel\n" +
            "• load it into the left form when you want to use it\n" +
            "• then apply the current form to the checked Ethernet modules\n\n" +
            "Safety rules:\n" +
            "• Loading controller/security fields requires typed approval.\n" +
            "• Applying the form with network/controller values requires typed approval.\n" +
            "• If checked devices report different live configs, the form is not silently replaced.");
    }

    private async void EthernetInventoryInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Inventory",
            "Inventory records are keyed by MAC address.\n\n" +
            "• Saved inventory is stored in clock-inventory.json and keeps offline clocks visible with last known IP/details.\n" +
            "• Use Import / Export to move inventory between PCs. JSON includes write tokens by default (uncheck Include write tokens for metadata-only shares).\n" +
            "• New publish packets update the same inventory record when IP addresses change.\n" +
            "• Friendly name, site/group label, and hide/show state are local ZenneVel metadata.\n" +
            "• Checked devices are the Ethernet action targets.");
    }

    private async void MfgRemoteInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Register remote keys",
            "These match the IR remote / keyboard shortcuts on the clock. Serial port must be connected.\n\n" +
            "Always available (register review / edit):\n" +
            "⏪ Down — decrease value (F5)\n" +
            "▶ Next — next register (F6); skips hidden registers unless MFG is enabled\n" +
            "⏩ Up — increase value (F7)\n" +
            "⏹ Stop — IR STOP; return clock to default display\n\n" +
            "Manufacturing mode only (Enter MFG):\n" +
            "⇞ Hide/Unhide — toggle hide for current register (F9); use Next first to select a hideable register\n" +
            "Shift+F8 — factory reset all clocks (confirm); not hide\n\n" +
            "In MFG mode, NEXT cycles all registers including hidden ones.");
    }

    private async void GroupClockNumbersInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Group clock numbers",
            "Which clocks belong to this letter group (A–Z).\n\n" +
            "Examples:\n• Several clocks: 1, 2, 3, 8\n• Ranges: 1-4, 6-8\n\n" +
            "Send now and Continuous 1s use this list for the current group. Other groups keep their own lists.\n\n" +
            "If the list is empty, the app may suggest one clock per letter (A→1, B→2, …) when that clock is not used in another group.");
    }

    private async void BrightnessInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Brightness only",
            "When checked:\n" +
            "• Only brightness bytes are sent on the wire for this path; time zone, DST, and text are not sent (fields show “Not sent (brightness only)” but your saved values stay in the app).\n" +
            "• Only clocks listed under Group clock numbers for the current letter receive brightness.\n" +
            "• Other groups are not updated until you turn Brightness only off and use normal sends.\n\n" +
            "You must turn Brightness only off to change Group letter or edit other groups normally.");
    }

    private async void DurationInfoButton_ClickAsync(object? sender, RoutedEventArgs e)
    {
        await ShowInfoAsync(
            "Duration",
            "Used only on certain WELDAVIK products with rotating zone displays (part numbers that include “M” per WELDAVIK documentation).\n\n" +
            "Format: HH:MM:SS. On other clocks this field may have no effect — leave at 00:00:00 unless your install guide says otherwise.");
    }
    /// <summary>
    /// Only starts or stops the timer; no packet is sent from this handler, so the first send comes
    /// from a later tick.
    /// </summary>
    private void AutoSendCheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {

        if (AutoSendCheckBox.IsChecked == true)
        {
            _autoSendTimer.Start();
            StatusText.Text = "Continuous send enabled (1s).";
        }
        else
        {
            _autoSendTimer.Stop();
            StatusText.Text = "Continuous send stopped.";
        }
    }

    private async void AutoSendTimer_TickAsync(object? sender, EventArgs e)
    {
        // _sendingNow keeps ticks from overlapping: a tick that fires while an earlier send is
        // still awaiting returns at once. A disconnected port also skips the tick without any
        // message.
        if (_sendingNow || !_serialTransport.IsConnected)
        {
            return;
        }

        // A brightness check failure produces a message only in Brightness only mode. Otherwise
        // the tick is skipped without a message.
        if (!ValidateBrightnessForTransmitQuiet())
        {
            if (BrightnessOnlyCheckBox.IsChecked == true)
            {
                ShowThrottledNoSerialTargets(
                    "Brightness only (Continuous 1s): enter 0–99 brightness and valid Group Clock Numbers for the current group.");
            }

            return;
        }

        try
        {
            // The flag is set inside the try, so every later return and any exception still reach
            // the finally block that clears it.
            _sendingNow = true;
            RebuildSendTargets();
            var timeOnly = UseTimeOnlyAddressingForWire();

            TransmissionTarget target;
            if (_inMfgMode)
            {
                // In MFG mode each tick sends to the same locked clock instead of rotating. The
                // cursor is moved onto that clock's place in _sendTargets, or to 0 if it is not in
                // the list.
                var mfgTarget = GetMfgLockedTarget();
                if (mfgTarget == null)
                {
                    ShowThrottledNoSerialTargets(
                        "MFG: pick at least one clock in Group Clock Numbers for the current group.");
                    return;
                }

                target = mfgTarget;
                _sendCursor = _sendTargets.Count > 0
                    ? _sendTargets.FindIndex(
                        x => x.GroupLetter == target.GroupLetter && x.ClockNumber == target.ClockNumber)
                    : 0;
                if (_sendCursor < 0)
                {
                    _sendCursor = 0;
                }
            }
            else
            {
                // Gives the most specific reason for having no targets: Brightness only first,
                // then no clocks at all, then clocks whose zone or DST is still set to Select.
                if (_sendTargets.Count == 0)
                {
                    if (BrightnessOnlyCheckBox.IsChecked == true)
                    {
                        ShowThrottledNoSerialTargets(
                            "Brightness only: no clocks selected for the current group (or fix invalid clock list).");
                        return;
                    }

                    if (!AnyGroupHasSelectedClocksIgnoringCatalog())
                    {
                        ShowThrottledNoSerialTargets("No clocks defined in any group.");
                        return;
                    }

                    ShowThrottledNoSerialTargets(
                        "No serial targets: every group with clocks uses Select for Time Zone or Daylight. Fix a group or use the Select preset and Apply.");
                    return;
                }

                if (timeOnly)
                {
                    // Time-only mode sends to the same target on every tick, falling back to the
                    // first target, and the cursor follows it so the rotation stays consistent.
                    target = GetTimeOnlyTarget() ?? _sendTargets[0];
                    _sendCursor = _sendTargets.FindIndex(
                        x => x.GroupLetter == target.GroupLetter && x.ClockNumber == target.ClockNumber);
                    if (_sendCursor < 0)
                    {
                        _sendCursor = 0;
                    }
                }
                else
                {
                    // Moves the cursor one step before sending, wrapping at the end. For example,
                    // with 3 targets a cursor of 2 becomes 0, so after Send now leaves it at the
                    // last index, the next tick begins with the first target.
                    _sendCursor = (_sendCursor + 1) % _sendTargets.Count;
                    target = _sendTargets[_sendCursor];
                }
            }

            // Stored before sending, so it names the attempted target even if SendAsync throws.
            _lastDisplayedTarget = target;

            // The clock number goes on the wire as a single byte address.
            var clockAddress = (byte)target.ClockNumber;
            var payload = BuildPayload(target.GroupLetter, clockAddress, timeOnly);
            await _serialTransport.SendAsync(payload);

            if (_inMfgMode)
            {
                ShowStatus($"{DateTime.Now:HH:mm:ss}  MFG  {target.GroupLetter}-{clockAddress}", 0, false);
            }
            else if (timeOnly)
            {
                ShowStatus($"{DateTime.Now:HH:mm:ss}  Time-only  {target.GroupLetter}-{clockAddress}", 0, false);
            }
            else
            {
                // The counter is 1-based: a cursor of 1 with 5 targets shows "(2/5)".
                ShowStatus($"{DateTime.Now:HH:mm:ss}  {target.GroupLetter}-{clockAddress}  ({_sendCursor + 1}/{_sendTargets.Count})", 0, false);
            }
        }
        catch (Exception ex)
        {
            ShowStatus($"Auto send error: {ex.Message}", 0, true);
        }
        finally
        {
            _sendingNow = false;
        }
    }

    private async Task SendAllSelectedClocksAsync()
    {
        // Unlike the timer, a manual send reports why it stopped: a disconnected port, and then
        // the brightness check.
        if (!_serialTransport.IsConnected)
        {
            StatusText.Text = "Connect COM port before sending.";
            return;
        }

        if (!ValidateBrightnessForTransmit())
        {
            return;
        }

        // The list is rebuilt outside the try, so an exception while rebuilding reaches the caller
        // instead of the "Send failed" status.
        RebuildSendTargets();
        try
        {
            TransmissionTarget mfgTarget;
            if (_inMfgMode)
            {
                // MFG mode sends exactly one packet to the locked target. It still honours
                // time-only addressing and ignores the rest of _sendTargets.
                mfgTarget = GetMfgLockedTarget();
                if (mfgTarget == null)
                {
                    StatusText.Text = "MFG: pick at least one clock in Group Clock Numbers for the current group.";
                    return;
                }

                _lastDisplayedTarget = mfgTarget;
                var mfgPayload = BuildPayload(
                    mfgTarget.GroupLetter,
                    (byte)mfgTarget.ClockNumber,
                    UseTimeOnlyAddressingForWire());
                await _serialTransport.SendAsync(mfgPayload);
                StatusText.Text = $"Sent (MFG): group {mfgTarget.GroupLetter}, clock {mfgTarget.ClockNumber}.";
                return;
            }

            // The same order of no-target messages as the timer path, shown without throttling.
            if (_sendTargets.Count == 0)
            {
                if (BrightnessOnlyCheckBox.IsChecked == true)
                {
                    StatusText.Text =
                        "Brightness only: no clocks selected for the current group (or fix invalid clock list).";
                    return;
                }

                if (!AnyGroupHasSelectedClocksIgnoringCatalog())
                {
                    StatusText.Text = "No clocks defined in any group.";
                    return;
                }

                StatusText.Text =
                    "No serial targets: every group with clocks uses Select for Time Zone or Daylight.";
                return;
            }

            // In time-only mode a single packet is sent, with timeOnly true, to the chosen or
            // first target, not one packet per clock.
            if (UseTimeOnlyAddressingForWire())
            {
                var oneTarget = GetTimeOnlyTarget() ?? _sendTargets[0];
                _lastDisplayedTarget = oneTarget;
                var payload = BuildPayload(
                    oneTarget.GroupLetter,
                    (byte)oneTarget.ClockNumber,
                    true);
                await _serialTransport.SendAsync(payload);
                StatusText.Text = $"Sent 1 time-only packet (group {oneTarget.GroupLetter}).";
                return;
            }

            // Sends one packet per target in list order, with a delay of
            // SendNowBurstInterPacketGapMs between packets but none after the last. For example, 3
            // targets give 3 sends and 2 delays.
            for (var i = 0; i < _sendTargets.Count; i++)
            {
                var target = _sendTargets[i];
                _lastDisplayedTarget = target;
                var payload = BuildPayload(target.GroupLetter, (byte)target.ClockNumber, false);
                await _serialTransport.SendAsync(payload);
                if (i < _sendTargets.Count - 1)
                {
                    await Task.Delay(SendNowBurstInterPacketGapMs);
                }
            }

            if (_sendTargets.Count > 0)
            {
                // Leaving the cursor on the last index makes the next timer tick wrap to index 0.
                _sendCursor = _sendTargets.Count - 1;
            }

            var summary = FormatSendTargetSummary(_sendTargets);
            StatusText.Text = _sendTargets.Count == 1
                ? $"Sent 1 packet ({summary})."
                : $"Sent {_sendTargets.Count} packets ({summary}).";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Send failed: {ex.Message}";
        }
    }

    private async Task SendConfiguredSetupOverEthernetAsync()
    {
        // Only checked modules carry Ethernet traffic, so with none checked nothing is queued.
        var checkedModules = GetSelectedEthernetModules();
        if (checkedModules.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, true);
            return;
        }

        // Syncs the group letter from the UI before validating and capturing state, so the current
        // group is used even if the letter was just edited.
        SyncCurrentGroupLetterFromUi();

        if (!ValidateBrightnessForTransmit())
        {
            return;
        }

        try
        {
            // In Brightness only mode, one brightness request for the current UI state is queued
            // through every checked module, and zone data is not sent.
            if (BrightnessOnlyCheckBox.IsChecked == true)
            {
                var state = CaptureCurrentState();
                await QueueEthernetBrightnessAsync(checkedModules, state);
                ShowStatus(
                    checkedModules.Count == 1
                        ? $"Brightness-only send queued through {GetEffectiveEthernetDisplayName(checkedModules[0])}."
                        : $"Brightness-only send queued through {checkedModules.Count} checked modules.",
                    2200,
                    true);
                return;
            }

            // Groups go in letter order, ignoring case. A group is kept only if it has Ethernet
            // clock targets and concrete zone and DST catalog values, so groups still on Select
            // are left out here as they are on serial.
            var groupsToSend = _groups
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => new { Letter = x.Key, State = GetStateForTransmission(x.Key) })
                .Where(x => GetEthernetClockTargets(x.State).Count > 0)
                .Where(x => GroupHasConcreteSerialCatalog(x.State))
                .ToList();
            // The empty-result message tells apart groups with no clocks from groups skipped
            // because of Select.
            if (groupsToSend.Count == 0)
            {
                if (!AnyGroupHasSelectedClocksIgnoringCatalog())
                {
                    ShowStatus(
                        "No clocks defined in any group.",
                        2400,
                        true);
                    return;
                }

                ShowStatus(
                    "No Ethernet targets: every group with clocks uses Select for Time Zone or Daylight.",
                    2800,
                    true);
                return;
            }

            var brightnessGroupsQueued = 0;
            foreach (var entry in groupsToSend)
            {
                // Each group's zone setup is queued and awaited before its brightness, and groups
                // are handled one after another.
                await QueueEthernetZoneAsync(checkedModules, entry.State);
                // Brightness is queued only for groups whose brightness pair resolves, and the
                // resolved values are discarded here. The count feeds the extra status sentence.
                if (TryResolveBrightnessPair(
                        entry.State.BrightnessPercent,
                        entry.State.LocationBrightnessPercent,
                        out _,
                        out _))
                {
                    await QueueEthernetBrightnessAsync(checkedModules, entry.State);
                    brightnessGroupsQueued++;
                }
            }

            var status = checkedModules.Count == 1
                ? $"Full Time Zone setup queued through {GetEffectiveEthernetDisplayName(checkedModules[0])} for {groupsToSend.Count} groups."
                : $"Full Time Zone setup queued through {checkedModules.Count} checked modules for {groupsToSend.Count} groups.";
            if (brightnessGroupsQueued > 0)
            {
                status += $" Brightness applied on {brightnessGroupsQueued} groups.";
            }

            ShowStatus(
                status,
                2800,
                true);
        }
        catch (Exception ex)
        {
            // An exception stops the loop, so groups queued before it stay queued and the rest are
            // skipped.
            ShowStatus($"Ethernet Time Zone send failed: {ex.Message}", 3500, true);
        }
    }
}
