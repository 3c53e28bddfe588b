/*
 * Moves Ethernet module settings between the editor form, saved profiles on disk and the modules
 * themselves. Profiles are captured from the form, checked and saved to a settings file, or loaded
 * back into the editors, with typed approval required before controller, publish or write-token
 * fields change. Apply actions pick target modules from the checked list or, in bulk mode, from
 * the whole visible inventory. They build a protected query string for each module, send it to an
 * /api route, update the module record from the reply and persist the inventory once at the end.
 * Zone and brightness sends go to every valid clock address through each module.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

#pragma warning disable Avalonia1001

namespace GaldeRix.App;

public partial class MainWindow
{
    /// <summary>
    /// Copies a profile into the editor controls. The publish IP and port are written only when
    /// includeControllerSecurityFields is true. The write-token box is never touched here, so
    /// callers handle the token on their own.
    /// </summary>
    private void ApplyEthernetConfigProfileToEditor(EthernetConfigProfileEntry entry, bool includeControllerSecurityFields)
    {
        // Held true only while the controls are filled by code. The finally block clears it even
        // if a setter throws, so an exception cannot leave it stuck on.
        _isUpdatingEthernetEditors = true;
        try
        {
            EthernetNtpServerTextBox.Text = entry.NtpServer ?? string.Empty;
            EthernetQueryIntervalTextBox.Text = entry.QueryIntervalMinutes ?? string.Empty;
            // Any value other than "static", ignoring case, selects "dhcp". This includes null and
            // values with typos: "STATIC" gives "static", while null or "Static " with a trailing
            // space gives "dhcp".
            EthernetIpModeComboBox.SelectedItem = string.Equals(entry.IpMode, "static", StringComparison.OrdinalIgnoreCase) ? "static" : "dhcp";
            EthernetStaticIpTextBox.Text = entry.StaticIp ?? string.Empty;
            EthernetStaticGatewayTextBox.Text = entry.StaticGateway ?? string.Empty;
            EthernetStaticNetmaskTextBox.Text = entry.StaticNetmask ?? string.Empty;
            if (includeControllerSecurityFields)
            {
                EthernetPublishIpTextBox.Text = entry.PublishIp ?? string.Empty;
                EthernetPublishPortTextBox.Text = entry.PublishPort ?? string.Empty;
            }

            EthernetProfileIncludeNetworkCheckBox.IsChecked = entry.IncludeNetworkSettings;
        }
        finally
        {
            _isUpdatingEthernetEditors = false;
        }

        // Runs once, after the flag is cleared, so the whole load counts as a single editor
        // change.
        MarkEthernetEditorDirty();
    }

    /// <summary>
    /// Saves the current form as a named profile. It needs manufacturing mode, a valid name, and
    /// typed approval when the form carries a write token.
    /// </summary>
    private async Task SaveEthernetConfigProfileButton_ClickAsync()
    {
        if (!await EnsureMfgModeAsync())
            return;

        // A null text box reads as empty, and surrounding spaces are removed, so "  Lobby " is
        // saved as "Lobby".
        var raw = EthernetSaveConfigProfileNameTextBox.Text?.Trim() ?? string.Empty;
        if (raw.Length == 0)
        {
            await ShowInfoAsync("Save Ethernet config",
                "Enter a profile name, for example: Cafeteria clocks, Office east wing, or Shipping floor.");
            return;
        }

        // ':' is checked on its own because the set of invalid file-name characters depends on the
        // platform and does not include ':' on every OS.
        if (raw.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || raw.Contains(':', StringComparison.Ordinal))
        {
            await ShowInfoAsync("Save Ethernet config", "That profile name cannot contain ':' or other reserved characters.");
            return;
        }

        // A blank or whitespace-only token needs no approval. Any other token would be written
        // into the local profile file, so the user must type the approval phrase first.
        var captured = CaptureCurrentEthernetConfigProfile();
        if (!string.IsNullOrWhiteSpace(captured.WriteToken))
        {
            var savePreview =
                $"Profile \"{raw}\" will store the PC write token in the local profile file on this PC.{Environment.NewLine}{Environment.NewLine}" +
                "Recommended: keep a separate commissioning profile with an empty token for new clocks, and a production profile with your site token.";
            if (!await ShowTypedConfirmAsync("Save profile with PC token", savePreview, EthernetHighImpactApprovalPhrase,
                    "Approve"))
            {
                ShowStatus("Profile save canceled.", 1500, overrideHold: true);
                return;
            }
        }

        // Assigning through the indexer stores the profile under the name, replacing one already
        // saved there. The whole profile set is written before the combo is rebuilt, so the new
        // name exists when it is selected.
        _ethernetProfiles.Profiles[raw] = captured;
        await _settingsStore.SaveAsync(_ethernetProfilesPath, _ethernetProfiles);
        RefreshEthernetConfigProfileCombo();
        EthernetConfigProfileComboBox.SelectedItem = raw;
        UpdateEthernetProfilePreview();
        ShowStatus($"Saved the current form as Ethernet profile \"{raw}\".", 2200, overrideHold: true);
    }

    /// <summary>
    /// Loads the selected profile into the form. Controller/security fields and the write token
    /// each get their own typed confirmation when they would change.
    /// </summary>
    private async Task LoadEthernetConfigProfileButton_ClickAsync()
    {
        if (!await EnsureMfgModeAsync())
            return;

        if (!TryGetSelectedEthernetConfigProfile(out var name, out var entry))
        {
            await ShowInfoAsync("Load Ethernet config", "Select a saved Ethernet profile first.");
            return;
        }

        // Controller fields are applied without asking when the profile has no network settings or
        // does not change them. Only a profile with network settings that also differs in
        // controller/security fields falls through to the approval dialog.
        var includeControllerSecurityFields = !(entry.IncludeNetworkSettings && ProfileChangesControllerSecurityFields(entry));
        // The token comparison ignores surrounding whitespace, so " ab12" and "ab12" do not count
        // as a change.
        var tokenWouldChange = !TrimmedTextEquals(entry.WriteToken, EthernetWriteTokenTextBox.Text);
        if (!includeControllerSecurityFields)
        {
            includeControllerSecurityFields = await ShowTypedConfirmAsync(
                "Load controller/security fields",
                BuildProfileSecurityApprovalMessage(name, entry),
                EthernetHighImpactApprovalPhrase,
                "Approve");
        }

        // If the user declined the controller fields, the token can still be loaded on its own.
        // The profile must have network settings and a token that differs from the editor.
        if (!includeControllerSecurityFields && tokenWouldChange && entry.IncludeNetworkSettings)
        {
            if (await ShowTypedConfirmAsync(
                    "Load PC write token from profile",
                    $"Profile \"{name}\" includes a PC write token ({DescribeEthernetTokenState(entry.WriteToken)}) that differs from the current editor." +
                    $"{Environment.NewLine}{Environment.NewLine}" +
                    "Load only the token into the editor? Controller IP and publish port will stay unchanged.",
                    EthernetHighImpactApprovalPhrase,
                    "Approve"))
            {
                if (await TryConfirmEthernetWriteTokenFieldChangeAsync(entry.WriteToken ?? string.Empty))
                    SetEthernetWriteTokenEditor(entry.WriteToken, true);
            }
        }

        // Runs after any token-only load; this method leaves the token box unchanged, so the token
        // set just above survives.
        ApplyEthernetConfigProfileToEditor(entry, includeControllerSecurityFields);
        // When controller fields were taken, a differing token still needs its own confirmation
        // from TryConfirmEthernetWriteTokenFieldChangeAsync before it replaces the editor value.
        if (includeControllerSecurityFields && tokenWouldChange)
        {
            if (await TryConfirmEthernetWriteTokenFieldChangeAsync(entry.WriteToken ?? string.Empty))
                SetEthernetWriteTokenEditor(entry.WriteToken, true);
        }

        _ethernetFormSourceDescription = includeControllerSecurityFields
            ? $"Form loaded from saved profile \"{name}\" including controller/security fields."
            : $"Form loaded from saved profile \"{name}\". Controller/security fields were left unchanged.";

        UpdateEthernetFormSourcePreview();
        UpdateEthernetProfilePreview();
        ShowStatus(includeControllerSecurityFields
            ? $"Loaded Ethernet profile \"{name}\" into the form including controller/security fields."
            : $"Loaded Ethernet profile \"{name}\" into the form. Controller/security fields were left unchanged.",
            2600,
            overrideHold: true);
    }


    /// <summary>
    /// Sends the same NTP server ("ntp") and query interval ("qi") to every target's /api/config
    /// route, one module at a time. An exception from any step leaves the loop, so later targets
    /// are skipped and the persist after the loop does not run.
    /// </summary>
    private async Task ApplyEthernetModuleConfigAsync(List<EthernetModuleRecord> targets, string ntpServer, string queryInterval)
    {
        var extraPairs = new List<KeyValuePair<string, string>>
        {
            new("ntp", ntpServer),
            new("qi", queryInterval)
        };

        foreach (var target in targets)
        {
            var query = BuildProtectedEthernetQuery(target, extraPairs);
            var values = await GetEthernetApiValuesAsync(target, $"/api/config?{query}");
            EnsureEthernetWriteSucceeded(values);
            ApplyEthernetApiValues(target, values);
            // persistInventory: false writes the inventory once after the loop, where the refresh
            // also reloads the form.
            UpsertEthernetModuleRecord(target, persistInventory: false);
        }

        PersistEthernetInventorySync();
        RefreshEthernetInventoryList(overwriteEditorFields: true);
    }

    /// <summary>
    /// Sends one module's network/controller settings to /api/network and folds the reply into its
    /// record. The raw reply values are returned so callers can read keys such as reboot_required.
    /// </summary>
    private async Task<Dictionary<string, string>> ApplyEthernetNetworkConfigAsync(
        EthernetModuleRecord target,
        string mode,
        string staticIp,
        string staticGateway,
        string staticNetmask,
        string publishIp,
        string publishPort)
    {
        // All six pairs are passed, the static fields in DHCP mode included; BuildEthernetQuery
        // leaves out those that are blank.
        var query = BuildProtectedEthernetQuery(target,
        [
            new KeyValuePair<string, string>("mode", mode),
            new KeyValuePair<string, string>("ip", staticIp),
            new KeyValuePair<string, string>("gw", staticGateway),
            new KeyValuePair<string, string>("mask", staticNetmask),
            new KeyValuePair<string, string>("pi", publishIp),
            new KeyValuePair<string, string>("pp", publishPort)
        ]);
        var values = await GetEthernetApiValuesAsync(target, $"/api/network?{query}");
        EnsureEthernetWriteSucceeded(values);
        ApplyEthernetApiValues(target, values);
        UpsertEthernetModuleRecord(target, persistInventory: false);
        return values;
    }

    /// <summary>
    /// Turns the group's clock-number text into a list of clock addresses. TryParseClockList yields
    /// one flag per index, and only set flags at indices 0 to 127 are kept: flags set at 2, 7 and
    /// 130 give [2, 7]. Text that does not parse gives an empty list, and callers treat that as an
    /// error.
    /// </summary>
    private static List<int> GetEthernetClockTargets(GroupConfig state)
    {
        var (isValid, selected, _) = LegacyParsing.TryParseClockList(state.ClockNumbers ?? string.Empty);
        if (!isValid)
            return new List<int>();
        return selected
            .Select((sel, idx) => (sel, idx))
            .Where(x => x.sel && x.idx >= 0 && x.idx <= 127)
            .Select(x => x.idx)
            .Distinct()
            .ToList();
    }

    private async Task QueueEthernetZoneAsync(List<EthernetModuleRecord> modules, GroupConfig state)
    {
        var targets = GetEthernetClockTargets(state);
        if (targets.Count == 0)
            throw new InvalidOperationException("Current group has no valid clock numbers to send.");

        var zoneCode = LegacySelectionCatalog.ResolveTimeZoneCode(state.TimeZoneIndex);
        var dstCode = LegacySelectionCatalog.ResolveDaylightCode(state.DaylightIndex);
        // A negative duration from the parser is clamped to 0 seconds before it is sent as "dur".
        var durationSeconds = Math.Max(0, LegacyParsing.TimeStringToSeconds(state.Duration));

        // Each module gets one request per clock address, so 3 modules and 4 clocks make 12
        // requests in module order.
        foreach (var module in modules)
        {
            for (var i = 0; i < targets.Count; i++)
            {
                var clockIndex = targets[i];
                var query = BuildProtectedEthernetQuery(module,
                [
                    new KeyValuePair<string, string>("addr", clockIndex.ToString()),
                    new KeyValuePair<string, string>("zone", zoneCode.ToString()),
                    new KeyValuePair<string, string>("dst", dstCode.ToString()),
                    new KeyValuePair<string, string>("text", state.TextDisplay ?? string.Empty),
                    new KeyValuePair<string, string>("dur", durationSeconds.ToString())
                ]);
                // The pacing argument is true for every clock except the last one of each module.
                // With targets [3, 5, 9] it is true, true, false, and the pattern starts again for
                // the next module.
                EnsureEthernetWriteSucceeded(await GetEthernetApiValuesWithPacingAsync(module, $"/api/zone?{query}", i < targets.Count - 1));
            }
        }
    }

    private async Task QueueEthernetBrightnessAsync(List<EthernetModuleRecord> modules, GroupConfig state)
    {
        var targets = GetEthernetClockTargets(state);
        if (targets.Count == 0)
            throw new InvalidOperationException("Current group has no valid clock numbers to send.");

        // Both brightness values must resolve before anything is sent. A bad pair throws before
        // the first module is contacted.
        if (!TryResolveBrightnessPair(state.BrightnessPercent, state.LocationBrightnessPercent, out var mainBrightness, out var alphaBrightness))
            throw new InvalidOperationException("Enter valid main/location brightness values 0–99 first.");

        foreach (var module in modules)
        {
            for (var i = 0; i < targets.Count; i++)
            {
                var clockIndex = targets[i];
                var query = BuildProtectedEthernetQuery(module,
                [
                    new KeyValuePair<string, string>("addr", clockIndex.ToString()),
                    new KeyValuePair<string, string>("main", mainBrightness.ToString()),
                    new KeyValuePair<string, string>("alpha", alphaBrightness.ToString())
                ]);
                EnsureEthernetWriteSucceeded(await GetEthernetApiValuesWithPacingAsync(module, $"/api/brightness?{query}", i < targets.Count - 1));
            }
        }
    }

    private async Task QueueEthernetUiTextAsync(List<EthernetModuleRecord> modules, string typedText)
    {
        foreach (var module in modules)
        {
            // Text typed in the form goes to every module. When nothing was typed, each module
            // gets its own suggested label, and a module whose label comes out empty is skipped.
            var text = typedText.Length > 0 ? typedText : GetSuggestedEthernetUiText(module);
            if (text.Length == 0)
                continue;
            // EscapeDataString makes the text safe for the query, so "Lobby A" is sent as
            // "Lobby%20A".
            EnsureEthernetWriteSucceeded(await GetEthernetApiValuesAsync(module, BuildProtectedEthernetRoute(module, $"/api/ui?text={Uri.EscapeDataString(text)}")));
        }
    }

    /// <summary>
    /// Builds the approval text for applying the whole form. Blank IP mode and static fields appear
    /// as "--", and a single module is named while several are counted.
    /// </summary>
    private string BuildApplyCurrentFormApprovalMessage(IReadOnlyList<EthernetModuleRecord> modules, EthernetConfigProfileEntry form)
    {
        var lines = new List<string>
        {
            $"The current Ethernet form will apply network/controller settings to {(modules.Count == 1 ? GetEffectiveEthernetDisplayName(modules[0]) : $"{modules.Count} checked modules")}.",
            string.Empty,
            $"Controller / publish target: {DescribeEthernetControllerTarget(form.PublishIp, form.PublishPort)}",
            $"Write token in form: {DescribeEthernetTokenState(form.WriteToken)}",
            $"IP mode: {(string.IsNullOrWhiteSpace(form.IpMode) ? "--" : form.IpMode)}",
            $"Static IP / GW / mask: {(string.IsNullOrWhiteSpace(form.StaticIp) ? "--" : form.StaticIp)} / {(string.IsNullOrWhiteSpace(form.StaticGateway) ? "--" : form.StaticGateway)} / {(string.IsNullOrWhiteSpace(form.StaticNetmask) ? "--" : form.StaticNetmask)}",
            string.Empty,
            "Review these values carefully. Network/controller changes can interrupt remote control or move authorization to another PC."
        };

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Applies the whole captured form: NTP settings to all targets first, then network/controller
    /// settings module by module. Typed approval is asked only when the form holds some network
    /// value. The first exception stops the rest and is reported in the status bar.
    /// </summary>
    private async Task PublishEthernetConfigProfileButton_ClickAsync()
    {
        if (!await EnsureMfgModeAsync())
            return;

        var modules = GetEthernetActionTargets(allowBulk: true);
        if (modules.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, overrideHold: true);
            return;
        }

        var form = CaptureCurrentEthernetConfigProfile();
        var hasNetworkChanges = HasAnyNetworkValues(
            form.IpMode ?? string.Empty,
            form.StaticIp ?? string.Empty,
            form.StaticGateway ?? string.Empty,
            form.StaticNetmask ?? string.Empty,
            form.PublishIp ?? string.Empty,
            form.PublishPort ?? string.Empty);

        if (hasNetworkChanges)
        {
            var applyPreview = BuildApplyCurrentFormApprovalMessage(modules, form);
            if (!await ShowTypedConfirmAsync("Apply form network/controller settings", applyPreview, EthernetHighImpactApprovalPhrase, "Approve"))
            {
                ShowStatus("Apply form canceled.", 1200, overrideHold: true);
                return;
            }
        }

        try
        {
            await ApplyEthernetModuleConfigAsync(modules, form.NtpServer ?? string.Empty, form.QueryIntervalMinutes ?? string.Empty);

            foreach (var target in modules)
            {
                // A null IP mode is sent as "dhcp", and other null fields are sent as empty
                // strings.
                await ApplyEthernetNetworkConfigAsync(
                    target,
                    form.IpMode ?? "dhcp",
                    form.StaticIp ?? string.Empty,
                    form.StaticGateway ?? string.Empty,
                    form.StaticNetmask ?? string.Empty,
                    form.PublishIp ?? string.Empty,
                    form.PublishPort ?? string.Empty);
            }

            // The earlier NTP pass has already persisted once. This second persist records the
            // network replies, and editor fields are overwritten only when a single module was
            // targeted.
            PersistEthernetInventorySync();
            RefreshEthernetInventoryList(overwriteEditorFields: modules.Count == 1);
            ShowStatus(modules.Count == 1
                ? $"Applied the current Ethernet form to {GetEffectiveEthernetDisplayName(modules[0])}."
                : $"Applied the current Ethernet form to {modules.Count} checked modules.", 2800, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Apply current Ethernet form failed: {ex.Message}", 3500, overrideHold: true);
        }
    }

    /// <summary>
    /// Sends only the NTP server and query interval, trimmed from the text boxes, to all targets.
    /// The dirty state is cleared only in the single-module case, keyed by that module's MAC
    /// address.
    /// </summary>
    private async Task ApplySelectedEthernetModuleConfigAsync()
    {
        if (!await EnsureMfgModeAsync())
            return;

        var targets = GetEthernetActionTargets(allowBulk: true);
        if (targets.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, overrideHold: true);
            return;
        }

        var ntpServer = EthernetNtpServerTextBox.Text?.Trim() ?? string.Empty;
        var queryInterval = EthernetQueryIntervalTextBox.Text?.Trim() ?? string.Empty;

        try
        {
            await ApplyEthernetModuleConfigAsync(targets, ntpServer, queryInterval);
            if (targets.Count == 1)
                ClearEthernetEditorDirtyState(targets[0].MacAddress);
            ShowStatus(targets.Count == 1
                ? $"NTP settings saved on {GetEffectiveEthernetDisplayName(targets[0])}."
                : $"NTP settings saved on {targets.Count} checked modules.", 2200, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Ethernet NTP settings failed: {ex.Message}", 3500, overrideHold: true);
        }
    }

    /// <summary>
    /// Applies the network/controller editor fields and any write-token change to each target.
    /// Validation and approvals come first. Then each module is tried on its own, so one failure
    /// does not stop the others, and all failures are listed at the end.
    /// </summary>
    private async Task ApplySelectedEthernetNetworkConfigAsync()
    {
        if (!await EnsureMfgModeAsync())
            return;

        var targets = GetEthernetActionTargets(allowBulk: true);
        if (targets.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, overrideHold: true);
            return;
        }

        // The selected mode is lowercased, so "Static" compares equal to "static" in the bulk
        // check below. No selection means "dhcp".
        var mode = EthernetIpModeComboBox.SelectedItem?.ToString()?.Trim().ToLowerInvariant() ?? "dhcp";
        var staticIp = EthernetStaticIpTextBox.Text?.Trim() ?? string.Empty;
        var staticGateway = EthernetStaticGatewayTextBox.Text?.Trim() ?? string.Empty;
        var staticNetmask = EthernetStaticNetmaskTextBox.Text?.Trim() ?? string.Empty;
        var publishIp = EthernetPublishIpTextBox.Text?.Trim() ?? string.Empty;
        var publishPort = EthernetPublishPortTextBox.Text?.Trim() ?? string.Empty;
        var newToken = GetEthernetNewWriteToken();
        var bulkFallbackOldToken = GetEthernetOldWriteToken();

        // An empty new token skips the format check. A non-empty one must match the 1-8
        // letters-or-digits rule.
        if (newToken.Length > 0 && !IsValidWriteTokenFormat(newToken))
        {
            await ShowInfoAsync("Write token", "New token must be 1-8 letters or digits.");
            return;
        }

        if (!await TryConfirmNewTokenNotInProfilesAsync(newToken))
        {
            ShowStatus("Network/controller apply canceled.", 1500, overrideHold: true);
            return;
        }

        // The same static IP would be sent to every checked module, so static mode is refused as
        // soon as more than one module is targeted.
        if (targets.Count > 1 && string.Equals(mode, "static", StringComparison.Ordinal))
        {
            ShowStatus("Apply network/controller is disabled for multiple modules when static IP mode is selected. Use DHCP for bulk apply.", 3500, overrideHold: true);
            return;
        }

        if (targets.Count == 1)
        {
            var target = targets[0];
            // A single module needs typed approval only when RequiresHighImpactNetworkApproval
            // says the publish IP or port change calls for it.
            if (RequiresHighImpactNetworkApproval(target, publishIp, publishPort))
            {
                if (!await ShowTypedConfirmAsync(
                        "Apply network / controller settings",
                        BuildNetworkApprovalMessage(target, mode, staticIp, staticGateway, staticNetmask, publishIp, publishPort),
                        EthernetHighImpactApprovalPhrase,
                        "Approve"))
                {
                    ShowStatus("Network/controller apply canceled.", 1500, overrideHold: true);
                    return;
                }
            }
        }
        else if (HasAnyNetworkValues(mode, staticIp, staticGateway, staticNetmask, publishIp, publishPort))
        {
            var bulkPreview = $"Apply the current network/controller form to {targets.Count} checked modules using each module's " +
                              "stored write token when available.";
            if (!await ShowTypedConfirmAsync("Apply network / controller settings", bulkPreview, EthernetHighImpactApprovalPhrase, "Approve"))
            {
                ShowStatus("Network/controller apply canceled.", 1500, overrideHold: true);
                return;
            }
        }

        var failures = new List<EthernetModuleOperationFailure>();
        var rebootRequiredAny = false;
        var successCount = 0;

        foreach (var target in targets)
        {
            try
            {
                // The token change runs before the network request for each module. If it throws,
                // that module's network settings are skipped and the failure is recorded. Bulk
                // runs use each module's stored old token, with the editor's old token passed as
                // well.
                await ApplyEthernetTokenChangeAsync(target, newToken, bulkFallbackOldToken, usePerModuleStoredOldToken: targets.Count > 1);
                var values = await ApplyEthernetNetworkConfigAsync(target, mode, staticIp, staticGateway, staticNetmask, publishIp, publishPort);
                // Any one reply with reboot_required equal to "1" is enough to switch the success
                // message to the reboot wording.
                if (values.TryGetValue("reboot_required", out var rebootRequired) && rebootRequired == "1")
                    rebootRequiredAny = true;
                if (targets.Count == 1)
                    ClearEthernetEditorDirtyState(target.MacAddress);
                successCount++;
            }
            catch (Exception ex)
            {
                failures.Add(new EthernetModuleOperationFailure(target, ex.Message));
            }
        }

        // Full success persists and refreshes at once. Partial failure first shows the failure
        // summary, then reports n of m, and persists only when at least one module succeeded.
        if (failures.Count == 0)
        {
            PersistEthernetInventorySync();
            RefreshEthernetInventoryList(overwriteEditorFields: targets.Count == 1);
            ShowStatus(targets.Count == 1
                    ? rebootRequiredAny
                        ? $"Network / controller settings saved on {GetEffectiveEthernetDisplayName(targets[0])}. Reboot the module to apply mode/IP changes."
                        : $"Network / controller settings saved on {GetEffectiveEthernetDisplayName(targets[0])}."
                    : rebootRequiredAny
                        ? $"Network / controller settings saved on {successCount} checked modules. Reboot modules to apply mode/IP changes."
                        : $"Network / controller settings saved on {successCount} checked modules.",
                3200, overrideHold: true);
            return;
        }

        await ShowEthernetBulkFailureSummaryAsync("Apply network / controller settings", targets.Count, failures);

        ShowStatus($"Network / controller settings saved on {successCount} of {targets.Count} modules.", 3500, overrideHold: true);
        if (successCount > 0)
        {
            PersistEthernetInventorySync();
            RefreshEthernetInventoryList(overwriteEditorFields: targets.Count == 1);
        }
    }

    /// <summary>
    /// Reboots a single module through /api/config?reboot=1. Bulk selection is not used here, so
    /// exactly one module must be checked.
    /// </summary>
    private async Task RebootSelectedEthernetModuleAsync()
    {
        if (!await EnsureMfgModeAsync())
            return;

        if (!TryGetSelectedEthernetModule(out var target))
        {
            ShowStatus("Check exactly one discovered Ethernet module to reboot.", 2200, overrideHold: true);
            return;
        }

        try
        {
            EnsureEthernetWriteSucceeded(await GetEthernetApiValuesAsync(target, BuildProtectedEthernetRoute(target, "/api/config?reboot=1")));
            ShowStatus($"Remote reboot requested for {target.DisplayName}. Wait for it to come back online.", 3200, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Ethernet remote reboot failed: {ex.Message}", 3500, overrideHold: true);
        }
    }

    private List<EthernetModuleRecord> GetEthernetActionTargets(bool allowBulk)
    {
        // With "Bulk apply to visible modules" ticked, every module in the filtered inventory list
        // is a target; otherwise only the checked ones.
        return allowBulk && (EthernetBulkApplyCheckBox.IsChecked ?? false)
            ? _ethernetInventorySnapshot.ToList()
            : GetSelectedEthernetModules();
    }

    /// <summary>
    /// Keeps selected clock numbers in the 0 to 127 range and drops duplicates, so [5, 5, 200, 3]
    /// becomes [5, 3].
    /// </summary>
    private List<int> GetCurrentEthernetClockTargets()
    {
        return _selectedClocks
            .Where(x => x >= 0 && x <= 127)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Checks the clock list here as well, so an empty group shows a status message instead of
    /// reaching the exception thrown inside QueueEthernetZoneAsync.
    /// </summary>
    private async Task ApplySelectedEthernetZoneAsync()
    {
        var modules = GetEthernetActionTargets(allowBulk: true);
        if (modules.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, overrideHold: true);
            return;
        }

        var state = CaptureCurrentState();
        var targets = GetEthernetClockTargets(state);
        if (targets.Count == 0)
        {
            ShowStatus("Current group has no valid clock numbers to send.", 2400, overrideHold: true);
            return;
        }

        try
        {
            await QueueEthernetZoneAsync(modules, state);
            // The count is clocks per module, not total requests: 4 clocks across 3 modules still
            // reports 4 clock(s).
            ShowStatus(modules.Count == 1
                ? $"Queued zone update to {targets.Count} clock(s) through {GetEffectiveEthernetDisplayName(modules[0])}."
                : $"Queued zone update to {targets.Count} clock(s) across {modules.Count} checked modules.", 2400, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Ethernet zone update failed: {ex.Message}", 3500, overrideHold: true);
        }
    }

    /// <summary>
    /// Same flow as the zone send. Invalid brightness values surface through the catch as the
    /// exception message from QueueEthernetBrightnessAsync.
    /// </summary>
    private async Task ApplySelectedEthernetBrightnessAsync()
    {
        var modules = GetEthernetActionTargets(allowBulk: true);
        if (modules.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, overrideHold: true);
            return;
        }

        var state = CaptureCurrentState();
        var targets = GetEthernetClockTargets(state);
        if (targets.Count == 0)
        {
            ShowStatus("Current group has no valid clock numbers to send.", 2400, overrideHold: true);
            return;
        }

        try
        {
            await QueueEthernetBrightnessAsync(modules, state);
            ShowStatus(modules.Count == 1
                ? $"Queued brightness update to {targets.Count} clock(s) through {GetEffectiveEthernetDisplayName(modules[0])}."
                : $"Queued brightness update to {targets.Count} clock(s) across {modules.Count} checked modules.", 2400, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Ethernet brightness update failed: {ex.Message}", 3500, overrideHold: true);
        }
    }

    /// <summary>
    /// Passes the query string to /api/ui exactly as given. Callers must supply already-escaped
    /// text, and the first failing module stops the rest.
    /// </summary>
    private async Task SendSelectedEthernetUiRequestAsync(string query, string successMessage)
    {
        var modules = GetEthernetActionTargets(allowBulk: true);
        if (modules.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, overrideHold: true);
            return;
        }

        try
        {
            foreach (var module in modules)
                EnsureEthernetWriteSucceeded(await GetEthernetApiValuesAsync(module, BuildProtectedEthernetRoute(module, $"/api/ui?{query}")));

            ShowStatus(modules.Count == 1
                ? $"{successMessage} ({GetEffectiveEthernetDisplayName(modules[0])})"
                : $"{successMessage} on {modules.Count} checked modules.", 2200, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Ethernet UI request failed: {ex.Message}", 3500, overrideHold: true);
        }
    }

    /// <summary>
    /// Sends lock=1 to each target's /api/config in turn, with manufacturing mode required first.
    /// </summary>
    private async Task LockSelectedEthernetServiceWindowAsync()
    {
        if (!await EnsureMfgModeAsync())
            return;

        var modules = GetEthernetActionTargets(allowBulk: true);
        if (modules.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, overrideHold: true);
            return;
        }

        try
        {
            foreach (var module in modules)
                EnsureEthernetWriteSucceeded(await GetEthernetApiValuesAsync(module, BuildProtectedEthernetRoute(module, "/api/config?lock=1")));

            ShowStatus(modules.Count == 1
                ? $"Service window locked on {GetEffectiveEthernetDisplayName(modules[0])}."
                : $"Service windows locked on {modules.Count} checked modules.", 2400, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Ethernet service-window lock failed: {ex.Message}", 3500, overrideHold: true);
        }
    }

    /// <summary>
    /// The label comes from the module's metadata when present: the friendly name, then the site
    /// label, each trimmed. Otherwise the effective display name is used.
    /// </summary>
    private string GetSuggestedEthernetUiText(EthernetModuleRecord module)
    {
        var metadata = GetEthernetMetadata(module.MacAddress);
        if (metadata != null)
        {
            if (!string.IsNullOrWhiteSpace(metadata.FriendlyName))
                return metadata.FriendlyName.Trim();
            if (!string.IsNullOrWhiteSpace(metadata.SiteLabel))
                return metadata.SiteLabel.Trim();
        }

        return GetEffectiveEthernetDisplayName(module);
    }

    /// <summary>
    /// Trimmed text from the captured state decides the mode: non-empty text goes to every module,
    /// and empty text lets each module use its own suggested label.
    /// </summary>
    private async Task SendSelectedEthernetUiTextAsync()
    {
        var modules = GetEthernetActionTargets(allowBulk: true);
        if (modules.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, overrideHold: true);
            return;
        }

        var state = CaptureCurrentState();
        var typedText = state.TextDisplay?.Trim() ?? string.Empty;

        try
        {
            await QueueEthernetUiTextAsync(modules, typedText);
            ShowStatus(modules.Count == 1
                ? $"UI text queued ({GetEffectiveEthernetDisplayName(modules[0])})."
                : $"UI text queued on {modules.Count} checked modules.", 2200, overrideHold: true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Ethernet UI text failed: {ex.Message}", 3500, overrideHold: true);
        }
    }
}
