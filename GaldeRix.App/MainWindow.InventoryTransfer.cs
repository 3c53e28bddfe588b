/*
 * Moves the saved clock inventory in and out of JSON or CSV files, and manages the write tokens
 * that protect an Ethernet clock's configuration. On import, the selected target picks a parser,
 * and the file picker supplies a local path. The parsed document then goes through
 * FinishInventoryImport, which merges entries into _ethernetInventoryCatalog and
 * _ethernetInventory, persists them and refreshes the list. Export either hands off to the JSON
 * exporter or builds CSV rows from a catalog snapshot. The token helpers resolve an old token,
 * build an /api/config route, send it and record the new token in metadata. The members at the end
 * do nothing or return fixed values for tab and manufacturing-mode hooks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Compared ordinally against the trimmed combo selection. If the selected text matches neither
    /// constant, import does nothing and export falls through to CSV.
    /// </summary>
    private const string InventoryJsonTarget = "Clock inventory (JSON)";
    private const string InventoryCsvTarget = "Clock inventory (CSV)";
    /// <summary>
    /// Caps the failure lines in the bulk summary. For example, 25 failures list the first 20,
    /// followed by "... and 5 more.".
    /// </summary>
    private const int MaxListedBulkFailures = 20;

    /// <summary>
    /// Clears the write token and its timestamp only on the entry returned by CloneEntry, so the
    /// catalog entry passed in as source is not modified here.
    /// </summary>
    private static EthernetClockInventoryEntry CloneInventoryEntryForExport(string macAddress, EthernetClockInventoryEntry source, bool includeWriteTokens)
    {
        var clone = EthernetClockInventoryMerge.CloneEntry(macAddress, source);
        if (!includeWriteTokens)
        {
            clone.WriteToken = string.Empty;
            clone.WriteTokenUpdatedUtc = null;
        }

        return clone;
    }

    /// <summary>
    /// The SelectionChanged handler is attached after SelectedIndex is set to 0, so that initial
    /// selection raises no update. The explicit UpdateEthernetTransferButtons call at the end sets
    /// the checkbox state for the starting target instead.
    /// </summary>
    private void InitializeEthernetInventoryTransferUi()
    {
        EthernetTransferTargetComboBox.ItemsSource = EthernetTransferTargets;
        EthernetTransferTargetComboBox.SelectedIndex = 0;
        if (EthernetIncludeWriteTokensCheckBox != null)
        {
            EthernetIncludeWriteTokensCheckBox.IsChecked = true;
        }

        EthernetTransferTargetComboBox.SelectionChanged += (_, _) => UpdateEthernetTransferButtons();
        EthernetTransferImportButton.Click += async (_, _) => await ImportSelectedEthernetTransferAsync();
        EthernetTransferExportButton.Click += async (_, _) => await ExportSelectedEthernetTransferAsync();
        UpdateEthernetTransferButtons();
    }

    private string GetSelectedEthernetTransferTarget()
    {
        // Falls back to the first transfer target when nothing is selected.
        return EthernetTransferTargetComboBox.SelectedItem?.ToString()?.Trim() ?? EthernetTransferTargets[0];
    }

    /// <summary>
    /// Both buttons stay enabled for every target. The include-write-tokens checkbox is shown and
    /// enabled only for JSON, because the CSV rows built below have no token column.
    /// </summary>
    private void UpdateEthernetTransferButtons()
    {
        if (EthernetTransferImportButton != null)
        {
            EthernetTransferImportButton.IsEnabled = true;
        }

        if (EthernetTransferExportButton != null)
        {
            EthernetTransferExportButton.IsEnabled = true;
        }

        if (EthernetIncludeWriteTokensCheckBox != null)
        {
            var isJson = string.Equals(GetSelectedEthernetTransferTarget(), InventoryJsonTarget, StringComparison.Ordinal);
            EthernetIncludeWriteTokensCheckBox.IsEnabled = isJson;
            EthernetIncludeWriteTokensCheckBox.IsVisible = isJson;
        }
    }

    /// <summary>
    /// An unrecognised target returns without doing anything.
    /// </summary>
    private async Task ImportSelectedEthernetTransferAsync()
    {
        var target = GetSelectedEthernetTransferTarget();
        if (string.Equals(target, InventoryJsonTarget, StringComparison.Ordinal))
        {
            await ImportEthernetInventoryJsonAsync();
            return;
        }

        if (string.Equals(target, InventoryCsvTarget, StringComparison.Ordinal))
        {
            await ImportEthernetInventoryCsvAsync();
        }
    }

    /// <summary>
    /// Unlike import, anything other than the JSON target exports CSV.
    /// </summary>
    private async Task ExportSelectedEthernetTransferAsync()
    {
        if (string.Equals(GetSelectedEthernetTransferTarget(), InventoryJsonTarget, StringComparison.Ordinal))
        {
            await ExportClockInventoryAsync();
            return;
        }

        await ExportEthernetInventoryCsvAsync();
    }

    /// <summary>
    /// For each module, a blank key or a null value is skipped, and so is a key that normalizes to
    /// a blank MAC. The count rises before the merge, so entries merged into existing ones are
    /// counted as well. Two keys that normalize to the same MAC are merged in turn and counted
    /// twice. After the catalog update, a module record is rebuilt from the entry's last known
    /// record and last-seen time and upserted into the live inventory.
    /// </summary>
    private void ApplyImportedInventoryDocument(EthernetClockInventoryDocument imported, ref int importedCount)
    {
        foreach (var pair in imported.Modules)
        {
            if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null)
            {
                continue;
            }

            var mac = NormalizeEthernetMacKey(pair.Key);
            if (string.IsNullOrWhiteSpace(mac))
            {
                continue;
            }

            importedCount++;
            if (_ethernetInventoryCatalog.TryGetValue(mac, out var existing))
            {
                _ethernetInventoryCatalog[mac] = EthernetClockInventoryMerge.MergeEntries(mac, existing, pair.Value);
            }
            else
            {
                _ethernetInventoryCatalog[mac] = EthernetClockInventoryMerge.CloneEntry(mac, pair.Value);
            }

            var entry = _ethernetInventoryCatalog[mac];
            var record = EthernetClockInventoryMerge.CloneModuleRecord(entry.LastKnownRecord, entry.LastSeenUtc, mac);
            _ethernetInventory.Upsert(record);
        }
    }

    /// <summary>
    /// Returns null when there is no storage provider, when the picker yields no file, or when the
    /// chosen file has no local path. Only one file can be chosen.
    /// </summary>
    private async Task<string?> PickOpenFilePathAsync(string title, string fileTypeName, string pattern)
    {
        if (StorageProvider == null)
        {
            return null;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(fileTypeName) { Patterns = new[] { pattern } }
            }
        });

        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// The catalog is updated first, then metadata is synced from it, then settings and inventory
    /// are persisted, and only then is the list refreshed. A count of 0 uses the plural format,
    /// giving "Imported 0 clocks...".
    /// </summary>
    private void FinishInventoryImport(EthernetClockInventoryDocument document, string singleMessage, string pluralFormat)
    {
        var importedCount = 0;
        ApplyImportedInventoryDocument(document, ref importedCount);
        SyncAllMetadataFromInventoryCatalog();
        PersistSettingsSync();
        PersistEthernetInventorySync();
        RefreshEthernetInventoryList(true);
        ShowStatus(importedCount == 1 ? singleMessage : string.Format(pluralFormat, importedCount), 2600, true);
    }

    private async Task ImportEthernetInventoryJsonAsync()
    {
        var path = await PickOpenFilePathAsync("Import Clock Inventory", "Clock inventory JSON", "*.json");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // An empty document is passed as the default value for LoadAsync.
            var document = await _settingsStore.LoadAsync(path, new EthernetClockInventoryDocument(), default);
            FinishInventoryImport(document, "Imported 1 clock into the saved inventory.", "Imported {0} clocks into the saved inventory.");
        }
        catch (Exception ex)
        {
            await ShowInfoAsync("Import clock inventory", "Import failed: " + ex.Message);
        }
    }

    private async Task ImportEthernetInventoryCsvAsync()
    {
        var path = await PickOpenFilePathAsync("Import Clock Inventory CSV", "Clock inventory CSV", "*.csv");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Reads the whole file as UTF-8 text and parses it in one pass.
            var text = await File.ReadAllTextAsync(path, Encoding.UTF8);
            var document = EthernetClockInventoryCsv.Parse(text);
            FinishInventoryImport(document, "Imported 1 clock from inventory CSV.", "Imported {0} clocks from inventory CSV.");
        }
        catch (Exception ex)
        {
            await ShowInfoAsync("Import clock inventory CSV", "Import failed: " + ex.Message);
        }
    }

    private async Task ExportEthernetInventoryCsvAsync()
    {
        if (StorageProvider == null)
        {
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Clock Inventory CSV",
            SuggestedFileName = "clock-inventory.csv",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Clock inventory CSV") { Patterns = new[] { "*.csv" } }
            }
        });

        // Cancelling the save dialog, or picking a location without a local path, ends the export
        // silently.
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // The status count comes from this snapshot, so it equals the number of CSV data rows
            // written.
            var records = GetEthernetInventoryCatalogSnapshot();
            var csv = BuildEthernetInventoryCsv(records);
            await File.WriteAllTextAsync(path, csv, Encoding.UTF8);
            ShowStatus(records.Count == 1 ? "Exported 1 clock to inventory CSV." : $"Exported {records.Count} clocks to inventory CSV.", 2600, true);
        }
        catch (Exception ex)
        {
            await ShowInfoAsync("Export inventory CSV", "Export failed: " + ex.Message);
        }
    }

    private bool InventoryCatalogContainsWriteTokens()
    {
        // True when at least one catalog entry has a token that is not blank or whitespace.
        return _ethernetInventoryCatalog.Values.Any(x => !string.IsNullOrWhiteSpace(x.WriteToken));
    }

    /// <summary>
    /// The HeaderLine column order must match the fields array below, with 20 columns each.
    /// </summary>
    private string BuildEthernetInventoryCsv(IReadOnlyList<EthernetModuleRecord> records)
    {
        var builder = new StringBuilder();
        builder.AppendLine(EthernetClockInventoryCsv.HeaderLine);

        foreach (var record in records)
        {
            // Friendly name, site label and hidden flag come from the inventory entry. When no
            // entry exists they become empty strings and "false".
            var entry = GetEthernetInventoryEntry(record.MacAddress);
            var status = GetEthernetStatusVisuals(record).Status;
            // Uses the round-trip "O" format in UTC; a missing last-seen time gives an empty
            // field.
            var lastSeen = record.LastSeenUtc?.UtcDateTime.ToString("O") ?? string.Empty;

            // A query interval or publish port of 0 or less is written as an empty field rather
            // than "0".
            var fields = new[]
            {
                entry?.FriendlyName ?? string.Empty,
                entry?.SiteLabel ?? string.Empty,
                status,
                lastSeen,
                record.MacAddress,
                record.IpAddress,
                record.IpMode,
                record.FirmwareVersion,
                record.ProductMode,
                record.SyncState,
                record.NtpServer,
                record.QueryIntervalMinutes > 0 ? record.QueryIntervalMinutes.ToString() : string.Empty,
                record.PublishIp,
                record.PublishPort > 0 ? record.PublishPort.ToString() : string.Empty,
                record.StaticIp,
                record.StaticGateway,
                record.StaticNetmask,
                record.CurrentGateway,
                record.CurrentNetmask,
                entry?.Hidden == true ? "true" : "false"
            };

            // Each field is escaped on its own before joining, so commas inside a value cannot
            // shift columns.
            builder.AppendLine(string.Join(",", fields.Select(CsvEscape)));
        }

        return builder.ToString();
    }

    /// <summary>
    /// A value is quoted only if it contains a comma, a double quote, CR or LF, and inner quotes
    /// are doubled. For example, a"b becomes "a""b", x,y becomes "x,y", and null becomes an empty
    /// field.
    /// </summary>
    private static string CsvEscape(string? value)
    {
        var text = value ?? string.Empty;
        if (!text.Contains(',') && !text.Contains('"') && !text.Contains('\n') && !text.Contains('\r'))
        {
            return text;
        }

        return "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private string GetEthernetOldWriteToken()
    {
        return EthernetOldWriteTokenTextBox.Text?.Trim() ?? string.Empty;
    }

    private string GetEthernetNewWriteToken()
    {
        return EthernetWriteTokenTextBox.Text?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Precedence is the token stored in the module's metadata first, then the old-token text box,
    /// then an empty string.
    /// </summary>
    private string ResolveWriteTokenForProtectedAccess(EthernetModuleRecord record)
    {
        var storedToken = GetEthernetMetadata(record.MacAddress)?.WriteToken?.Trim();
        if (!string.IsNullOrWhiteSpace(storedToken))
        {
            return storedToken;
        }

        var oldToken = GetEthernetOldWriteToken();
        if (!string.IsNullOrWhiteSpace(oldToken))
        {
            return oldToken;
        }

        return string.Empty;
    }

    /// <summary>
    /// When usePerModuleStoredOldToken is set, a stored token for this MAC wins; otherwise, or if
    /// none is stored, the trimmed bulk value is used. bulkFallbackOldToken must not be null, since
    /// Trim is called on it.
    /// </summary>
    private string ResolveOldWriteTokenForModule(EthernetModuleRecord record, string bulkFallbackOldToken, bool usePerModuleStoredOldToken)
    {
        if (usePerModuleStoredOldToken)
        {
            var storedToken = GetEthernetMetadata(record.MacAddress)?.WriteToken?.Trim();
            if (!string.IsNullOrWhiteSpace(storedToken))
            {
                return storedToken;
            }
        }

        return bulkFallbackOldToken.Trim();
    }

    /// <summary>
    /// Both tokens are URI-escaped. For example, old "ab" and new "cd" give
    /// "/api/config?k=ab&amp;tok=cd", while a blank old token drops the k parameter. An empty new
    /// token still sends "tok=".
    /// </summary>
    private static string BuildTokenChangeRoute(string? oldToken, string newToken)
    {
        if (string.IsNullOrWhiteSpace(oldToken))
        {
            return "/api/config?tok=" + Uri.EscapeDataString(newToken);
        }

        return "/api/config?k=" + Uri.EscapeDataString(oldToken) + "&tok=" + Uri.EscapeDataString(newToken);
    }

    private static bool IsValidWriteTokenFormat(string token)
    {
        // Accepts 1 to 8 ASCII letters or digits. "abc123" passes, while "", a 9-character token
        // and "ab-1" fail.
        return token.Length > 0 && token.Length <= 8 && token.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>
    /// Returns true without asking when the new token is blank or equals a saved profile's token
    /// after trimming; otherwise it returns the user's answer to the confirm dialog.
    /// </summary>
    private async Task<bool> TryConfirmNewTokenNotInProfilesAsync(string newToken)
    {
        if (string.IsNullOrWhiteSpace(newToken))
        {
            return true;
        }

        if (_ethernetProfiles.Profiles.Values.Any(entry => TrimmedTextEquals(entry.WriteToken, newToken)))
        {
            return true;
        }

        return await ShowConfirmAsync(
            "Write token not in profile",
            "This token is not stored in any saved profile. Use one site token for multiple clocks anyway?");
    }

    private void SyncEthernetTokenFieldsForSelection(IReadOnlyList<EthernetModuleRecord> selected, bool overwriteEditorFields)
    {
        // Skipping when the editor is dirty keeps unsaved text the user has typed.
        if (!overwriteEditorFields || _ethernetEditorDirty)
        {
            return;
        }

        // The flag marks these text writes as programmatic. The finally block resets it, including
        // on the early return for a single selection.
        _isUpdatingEthernetEditors = true;
        try
        {
            // One selected module shows its stored token; any other count clears the box so no
            // single module's token is shown for a group.
            if (selected.Count == 1)
            {
                var metadata = GetEthernetMetadata(selected[0].MacAddress);
                EthernetOldWriteTokenTextBox.Text = metadata?.WriteToken ?? string.Empty;
                return;
            }

            EthernetOldWriteTokenTextBox.Text = string.Empty;
        }
        finally
        {
            _isUpdatingEthernetEditors = false;
        }
    }

    private void SaveModuleWriteTokenMetadata(EthernetModuleRecord record, string newToken)
    {
        // Records the token with a UTC timestamp, then copies the metadata into the matching
        // inventory entry.
        var metadata = GetOrCreateEthernetMetadata(record.MacAddress);
        metadata.WriteToken = newToken;
        metadata.WriteTokenUpdatedUtc = DateTimeOffset.UtcNow;
        SyncInventoryEntryFromMetadata(record.MacAddress);
    }

    private async Task ApplyEthernetTokenChangeAsync(EthernetModuleRecord record, string newToken, string bulkFallbackOldToken, bool usePerModuleStoredOldToken)
    {
        var oldToken = ResolveOldWriteTokenForModule(record, bulkFallbackOldToken, usePerModuleStoredOldToken);
        // Does nothing when there is no new token, no old token and the device reports no token
        // configured, since there is nothing to set or clear.
        if (string.IsNullOrWhiteSpace(newToken) && string.IsNullOrWhiteSpace(oldToken) && !record.WriteTokenConfigured)
        {
            return;
        }

        // A blank old token is passed as null so the route omits the k parameter.
        var route = BuildTokenChangeRoute(string.IsNullOrWhiteSpace(oldToken) ? null : oldToken, newToken);
        var values = await GetEthernetApiValuesAsync(record, route);
        EnsureEthernetWriteSucceeded(values);
        ApplyEthernetApiValues(record, values);
        // Metadata is saved only after the request and EnsureEthernetWriteSucceeded have
        // completed.
        SaveModuleWriteTokenMetadata(record, newToken);
        UpsertEthernetModuleRecord(record, false);
    }

    private async Task ShowEthernetBulkFailureSummaryAsync(string operationTitle, int attemptedCount, IReadOnlyList<EthernetModuleOperationFailure> failures)
    {
        // Shows no dialog when nothing failed.
        if (failures.Count == 0)
        {
            return;
        }

        var builder = new StringBuilder();
        builder.AppendLine($"{failures.Count} of {attemptedCount} modules failed:");
        builder.AppendLine();
        // Each line reads as name (MAC / IP) — reason, and the IP part is left out when the module
        // has no address.
        foreach (var failure in failures.Take(MaxListedBulkFailures))
        {
            builder.Append("  ");
            builder.Append(GetEffectiveEthernetDisplayName(failure.Module));
            builder.Append(" (");
            builder.Append(failure.Module.MacAddress);
            if (!string.IsNullOrWhiteSpace(failure.Module.IpAddress))
            {
                builder.Append(" / ");
                builder.Append(failure.Module.IpAddress);
            }

            builder.Append(") — ");
            builder.AppendLine(failure.Reason);
        }

        if (failures.Count > MaxListedBulkFailures)
        {
            builder.AppendLine($"... and {failures.Count - MaxListedBulkFailures} more.");
        }

        await ShowInfoAsync(operationTitle, builder.ToString());
    }

    /// <summary>
    /// Zero selected gives false and one gives true. With several selected, apply is allowed only
    /// when the IP mode is not "static", with no selection treated as "dhcp", so one static address
    /// is never pushed to many clocks.
    /// </summary>
    private bool IsEthernetNetworkApplyEnabled(int selectedCount)
    {
        if (selectedCount <= 0)
        {
            return false;
        }

        if (selectedCount == 1)
        {
            return true;
        }

        var ipMode = EthernetIpModeComboBox.SelectedItem?.ToString()?.Trim().ToLowerInvariant() ?? "dhcp";
        return !string.Equals(ipMode, "static", StringComparison.Ordinal);
    }

    private void InitializeInternalToolsUi()
    {
        // Internal test/flashing tools removed.
    }

    private void WireInternalToolsEvents()
    {
        // Internal test/flashing tools removed.
    }

    private static void InitializeFlashConnectionFields()
    {
        // Internal test/flashing tools removed.
    }

    /// <summary>
    /// Returns false for every index, so no tab change is blocked.
    /// </summary>
    private static bool TryBlockMainTabChange(int index)
    {
        return false;
    }

    private static void HandleFlashTabHandoff(int previousIndex, int newIndex)
    {
        // Internal test/flashing tools removed.
    }

    /// <summary>
    /// Always false, so the flash tab is never treated as active.
    /// </summary>
    private static bool IsFlashTabActive()
    {
        return false;
    }

    private static void LoadInternalToolSettings(GaldeRix.Core.Models.AppSettings settings)
    {
        // Internal test/flashing tools removed.
    }

    private static void SaveMfgSessionToDisk()
    {
        // Manufacturing mode removed.
    }

    private static void RestoreMfgSessionIfNeeded()
    {
        // Manufacturing mode removed.
    }

    private static void ApplyPersistedMfgSession(GaldeRix.Core.Models.AppSettings settings)
    {
        // Manufacturing mode removed.
    }

    private static void ApplyFlashTabSettingsFromLoadedSettings(GaldeRix.Core.Models.AppSettings settings)
    {
        // Internal test/flashing tools removed.
    }

    private static void MainWindow_Opened_RestoreMfgSession(object? sender, EventArgs e)
    {
        // Manufacturing mode removed.
    }

    private static void ApplyInternalToolSettings(GaldeRix.Core.Models.AppSettings settings)
    {
        // Internal test/flashing tools removed.
    }

    private static bool ShouldRestoreInternalMfgMode()
    {
        // Manufacturing mode removed.
        return false;
    }

    /// <summary>
    /// Returns false for any window.
    /// </summary>
    private static bool IsInternalToolAuthorized(MfgModeWindow window)
    {
        return false;
    }

    private static string GetMfgEnabledStatus(bool technicianAuthorized)
    {
        // Returns the same text whether or not technicianAuthorized is set.
        return "Manufacturing mode enabled.";
    }

    private static void SetInternalMfgMode(bool enabled, bool technician)
    {
        // Manufacturing mode removed.
    }

    private static void ClearInternalMfgMode()
    {
        // Manufacturing mode removed.
    }

    private static bool IsInternalMainTab(int index)
    {
        // Manufacturing/Flashing tabs removed.
        return false;
    }

    /// <summary>
    /// Ignores the index and changes nothing.
    /// </summary>
    private static void SelectInternalMainTab(int index)
    {
        // Manufacturing/Flashing tabs removed.
    }

    private static void UpdateInternalMainTabSelection(int index)
    {
        // Manufacturing/Flashing tabs removed.
    }

    /// <summary>
    /// Has no effect on the UI.
    /// </summary>
    private static void UpdateInternalMfgUi()
    {
        // Manufacturing mode removed.
    }
}
