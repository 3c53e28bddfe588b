/*
 * Keeps the Ethernet clock-module inventory panel in step with the set of checked modules. It
 * fills or clears the configuration editor and enables the single-device buttons. It writes the
 * selection context, summary and empty-state text, filters and sorts the inventory list, and turns
 * each module's state into a status label with colours. It also builds the warning and approval
 * texts shown before controller, publish or security fields change. UpdateSelectedEthernetModuleUi
 * is the hub that calls most of the rest. It relies on shared state: _ethernetEditorDirty and
 * _ethernetEditorContextMac decide whether pending edits survive a selection change,
 * _isUpdatingEthernetEditors marks writes made from code, and _ethernetRefreshStatusByMac
 * overrides the status derived from the reported sync state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GaldeRix.Core.Models;

namespace GaldeRix.App;

public partial class MainWindow
{
    /// <summary>
    /// Copies one record into every editor control. A publish port of 0 or below shows as blank.
    /// Any IpMode other than "static" (case-insensitive) selects "dhcp", so "STATIC" gives "static"
    /// and "" gives "dhcp". Friendly name and site label come from the metadata stored under the
    /// MAC, not from the record, and are blank when no metadata exists. Every caller here wraps
    /// this in the _isUpdatingEthernetEditors flag.
    /// </summary>
    private void ApplyEthernetModuleValuesToEditor(EthernetModuleRecord record)
    {
        EthernetModuleIpTextBox.Text = record.IpAddress;
        EthernetNtpServerTextBox.Text = record.NtpServer;
        EthernetQueryIntervalTextBox.Text = GetRecordQueryIntervalText(record);
        EthernetPublishIpTextBox.Text = record.PublishIp;
        EthernetPublishPortTextBox.Text = record.PublishPort > 0 ? record.PublishPort.ToString() : string.Empty;
        // ----- Static-IP editor fields -----
        EthernetStaticIpTextBox.Text = record.StaticIp;
        EthernetStaticGatewayTextBox.Text = record.StaticGateway;
        EthernetStaticNetmaskTextBox.Text = record.StaticNetmask;
        EthernetIpModeComboBox.SelectedItem = string.Equals(record.IpMode, "static", StringComparison.OrdinalIgnoreCase) ? "static" : "dhcp";
        EthernetFriendlyNameTextBox.Text = GetEthernetMetadata(record.MacAddress)?.FriendlyName ?? string.Empty;
        EthernetSiteLabelTextBox.Text = GetEthernetMetadata(record.MacAddress)?.SiteLabel ?? string.Empty;
    }

    /// <summary>
    /// Each button is null-checked, so this can run before those controls exist. Network apply
    /// passes the full count to IsEthernetNetworkApplyEnabled, while load and remote reboot need
    /// exactly one checked module.
    /// </summary>
    private void UpdateEthernetSingleDeviceActionState(int selectedCount)
    {
        var singleSelection = selectedCount == 1;

        if (EthernetApplyNetworkButton is not null)
        {
            EthernetApplyNetworkButton.IsEnabled = IsEthernetNetworkApplyEnabled(selectedCount);
        }

        if (EthernetLoadCheckedDeviceButton is not null)
        {
            EthernetLoadCheckedDeviceButton.IsEnabled = singleSelection;
        }

        if (EthernetRemoteRebootButton is not null)
        {
            EthernetRemoteRebootButton.IsEnabled = singleSelection;
        }
    }

    /// <summary>
    /// Handles three cases: zero, several or one checked module. Passing overwriteEditorFields as
    /// false refreshes the status and context texts but never replaces editor text.
    /// </summary>
    private void UpdateSelectedEthernetModuleUi(bool overwriteEditorFields = true)
    {
        var selectedModules = GetSelectedEthernetModules();
        // This is true only when overwriting was asked for, the editor holds unsaved edits, and
        // those edits were made for this same single module (MAC compared case-insensitively). The
        // single-module branch then leaves the editor alone. For example, if edits were made for
        // module A and A alone is re-checked, the edits are kept; if module B is checked, the
        // editor is overwritten.
        var hadPendingEthernetEditorValues = overwriteEditorFields
            && _ethernetEditorDirty
            && selectedModules.Count == 1
            && string.Equals(_ethernetEditorContextMac, selectedModules[0].MacAddress, StringComparison.OrdinalIgnoreCase);

        // These refreshes run before the count branches, so summary, card visuals, profile
        // preview, buttons and token fields reflect the new selection in all three cases.
        UpdateEthernetSelectionSummary(selectedModules.Count);
        UpdateEthernetInventoryVisualStates();
        UpdateEthernetProfilePreview();
        UpdateEthernetSingleDeviceActionState(selectedModules.Count);
        SyncEthernetTokenFieldsForSelection(selectedModules, overwriteEditorFields);

        if (selectedModules.Count == 0)
        {
            ApplyEthernetSelectionContext(
                "No module checked. Check devices in Clock inventory to target Ethernet sends and checked-device configuration actions.",
                warning: false);
            // The form-source text is replaced only when nothing is pending, so the description of
            // where unsaved editor values came from is kept.
            if (!_ethernetEditorDirty)
            {
                _ethernetFormSourceDescription = "Check one device to load its current module configuration into the form, or load a saved profile.";
                UpdateEthernetFormSourcePreview();
            }
            SetEthernetMetadataEditorsEnabled(false);

            // Fields are blanked only when there are no pending edits, and IP mode falls back to
            // "dhcp". The flag is reset in finally, so a throwing write cannot leave it set.
            if (overwriteEditorFields && !_ethernetEditorDirty)
            {
                _isUpdatingEthernetEditors = true;
                try
                {
                    EthernetModuleIpTextBox.Text = string.Empty;
                    EthernetNtpServerTextBox.Text = string.Empty;
                    EthernetQueryIntervalTextBox.Text = string.Empty;
                    EthernetPublishIpTextBox.Text = string.Empty;
                    EthernetPublishPortTextBox.Text = string.Empty;
                    EthernetStaticIpTextBox.Text = string.Empty;
                    EthernetStaticGatewayTextBox.Text = string.Empty;
                    EthernetStaticNetmaskTextBox.Text = string.Empty;
                    EthernetIpModeComboBox.SelectedItem = "dhcp";
                    EthernetFriendlyNameTextBox.Text = string.Empty;
                    EthernetSiteLabelTextBox.Text = string.Empty;
                }
                finally
                {
                    _isUpdatingEthernetEditors = false;
                }
            }
            UpdateEthernetConfigModeUi();
            UpdateContextTransportStatus();
            return;
        }

        if (selectedModules.Count > 1)
        {
            // With several modules, the form is filled from the first one only when all report
            // comparable config and nothing is pending. ClearEthernetEditorDirtyState gets null
            // because the editor is not tied to one MAC.
            var sharedConfig = ModuleRecordsShareComparableConfig(selectedModules);
            var multiHint = sharedConfig
                ? $"{FormatCheckedModuleCountPhrase(selectedModules.Count)} selected. These modules report matching module settings, so the form can represent the shared values. " +
                  "Bulk Set token and DHCP network apply are available; static IP network apply requires one module."
                : $"{FormatCheckedModuleCountPhrase(selectedModules.Count)} selected. Warning: the checked modules report multiple different module configurations.";
            ApplyEthernetSelectionContext(
                multiHint,
                warning: !sharedConfig);

            if (sharedConfig && overwriteEditorFields && !_ethernetEditorDirty)
            {
                _isUpdatingEthernetEditors = true;
                try
                {
                    ApplyEthernetModuleValuesToEditor(selectedModules[0]);
                    ClearEthernetEditorDirtyState(null);
                }
                finally
                {
                    _isUpdatingEthernetEditors = false;
                }
                _ethernetFormSourceDescription = BuildSelectedEthernetModulesPreview(selectedModules);
                UpdateEthernetFormSourcePreview();
            }
            else if (!sharedConfig)
            {
                _ethernetFormSourceDescription = BuildSelectedEthernetModulesPreview(selectedModules);
                UpdateEthernetFormSourcePreview();
            }

            // Friendly name and site label are stored per MAC, so their editors are disabled for a
            // multi-selection, and their text is cleared unless edits are pending.
            SetEthernetMetadataEditorsEnabled(false);
            if (overwriteEditorFields && !_ethernetEditorDirty)
            {
                _isUpdatingEthernetEditors = true;
                try
                {
                    EthernetFriendlyNameTextBox.Text = string.Empty;
                    EthernetSiteLabelTextBox.Text = string.Empty;
                }
                finally
                {
                    _isUpdatingEthernetEditors = false;
                }
            }
            UpdateEthernetConfigModeUi();
            UpdateContextTransportStatus();
            return;
        }

        // From here exactly one module is checked, because the zero and multi cases have returned.
        var record = selectedModules[0];
        SetEthernetMetadataEditorsEnabled(true);

        // Pending edits for this same MAC are not replaced. Any other case reloads the editor from
        // the live record and binds the dirty state to this MAC.
        if (overwriteEditorFields && !hadPendingEthernetEditorValues)
        {
            _isUpdatingEthernetEditors = true;
            try
            {
                ApplyEthernetModuleValuesToEditor(record);
                ClearEthernetEditorDirtyState(record.MacAddress);
            }
            finally
            {
                _isUpdatingEthernetEditors = false;
            }
            _ethernetFormSourceDescription = BuildSelectedEthernetModulesPreview(selectedModules);
            UpdateEthernetFormSourcePreview();
        }
        // The warning reads the editor after this module's values are loaded into it.
        var controlWarning = BuildEthernetControlWarning(record);
        // An empty warning string adds nothing and leaves the context unflagged. Any warning is
        // appended after " | Warning: " and sets warning to true.
        var modeNote = controlWarning.Length > 0 ? " | Warning: " + controlWarning : string.Empty;
        ApplyEthernetSelectionContext(
            $"{GetEffectiveEthernetDisplayName(record)}{(string.IsNullOrWhiteSpace(GetEffectiveEthernetSiteLabel(record)) ? string.Empty : " | " + GetEffectiveEthernetSiteLabel(record))} | IP {record.IpAddress} | MAC {record.MacAddress} | sync {record.SyncState}{(IsEthernetModuleHidden(record) ? " | hidden" : string.Empty)}{modeNote}",
            warning: controlWarning.Length > 0);
        UpdateEthernetConfigModeUi();
        UpdateContextTransportStatus();
    }

    private void UpdateEthernetSelectionSummary(int selectedCount)
    {
        // The visible count is the filtered snapshot shown in the list, not the whole catalog.
        var visibleCount = _ethernetInventorySnapshot.Count;
        var hiddenLabel = EthernetShowHiddenCheckBox.IsChecked == true ? " (including hidden)" : string.Empty;
        EthernetSelectionSummaryText.Text = $"{selectedCount} checked | {visibleCount} visible{hiddenLabel}";
    }

    private void UpdateEthernetInventoryEmptyStateUi()
    {
        // Returns without doing anything while the list or empty-state controls are absent.
        if (EthernetInventoryEmptyStateBorder is null || EthernetInventoryListScrollViewer is null)
        {
            return;
        }

        // The empty-state border and the list are shown alternately, never both.
        var hasVisibleInventory = _ethernetInventorySnapshot.Count > 0;
        EthernetInventoryEmptyStateBorder.IsVisible = !hasVisibleInventory;
        EthernetInventoryListScrollViewer.IsVisible = hasVisibleInventory;

        if (hasVisibleInventory || EthernetInventoryEmptyStateText is null)
        {
            return;
        }

        var catalogCount = _ethernetInventoryCatalog.Count;
        var inventoryCount = _ethernetInventory.Snapshot().Count;
        // An unchecked "Show hidden" counts as a filter, because hiding modules alone can empty
        // the list.
        var hasFilter = !string.IsNullOrWhiteSpace(EthernetNameFilterTextBox.Text)
            || !string.IsNullOrWhiteSpace(EthernetSiteFilterTextBox.Text)
            || EthernetShowHiddenCheckBox.IsChecked != true;

        // Arms are tried in order. A non-empty catalog with any filter gives the filter hint. An
        // empty catalog gives a listener hint that depends on whether _ethernetListenerCts is
        // null. A catalog with no live inventory asks to start the listener whatever its state.
        // Otherwise the text depends on whether the listener is running.
        EthernetInventoryEmptyStateText.Text = catalogCount switch
        {
            > 0 when hasFilter => "No Ethernet modules match the current filters or visibility options. Clear filters or enable Show hidden modules.",
            0 => _ethernetListenerCts is null
                ? "No Ethernet modules in inventory yet. Start Listener in the Ethernet toolbar, wait for publish packets, or import a saved inventory file."
                : $"Waiting for NTP_clock-9.0 publish packets on UDP {ParseEthernetListenPortOrDefault()}.",
            _ when inventoryCount == 0 => $"{catalogCount} saved clock(s) in inventory. Start Listener in the Ethernet toolbar to refresh live status when modules are online.",
            _ when _ethernetListenerCts is null => $"{catalogCount} saved clock(s) in inventory. Start Listener in the Ethernet toolbar to refresh live status.",
            _ => $"Waiting for NTP_clock-9.0 publish packets on UDP {ParseEthernetListenPortOrDefault()}."
        };
    }

    private static bool ContainsOrdinalIgnoreCase(string value, string fragment)
    {
        return value.Contains(fragment, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empty filters match everything. A name filter passes on a case-insensitive substring of the
    /// effective name, the raw DisplayName, the MAC or the IP, so "10.0.1" matches IP 10.0.1.20.
    /// The site filter checks only the effective site label, and both filters must pass.
    /// </summary>
    private bool MatchesEthernetInventoryFilters(EthernetModuleRecord record)
    {
        var nameFilter = EthernetNameFilterTextBox.Text?.Trim() ?? string.Empty;
        var siteFilter = EthernetSiteFilterTextBox.Text?.Trim() ?? string.Empty;

        var effectiveName = GetEffectiveEthernetDisplayName(record);
        var effectiveSite = GetEffectiveEthernetSiteLabel(record);

        if (nameFilter.Length > 0 &&
            !ContainsOrdinalIgnoreCase(effectiveName, nameFilter) &&
            !ContainsOrdinalIgnoreCase(record.DisplayName ?? string.Empty, nameFilter) &&
            !ContainsOrdinalIgnoreCase(record.MacAddress, nameFilter) &&
            !ContainsOrdinalIgnoreCase(record.IpAddress, nameFilter))
        {
            return false;
        }

        if (siteFilter.Length > 0 && !ContainsOrdinalIgnoreCase(effectiveSite, siteFilter))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The rank comes from the status label chosen by GetEthernetStatusVisuals, and lower ranks
    /// sort first. Any label not listed ranks 9, after "Unknown".
    /// </summary>
    private int GetEthernetStatusSortRank(EthernetModuleRecord record)
    {
        var (status, _, _, _) = GetEthernetStatusVisuals(record);
        return status switch
        {
            "Synced" => 0,
            "No response" => 1,
            "Failed" => 2,
            "Offline" => 3,
            "Stale" => 4,
            "Waiting" => 5,
            "Unsynced" => 6,
            "Unconfigured" => 7,
            "Unknown" => 8,
            _ => 9
        };
    }

    private static uint ParseSortableIp(string ip)
    {
        var parts = (ip ?? string.Empty).Split('.');
        if (parts.Length != 4)
        {
            return uint.MaxValue;
        }

        uint value = 0;
        foreach (var part in parts)
        {
            if (!byte.TryParse(part, out var octet))
            {
                return uint.MaxValue;
            }

            value = (value << 8) | octet;
        }

        return value;
    }
    /// <summary>
    /// Stores the latest refresh outcome under the normalized MAC, and a later outcome for the same
    /// MAC overwrites it. Records whose key is blank are not stored.
    /// </summary>
    private void SetEthernetRefreshStatus(EthernetModuleRecord record, EthernetRefreshStatus status)
    {
        var key = NormalizeEthernetMacKey(record.MacAddress);
        if (!string.IsNullOrWhiteSpace(key))
        {
            _ethernetRefreshStatusByMac[key] = status;
        }
    }

    /// <summary>
    /// Uses the same key normalization as SetEthernetRefreshStatus, so both methods agree on how a
    /// MAC is written.
    /// </summary>
    private bool TryGetEthernetRefreshStatus(EthernetModuleRecord record, out EthernetRefreshStatus status)
    {
        var key = NormalizeEthernetMacKey(record.MacAddress);
        return _ethernetRefreshStatusByMac.TryGetValue(key, out status);
    }
    private List<EthernetModuleRecord> SortEthernetInventoryRecords(IEnumerable<EthernetModuleRecord> records)
    {
        // The sort mode is the combo's text, trimmed and lowercased. A missing selection gives
        // "sync", and any unrecognized value falls to the status ordering.
        var sortMode = EthernetInventorySortComboBox.SelectedItem?.ToString()?
            .Trim()
            .ToLowerInvariant() ?? "sync";

        // "ip" sorts by numeric IP then MAC, "mac" sorts by MAC then display name, and the default
        // sorts by status rank, display name, then MAC. Each mode returns a new list.
        return sortMode switch
        {
            "ip" => records
                .OrderBy(x => ParseSortableIp(x.IpAddress))
                .ThenBy(x => x.MacAddress ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList(),

            "mac" => records
                .OrderBy(x => x.MacAddress ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => GetEffectiveEthernetDisplayName(x), StringComparer.OrdinalIgnoreCase)
                .ToList(),

            _ => records
                .OrderBy(x => GetEthernetStatusSortRank(x))
                .ThenBy(x => GetEffectiveEthernetDisplayName(x), StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.MacAddress ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    /// <summary>
    /// Returns the status label plus badge background, badge foreground and card background as hex
    /// colours. A refresh outcome recorded for the MAC wins over the reported sync state and age.
    /// </summary>
    private (string Status, string BadgeBackground, string BadgeForeground, string CardBackground) GetEthernetStatusVisuals(EthernetModuleRecord record)
    {
        if (TryGetEthernetRefreshStatus(record, out var refreshStatus))
        {
            return refreshStatus switch
            {
                EthernetRefreshStatus.Synced => ("Synced", "#D7F0DD", "#1F5F3B", "#F4FBF6"),
                EthernetRefreshStatus.Offline => ("Offline", "#E5E7EB", "#475569", "#F7F8FA"),
                EthernetRefreshStatus.NoResponse => ("No response", "#FFE8BA", "#7A4A00", "#FFF8E8"),
                EthernetRefreshStatus.Failed => ("Failed", "#FAD4D4", "#8A1F1F", "#FFF0F0"),
                _ => ("Unknown", "#E5E7EB", "#475569", "#F8FAFC")
            };
        }

        // A module never seen gets TimeSpan.MaxValue as its age. That value is at least any
        // threshold, so it always shows as Offline.
        var syncState = (record.SyncState ?? string.Empty).Trim().ToUpperInvariant();
        var age = record.LastSeenUtc.HasValue
            ? DateTimeOffset.UtcNow - record.LastSeenUtc.Value
            : TimeSpan.MaxValue;

        if (age >= EthernetOfflineAge)
        {
            return ("Offline", "#E5E7EB", "#475569", "#F7F8FA");
        }

        // Synced states are exact matches after trim and uppercase, so " locked " counts but
        // "LOCKED-GPS" does not.
        var isSyncedState =
            syncState == "OK" ||
            syncState == "SYNC" ||
            syncState == "SYNCED" ||
            syncState == "LOCK" ||
            syncState == "LOCKED";

        // The bad-state test is a substring match, so for example "NOSYNC" or "ERROR_2" counts as
        // bad.
        var isBadState =
            syncState.Contains("WAIT", StringComparison.Ordinal) ||
            syncState.Contains("NO", StringComparison.Ordinal) ||
            syncState.Contains("UNSYNC", StringComparison.Ordinal) ||
            syncState.Contains("ERR", StringComparison.Ordinal) ||
            syncState.Contains("FAIL", StringComparison.Ordinal);

        // The order of checks matters: age staleness is tested before Synced, and UNCONFIG and
        // WAIT are tested before the general bad-state test. So "WAITING" shows as Waiting rather
        // than Unsynced.
        if (isSyncedState && age >= EthernetStaleWarnAge)
        {
            return ("Stale", "#DCE7DD", "#355E45", "#F4F8F4");
        }

        if (isSyncedState)
        {
            return ("Synced", "#D7F0DD", "#1F5F3B", "#F4FBF6");
        }

        if (syncState.Contains("UNCONFIG", StringComparison.Ordinal))
        {
            return ("Unconfigured", "#FFF2D8", "#7A4A00", "#FFF9EE");
        }

        if (syncState.Contains("WAIT", StringComparison.Ordinal))
        {
            return ("Waiting", "#DCE5EF", "#36516D", "#F4F7FB");
        }

        if (isBadState)
        {
            return ("Unsynced", "#DCE5EF", "#36516D", "#F4F7FB");
        }

        return ("Unknown", "#E5E7EB", "#475569", "#F8FAFC");
    }

    /// <summary>
    /// Returns the form-source description for zero, several matching, several differing, or one
    /// module. The zero-module text is the same prompt that UpdateSelectedEthernetModuleUi sets
    /// directly.
    /// </summary>
    private string BuildSelectedEthernetModulesPreview(IReadOnlyList<EthernetModuleRecord> records)
    {
        if (records.Count == 0)
        {
            return "Check one device to load its current module configuration into the form, or load a saved profile.";
        }

        if (records.Count > 1)
        {
            if (ModuleRecordsShareComparableConfig(records))
            {
                var sample = records[0];
                return $"{FormatCheckedModuleCountPhrase(records.Count)} report matching module settings. " +
                       $"The form can represent the shared values from {GetEffectiveEthernetDisplayName(sample)} and peers.";
            }

            return $"{FormatCheckedModuleCountPhrase(records.Count)} report multiple different module configurations. " +
                   "The form values were left unchanged so you can decide whether to check one module or load a profile into the form.";
        }

        var record = records[0];
        var siteLabel = GetEffectiveEthernetSiteLabel(record);
        // The site label appears in brackets only when it is non-blank.
        return $"{GetEffectiveEthernetDisplayName(record)}{(string.IsNullOrWhiteSpace(siteLabel) ? string.Empty : " [" + siteLabel + "]")} " +
               $"loaded the form from live module values. IP {record.IpAddress} | sync {record.SyncState}.";
    }

    /// <summary>
    /// Compares the pending editor values for controller IP, publish port and token with what the
    /// module reports. It reads the editor, so it must run after the editor has been filled.
    /// </summary>
    private string BuildEthernetControlWarning(EthernetModuleRecord record)
    {
        var pendingPublishIp = EthernetPublishIpTextBox.Text?.Trim() ?? string.Empty;
        var pendingPublishPort = EthernetPublishPortTextBox.Text?.Trim() ?? string.Empty;
        var writeToken = GetEthernetWriteToken();
        var warnings = new List<string>();

        if (IsBlankOrZeroEthernetIp(pendingPublishIp))
        {
            warnings.Add(IsBlankOrZeroEthernetIp(record.PublishIp)
                ? "Controller-authorized remote writes are currently disabled because Controller IP is blank or 0.0.0.0 on the module."
                : "Pending editor values would clear Controller IP and disable controller-authorized remote writes after Apply network / controller settings.");
        }
        else if (!IsBlankOrZeroEthernetIp(record.PublishIp) &&
                 !string.Equals(pendingPublishIp, record.PublishIp, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"Pending editor values would move controller authorization from {record.PublishIp} to {pendingPublishIp}.");
        }

        // The port warning needs a non-blank pending port, a positive module port, and text that
        // differs. So "05000" against 5000 still warns, and a blank pending port never does.
        if (!string.IsNullOrWhiteSpace(pendingPublishPort) &&
            record.PublishPort > 0 &&
            !string.Equals(pendingPublishPort, record.PublishPort.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"Pending editor values would change publish UDP port from {record.PublishPort} to {pendingPublishPort}.");
        }

        if (record.WriteTokenConfigured && string.IsNullOrWhiteSpace(writeToken))
        {
            warnings.Add("This module reports that a write token is configured. Leave the current token in the editor before protected write actions.");
        }

        // Warnings are joined with spaces, and Distinct drops duplicates. The result is an empty
        // string when there are no warnings, which callers treat as no warning.
        return string.Join(" ", warnings.Distinct());
    }

    /// <summary>
    /// Null, whitespace and empty are all treated as equal, and the comparison ignores case, write
    /// tokens included.
    /// </summary>
    private static bool TrimmedTextEquals(string? left, string? right)
    {
        return string.Equals(
            left?.Trim() ?? string.Empty,
            right?.Trim() ?? string.Empty,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true if the profile's publish IP, publish port or write token differs from what the
    /// editor currently holds.
    /// </summary>
    private bool ProfileChangesControllerSecurityFields(EthernetConfigProfileEntry entry)
    {
        return !TrimmedTextEquals(entry.PublishIp, EthernetPublishIpTextBox.Text) ||
               !TrimmedTextEquals(entry.PublishPort, EthernetPublishPortTextBox.Text) ||
               !TrimmedTextEquals(entry.WriteToken, EthernetWriteTokenTextBox.Text);
    }

    private string BuildProfileSecurityApprovalMessage(string profileName, EthernetConfigProfileEntry entry)
    {
        // Tokens are described only as present or empty, so the message never shows a token's
        // value.
        var lines = new List<string>
        {
            $"Profile \"{profileName}\" includes controller/security fields that differ from the current editor.",
            string.Empty,
            "Current controller / publish target: " + DescribeEthernetControllerTarget(
                EthernetPublishIpTextBox.Text,
                EthernetPublishPortTextBox.Text),
            "Profile controller / publish target: " + DescribeEthernetControllerTarget(entry.PublishIp, entry.PublishPort),
            "Current write token: " + DescribeEthernetTokenState(EthernetWriteTokenTextBox.Text),
            "Profile write token: " + DescribeEthernetTokenState(entry.WriteToken),
            string.Empty,
            "Applying these fields can transfer or disable controller-authorized remote writes."
        };
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns true when at least one of the six values is non-blank, and false only when all are
    /// null or whitespace.
    /// </summary>
    private static bool HasAnyNetworkValues(
        string mode,
        string staticIp,
        string staticGateway,
        string staticNetmask,
        string publishIp,
        string publishPort)
        => !string.IsNullOrWhiteSpace(mode) ||
           !string.IsNullOrWhiteSpace(staticIp) ||
           !string.IsNullOrWhiteSpace(staticGateway) ||
           !string.IsNullOrWhiteSpace(staticNetmask) ||
           !string.IsNullOrWhiteSpace(publishIp) ||
           !string.IsNullOrWhiteSpace(publishPort);

    private bool RequiresHighImpactNetworkApproval(
        EthernetModuleRecord record,
        string publishIp,
        string publishPort)
    {
        if (!TrimmedTextEquals(record.PublishIp, publishIp) ||
            !TrimmedTextEquals(record.PublishPort > 0 ? record.PublishPort.ToString() : string.Empty, publishPort))
        {
            return true;
        }

        if (IsBlankOrZeroEthernetIp(publishIp))
        {
            return true;
        }

        return false;
    }

    private string BuildNetworkApprovalMessage(
        EthernetModuleRecord record,
        string mode,
        string staticIp,
        string staticGateway,
        string staticNetmask,
        string publishIp,
        string publishPort)
    {
        // Blank values print as "--". The last line is chosen by whether the requested controller
        // IP would disable authorized remote writes.
        var lines = new List<string>
        {
            $"You are about to change network / controller settings on {GetEffectiveEthernetDisplayName(record)}.",
            string.Empty,
            $"Mode: {(string.IsNullOrWhiteSpace(record.IpMode) ? "--" : record.IpMode)} -> {(string.IsNullOrWhiteSpace(mode) ? "--" : mode)}",
            $"Static IP / GW / mask: {(string.IsNullOrWhiteSpace(record.StaticIp) ? "--" : record.StaticIp)} / {(string.IsNullOrWhiteSpace(record.StaticGateway) ? "--" : record.StaticGateway)} / {(string.IsNullOrWhiteSpace(record.StaticNetmask) ? "--" : record.StaticNetmask)}",
            $"Requested static IP / GW / mask: {(string.IsNullOrWhiteSpace(staticIp) ? "--" : staticIp)} / {(string.IsNullOrWhiteSpace(staticGateway) ? "--" : staticGateway)} / {(string.IsNullOrWhiteSpace(staticNetmask) ? "--" : staticNetmask)}",
            "Current controller / publish target: " + DescribeEthernetControllerTarget(record.PublishIp, record.PublishPort > 0 ? record.PublishPort.ToString() : string.Empty),
            "Requested controller / publish target: " + DescribeEthernetControllerTarget(publishIp, publishPort),
            string.Empty,
            IsBlankOrZeroEthernetIp(publishIp)
                ? "Warning: blank or 0.0.0.0 Controller IP disables controller-authorized remote writes until a service window or new controller IP is set."
                : "Warning: changing Controller IP or publish port can hand control to a different PC or break the current remote-management path."
        };
        return string.Join(Environment.NewLine, lines);
    }

    private string BuildPublishProfileApprovalMessage(
        string profileName,
        EthernetConfigProfileEntry entry,
        IReadOnlyList<EthernetModuleRecord> modules)
    {
        // The target is named when one module is checked, and given as a count otherwise.
        var lines = new List<string>
        {
            $"Profile \"{profileName}\" will publish network/controller settings to {(modules.Count == 1 ? GetEffectiveEthernetDisplayName(modules[0]) : $"{modules.Count} checked modules")}.",
            string.Empty,
            "Controller / publish target: " + DescribeEthernetControllerTarget(entry.PublishIp, entry.PublishPort),
            "Write token in profile: " + DescribeEthernetTokenState(entry.WriteToken),
            $"IP mode: {(string.IsNullOrWhiteSpace(entry.IpMode) ? "--" : entry.IpMode)}",
            $"Static IP / GW / mask: {(string.IsNullOrWhiteSpace(entry.StaticIp) ? "--" : entry.StaticIp)} / {(string.IsNullOrWhiteSpace(entry.StaticGateway) ? "--" : entry.StaticGateway)} / {(string.IsNullOrWhiteSpace(entry.StaticNetmask) ? "--" : entry.StaticNetmask)}",
            string.Empty,
            "Review these values carefully. Network/controller changes can interrupt remote control or move authorization to another PC."
        };
        return string.Join(Environment.NewLine, lines);
    }
    private void UpdateEthernetProfilePreview()
    {
        // Shows a prompt when no saved profile is selected, and the profile's summary otherwise.
        if (!TryGetSelectedEthernetConfigProfile(out var profileName, out var entry))
        {
            EthernetSelectedProfilePreviewText.Text = "Select a saved Ethernet profile to preview what it contains.";
            return;
        }

        EthernetSelectedProfilePreviewText.Text = BuildEthernetConfigSummary(
            profileName,
            entry.NtpServer,
            entry.QueryIntervalMinutes,
            entry.IpMode,
            entry.StaticIp,
            entry.StaticGateway,
            entry.StaticNetmask,
            entry.PublishIp,
            entry.PublishPort,
            entry.WriteToken,
            entry.IncludeNetworkSettings,
            entry.Group,
            entry.UiText);
    }

    private static bool IsBlankOrZeroEthernetIp(string? value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length == 0 || string.Equals(trimmed, "0.0.0.0", StringComparison.OrdinalIgnoreCase);
    }

    private static string DescribeEthernetControllerTarget(string? publishIp, string? publishPort)
    {
        var port = string.IsNullOrWhiteSpace(publishPort) ? "--" : publishPort.Trim();
        if (IsBlankOrZeroEthernetIp(publishIp))
        {
            return $"disabled (no authorized controller) | UDP {port}";
        }

        return $"{publishIp!.Trim()}:{port}";
    }

    /// <summary>
    /// Reports only whether a token is present, never its value.
    /// </summary>
    private static string DescribeEthernetTokenState(string? writeToken)
        => string.IsNullOrWhiteSpace(writeToken) ? "empty in editor" : "present in editor";
}
