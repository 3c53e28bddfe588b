/*
 * Talks to Ethernet clock modules over plain HTTP and manages the PC write token, the inventory
 * list and config profiles. GET requests return `key=value` text, which `ParseEthernetApiValues`
 * turns into a case-insensitive dictionary. `ApplyEthernetApiValues` then copies known keys onto
 * an `EthernetModuleRecord`, and `EnsureEthernetWriteSucceeded` turns refusals into exceptions.
 * The write token in the editor is checked against `_persistedPcEthernetWriteToken`, and every
 * change must pass a typed confirmation before that baseline moves. Refresh, load, hide and remove
 * all act on the checked modules, then persist settings and inventory and redraw the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decides whether a summary should get its group section. Only clock numbers, both brightness
    /// values, a positive time zone or daylight index, the text display or non-blank UI text count;
    /// with no group, only the UI text counts.
    /// </summary>
    private static bool HasEthernetProfileGroupData(GroupConfig? group, string uiText)
    {
        if (group == null)
        {
            // A missing group still counts as data when the user typed UI text, so the group lines
            // are printed with "--" placeholders.
            return !string.IsNullOrWhiteSpace(uiText);
        }

        return !string.IsNullOrWhiteSpace(group.ClockNumbers) ||
               !string.IsNullOrWhiteSpace(group.BrightnessPercent) ||
               !string.IsNullOrWhiteSpace(group.LocationBrightnessPercent) ||
               group.TimeZoneIndex > 0 ||
               group.DaylightIndex > 0 ||
               !string.IsNullOrWhiteSpace(group.TextDisplay) ||
               !string.IsNullOrWhiteSpace(uiText);
    }

    /// <summary>
    /// Builds the multi-line, human-readable description of a profile or device. Blank values print
    /// as "--", and the group block is added only when `HasEthernetProfileGroupData` finds
    /// something worth showing.
    /// </summary>
    private string BuildEthernetConfigSummary(
        string header,
        string ntpServer,
        string queryInterval,
        string ipMode,
        string staticIp,
        string staticGateway,
        string staticNetmask,
        string publishIp,
        string publishPort,
        string writeToken,
        bool includeNetworkSettings,
        GroupConfig? group,
        string uiText)
    {
        // Out-of-range indices fall back to "--" rather than throwing. For example, a
        // `TimeZoneIndex` of -1, or one equal to the catalog count, prints "--".
        var timeZone = group != null && group.TimeZoneIndex >= 0 && group.TimeZoneIndex < LegacySelectionCatalog.TimeZoneDisplay.Count
            ? LegacySelectionCatalog.TimeZoneDisplay[group.TimeZoneIndex]
            : "--";
        var daylight = group != null && group.DaylightIndex >= 0 && group.DaylightIndex < LegacySelectionCatalog.DaylightDisplay.Count
            ? LegacySelectionCatalog.DaylightDisplay[group.DaylightIndex]
            : "--";

        var lines = new List<string>
        {
            header,
            "NTP server: " + (string.IsNullOrWhiteSpace(ntpServer) ? "--" : ntpServer),
            "Query interval: " + (string.IsNullOrWhiteSpace(queryInterval) ? "--" : queryInterval) + " min",
            "IP mode: " + (string.IsNullOrWhiteSpace(ipMode) ? "--" : ipMode),
            "Controller / publish target: " + DescribeEthernetControllerTarget(publishIp, publishPort),
            "Write token: " + DescribeEthernetTokenState(writeToken),
            "Include network settings: " + (includeNetworkSettings ? "Yes" : "No"),
            $"Static IP / GW / mask: {(string.IsNullOrWhiteSpace(staticIp) ? "--" : staticIp)} / {(string.IsNullOrWhiteSpace(staticGateway) ? "--" : staticGateway)} / {(string.IsNullOrWhiteSpace(staticNetmask) ? "--" : staticNetmask)}"
        };

        if (HasEthernetProfileGroupData(group, uiText))
        {
            // `group!` is only reached when the `IsNullOrWhiteSpace` check on
            // `group?.ClockNumbers` failed, which means `group` is non-null; the same holds for
            // the next lines.
            lines.Add($"Group: {group?.GroupLetter ?? "--"} | clocks {(string.IsNullOrWhiteSpace(group?.ClockNumbers) ? "--" : group!.ClockNumbers)}");
            lines.Add($"Time zone / DST: {timeZone} / {daylight}");
            lines.Add($"Duration: {(string.IsNullOrWhiteSpace(group?.Duration) ? "--" : group!.Duration)}");
            lines.Add($"Brightness main / location: {(string.IsNullOrWhiteSpace(group?.BrightnessPercent) ? "--" : group!.BrightnessPercent)} / {(string.IsNullOrWhiteSpace(group?.LocationBrightnessPercent) ? "--" : group!.LocationBrightnessPercent)}");
            lines.Add("UI text: " + (string.IsNullOrWhiteSpace(uiText) ? "--" : uiText));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Parses a module response of one `key=value` per line. Keys ignore case, and a later
    /// duplicate key overwrites the earlier one.
    /// </summary>
    private static Dictionary<string, string> ParseEthernetApiValues(string payload)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on both CR and LF with `RemoveEmptyEntries` handles LF and CRLF line endings
        // alike.
        foreach (var rawLine in payload.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            // Only the first '=' splits the line, so "ntp=a=b" gives key "ntp" and value "a=b".
            var separator = line.IndexOf('=');
            if (separator <= 0 || separator >= line.Length - 1)
            {
                continue;
            }

            values[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }

        return values;
    }

    /// <summary>
    /// Copies recognised response keys onto the record. Absent keys leave the existing field
    /// untouched, so status and network responses can be applied one after the other without wiping
    /// each other's fields.
    /// </summary>
    private static void ApplyEthernetApiValues(EthernetModuleRecord record, IReadOnlyDictionary<string, string> values)
    {
        if (values.TryGetValue("ip", out var ip) && !string.IsNullOrWhiteSpace(ip))
        {
            record.IpAddress = ip;
        }

        // Checked after "ip", so when both are present "current_ip" wins.
        if (values.TryGetValue("current_ip", out var currentIp) && !string.IsNullOrWhiteSpace(currentIp))
        {
            record.IpAddress = currentIp;
        }

        if (values.TryGetValue("ip_mode", out var ipMode) && !string.IsNullOrWhiteSpace(ipMode))
        {
            record.IpMode = ipMode;
        }

        // "mode" overrides "ip_mode" only when it is exactly dhcp or static, ignoring case; any
        // other value of "mode" is ignored.
        if (values.TryGetValue("mode", out var networkMode) &&
            (string.Equals(networkMode, "dhcp", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(networkMode, "static", StringComparison.OrdinalIgnoreCase)))
        {
            record.IpMode = networkMode;
        }

        if (values.TryGetValue("ver", out var firmware))
        {
            record.FirmwareVersion = firmware;
        }

        if (values.TryGetValue("ntp", out var ntp))
        {
            record.NtpServer = ntp;
        }

        // A non-numeric interval leaves the previous value in place.
        if (values.TryGetValue("query_interval", out var interval) && int.TryParse(interval, out var intervalMinutes))
        {
            record.QueryIntervalMinutes = intervalMinutes;
        }

        if (values.TryGetValue("sync", out var sync))
        {
            record.SyncState = sync;
        }

        if (values.TryGetValue("publish_ip", out var publishIp))
        {
            record.PublishIp = publishIp;
        }

        // "publish_port" is preferred. "pp" is consulted only when "publish_port" is absent; if
        // "publish_port" is present but not an integer, the port stays unchanged.
        if ((values.TryGetValue("publish_port", out var publishPortText) ||
             values.TryGetValue("pp", out publishPortText)) &&
            int.TryParse(publishPortText, out var publishPort))
        {
            record.PublishPort = publishPort;
        }

        if (values.TryGetValue("token_set", out var tokenSet))
        {
            // Only "1" or "true" in any case means configured; any other present value sets false.
            record.WriteTokenConfigured = tokenSet == "1" || tokenSet.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        if (values.TryGetValue("current_gw", out var currentGateway))
        {
            record.CurrentGateway = currentGateway;
        }

        if (values.TryGetValue("current_mask", out var currentMask))
        {
            record.CurrentNetmask = currentMask;
        }

        if (values.TryGetValue("static_ip", out var staticIp))
        {
            record.StaticIp = staticIp;
        }

        if (values.TryGetValue("static_gw", out var staticGateway))
        {
            record.StaticGateway = staticGateway;
        }

        if (values.TryGetValue("static_mask", out var staticMask))
        {
            record.StaticNetmask = staticMask;
        }

        if (values.TryGetValue("remote_mgmt", out var remoteMgmt))
        {
            record.RemoteManagementEnabled = remoteMgmt == "1" || remoteMgmt.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Sends a GET to the module's current `IpAddress` and returns the parsed body. The resolved
    /// token, when there is one, goes in a header; a non-success HTTP status throws an
    /// `HttpRequestException` that carries `StatusCode`, which `ClassifyEthernetRefreshFailure`
    /// relies on.
    /// </summary>
    private async Task<Dictionary<string, string>> GetEthernetApiValuesAsync(EthernetModuleRecord record, string routeAndQuery)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri($"http://{record.IpAddress}{routeAndQuery}"));
        var token = ResolveWriteTokenForProtectedAccess(record);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.TryAddWithoutValidation(EthernetWriteTokenHeaderName, token);
        }

        using var response = await _ethernetHttpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadAsStringAsync();
        return ParseEthernetApiValues(payload);
    }

    /// <summary>
    /// Same as `GetEthernetApiValuesAsync`, but it can wait `EthernetRemoteActionGapMs` after the
    /// response, so a sequence of remote actions is spaced out.
    /// </summary>
    private async Task<Dictionary<string, string>> GetEthernetApiValuesWithPacingAsync(EthernetModuleRecord record, string routeAndQuery, bool pauseAfterRequest)
    {
        var values = await GetEthernetApiValuesAsync(record, routeAndQuery);
        if (pauseAfterRequest)
        {
            await Task.Delay(EthernetRemoteActionGapMs);
        }

        return values;
    }

    /// <summary>
    /// Builds the error text for a module that answered "status=forbidden". The selected module's
    /// name, IP and MAC are included only when exactly one module is checked.
    /// </summary>
    private string BuildEthernetForbiddenMessage(IReadOnlyDictionary<string, string> values)
    {
        var selectedModules = GetSelectedEthernetModules();
        var selected = selectedModules.Count == 1 ? selectedModules[0] : null;
        var details = new List<string>();
        if (selected != null)
        {
            details.Add($"{GetEffectiveEthernetDisplayName(selected)} IP {selected.IpAddress} MAC {selected.MacAddress}");
        }

        if (values.TryGetValue("publish_ip", out var publishIp) && !string.IsNullOrWhiteSpace(publishIp))
        {
            details.Add("publish_ip=" + publishIp);
        }

        if (values.TryGetValue("token_set", out var tokenSet) && !string.IsNullOrWhiteSpace(tokenSet))
        {
            details.Add("token_set=" + tokenSet);
        }

        var suffix = details.Count == 0 ? string.Empty : " (" + string.Join("; ", details) + ")";
        // The hint depends on the module reporting `token_required=1`. Token problems point at a
        // mismatched token; otherwise they point at the controller IP or the service window.
        var hint = values.TryGetValue("token_required", out var tokenRequired) && tokenRequired == "1"
            ? " Confirm this PC is the configured Controller IP and the saved PC write token matches the module token."
            : " Confirm this PC is the configured Controller IP, or press the module button to reopen the service window.";
        return $"Write blocked by module security{suffix}.{hint}";
    }

    /// <summary>
    /// Throws when a write response signals refusal and returns quietly otherwise, including when
    /// neither "status" nor "ok" is present. "forbidden" is checked first so it gets the more
    /// detailed message even if "ok=0" is also present.
    /// </summary>
    private void EnsureEthernetWriteSucceeded(IReadOnlyDictionary<string, string> values)
    {
        if (values.TryGetValue("status", out var status) &&
            string.Equals(status, "forbidden", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(BuildEthernetForbiddenMessage(values));
        }

        if (values.TryGetValue("ok", out var ok) &&
            string.Equals(ok, "0", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                values.TryGetValue("status", out var writeStatus) && !string.IsNullOrWhiteSpace(writeStatus)
                    ? $"Module rejected the request: {writeStatus}."
                    : "Module rejected the request.");
        }
    }

    /// <summary>
    /// Builds a URL query from pairs, dropping blank values and escaping keys and values. For
    /// example, ("ntp","pool x") and ("ip","") give "ntp=pool%20x".
    /// </summary>
    private static string BuildEthernetQuery(params IEnumerable<KeyValuePair<string, string>> pairs)
    {
        return string.Join("&", pairs
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)));
    }

    private string GetEthernetWriteToken()
    {
        return GetEthernetNewWriteToken();
    }

    /// <summary>
    /// Writes the token editor without triggering the lost-focus confirmation, because the handler
    /// returns early while `_suppressEthernetTokenGuard` is set. The `finally` clears the flag even
    /// if setting the text throws.
    /// </summary>
    private void SetEthernetWriteTokenEditor(string token, bool updatePersistedBaseline)
    {
        _suppressEthernetTokenGuard = true;
        try
        {
            EthernetWriteTokenTextBox.Text = token ?? string.Empty;
            if (updatePersistedBaseline)
            {
                // The baseline is read back through `GetEthernetWriteToken` after the text is set,
                // so it matches what a later lost-focus comparison will read.
                _persistedPcEthernetWriteToken = GetEthernetWriteToken();
            }
        }
        finally
        {
            _suppressEthernetTokenGuard = false;
        }
    }

    /// <summary>
    /// Asks the user to approve a change of the PC write token and returns whether it may proceed.
    /// Unchanged values (trimmed) pass with no dialog. Clearing and changing use different titles,
    /// wording and required approval phrases.
    /// </summary>
    private async Task<bool> TryConfirmEthernetWriteTokenFieldChangeAsync(string proposedToken)
    {
        if (TrimmedTextEquals(_persistedPcEthernetWriteToken, proposedToken))
        {
            return true;
        }

        var clearing = string.IsNullOrWhiteSpace(proposedToken);
        var detail = clearing
            ? "Clearing the PC write token removes this PC's credential for protected Ethernet writes after the service window is closed." +
              Environment.NewLine + Environment.NewLine +
              "Keep a commissioning profile (empty token) and a production profile (with token) so you can restore the value. The module never returns the token secret."
            : $"Change the PC write token from {DescribeEthernetTokenState(_persistedPcEthernetWriteToken)} to {DescribeEthernetTokenState(proposedToken)}?{Environment.NewLine}{Environment.NewLine}Use Apply network / controller settings to install the same token on clocks. Save production and commissioning profiles so this value can be recovered.";

        var confirmed = await ShowTypedConfirmAsync(
            clearing ? "Clear PC write token" : "Change PC write token",
            detail,
            clearing ? EthernetTokenClearApprovalPhrase : EthernetHighImpactApprovalPhrase,
            "Approve");
        if (confirmed)
        {
            // The baseline moves only after approval. Settings are saved right away unless a bulk
            // settings apply or editor update is running.
            _persistedPcEthernetWriteToken = proposedToken;
            if (!_isApplyingSettings && !_isUpdatingEthernetEditors)
            {
                PersistSettingsSync();
            }
        }

        return confirmed;
    }

    /// <summary>
    /// `async void` because it is a UI event handler. It compares the editor with the baseline when
    /// focus leaves, and on refusal puts the old token back without moving the baseline.
    /// </summary>
    private async void EthernetWriteTokenTextBox_LostFocusAsync(object? sender, RoutedEventArgs e)
    {
        // Programmatic edits set these flags, and without this check they would raise a
        // confirmation dialog for a change the user never made.
        if (_suppressEthernetTokenGuard || _isApplyingSettings || _isUpdatingEthernetEditors)
        {
            return;
        }

        var proposed = GetEthernetWriteToken();
        if (TrimmedTextEquals(_persistedPcEthernetWriteToken, proposed))
        {
            return;
        }

        if (!await TryConfirmEthernetWriteTokenFieldChangeAsync(proposed))
        {
            SetEthernetWriteTokenEditor(_persistedPcEthernetWriteToken, updatePersistedBaseline: false);
            ShowStatus("PC write token change canceled.", 1800, true);
        }
    }

    /// <summary>
    /// Like `BuildEthernetQuery`, but prepends the resolved write token as "k" so it comes first in
    /// the query. With no token, the query is built from the pairs alone.
    /// </summary>
    private string BuildProtectedEthernetQuery(EthernetModuleRecord record, IEnumerable<KeyValuePair<string, string>> pairs)
    {
        var values = pairs.ToList();
        var token = ResolveWriteTokenForProtectedAccess(record);
        if (!string.IsNullOrWhiteSpace(token))
        {
            values.Insert(0, new KeyValuePair<string, string>("k", token));
        }

        return BuildEthernetQuery(values);
    }

    /// <summary>
    /// Appends "k=&lt;token&gt;" to a route, choosing '?' or '&amp;' depending on whether a query
    /// already exists. For example, "/api/status" becomes "/api/status?k=…" and "/api/set?a=1"
    /// becomes "/api/set?a=1&amp;k=…"; with no token the route is returned unchanged.
    /// </summary>
    private string BuildProtectedEthernetRoute(EthernetModuleRecord record, string routeAndQuery)
    {
        var token = ResolveWriteTokenForProtectedAccess(record);
        if (string.IsNullOrWhiteSpace(token))
        {
            return routeAndQuery;
        }

        var separator = routeAndQuery.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return routeAndQuery + separator + "k=" + Uri.EscapeDataString(token);
    }

    /// <summary>
    /// Creates an 8-character token, picking each character from `EthernetWriteTokenAlphabet` with
    /// the cryptographic random generator. It only fills the editor after the same typed
    /// confirmation a manual edit needs, and installing it on clocks is a separate step.
    /// </summary>
    private async Task GenerateEthernetWriteTokenAsync()
    {
        var chars = new char[8];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = EthernetWriteTokenAlphabet[RandomNumberGenerator.GetInt32(EthernetWriteTokenAlphabet.Length)];
        }

        var generated = new string(chars);
        if (!await TryConfirmEthernetWriteTokenFieldChangeAsync(generated))
        {
            ShowStatus("PC write token change canceled.", 1800, true);
            return;
        }

        // Filling the editor while suppressed keeps the lost-focus handler from asking a second
        // time for the token just approved.
        SetEthernetWriteTokenEditor(generated, updatePersistedBaseline: true);
        ShowStatus("Generated a new PC write token in the editor. Use Apply network / controller settings to install it.", 2800, true);
    }

    private void UpsertEthernetRecordAndRefresh(EthernetModuleRecord record)
    {
        UpsertEthernetModuleRecord(record, persistInventory: true);
        RefreshEthernetInventoryList(true);
    }

    /// <summary>
    /// Maps a refresh exception to a status. Timeouts, cancellations and HTTP errors without a
    /// status code (such as connection failures) become Offline if the module already looked
    /// offline, and NoResponse otherwise. An HTTP status code from `EnsureSuccessStatusCode`, or
    /// any other exception, is Failed.
    /// </summary>
    private static EthernetRefreshStatus ClassifyEthernetRefreshFailure(Exception ex, bool wasOffline)
    {
        if (ex is TaskCanceledException or TimeoutException)
        {
            return wasOffline ? EthernetRefreshStatus.Offline : EthernetRefreshStatus.NoResponse;
        }

        if (ex is HttpRequestException httpEx)
        {
            return httpEx.StatusCode.HasValue
                ? EthernetRefreshStatus.Failed
                : wasOffline
                    ? EthernetRefreshStatus.Offline
                    : EthernetRefreshStatus.NoResponse;
        }

        return EthernetRefreshStatus.Failed;
    }

    /// <summary>
    /// Always reports the synced count, and adds the other counts only when non-zero. For example,
    /// (2,0,1,0) gives "Refresh complete: 2 synced, 1 no response."
    /// </summary>
    private static string BuildEthernetRefreshSummary(int synced, int offline, int noResponse, int failed)
    {
        var parts = new List<string> { $"{synced} synced" };
        if (offline > 0)
        {
            parts.Add($"{offline} offline");
        }

        if (noResponse > 0)
        {
            parts.Add($"{noResponse} no response");
        }

        if (failed > 0)
        {
            parts.Add($"{failed} failed");
        }

        return "Refresh complete: " + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// Queries status then network for each checked module in turn, updating the record in place.
    /// Each module's outcome is counted into one of four totals.
    /// </summary>
    private async Task RefreshSelectedEthernetModuleStatusAsync()
    {
        var targets = GetSelectedEthernetModules();
        if (targets.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, true);
            return;
        }

        var synced = 0;
        var offline = 0;
        var noResponse = 0;
        var failed = 0;

        foreach (var record in targets)
        {
            // Read before the request so that a failure can tell a module that was already offline
            // from one that just stopped answering.
            var wasOffline = string.Equals(
                GetEthernetStatusVisuals(record).Status,
                "Offline",
                StringComparison.OrdinalIgnoreCase);
            try
            {
                var values = await GetEthernetApiValuesAsync(record, "/api/status");
                ApplyEthernetApiValues(record, values);
                // If this second call fails, the record keeps the status values applied above but
                // is still counted as a failure.
                var networkValues = await GetEthernetApiValuesAsync(record, "/api/network");
                ApplyEthernetApiValues(record, networkValues);
                record.LastSeenUtc = DateTimeOffset.UtcNow;
                SetEthernetRefreshStatus(record, EthernetRefreshStatus.Synced);
                // Per-record upserts skip persisting, and inventory is written once below if
                // anything synced.
                UpsertEthernetModuleRecord(record, persistInventory: false);
                synced++;
            }
            catch (Exception ex)
            {
                var status = ClassifyEthernetRefreshFailure(ex, wasOffline);
                SetEthernetRefreshStatus(record, status);
                switch (status)
                {
                    case EthernetRefreshStatus.Offline:
                        offline++;
                        break;
                    case EthernetRefreshStatus.NoResponse:
                        noResponse++;
                        break;
                    default:
                        failed++;
                        break;
                }
            }
        }

        if (synced > 0)
        {
            PersistEthernetInventorySync();
        }

        // Passes true only when a single module was refreshed and it synced.
        RefreshEthernetInventoryList(targets.Count == 1 && synced == 1);
        ShowStatus(BuildEthernetRefreshSummary(synced, offline, noResponse, failed), 3500, true);
    }

    /// <summary>
    /// Requires exactly one checked module. It reads live status and network values into its
    /// record, persists it at once and clears that MAC's editor dirty state so the form shows
    /// device values. On any failure only a status message is shown, and values already applied
    /// stay on the record.
    /// </summary>
    private async Task LoadCheckedEthernetDeviceToFormAsync()
    {
        var selected = GetSelectedEthernetModules();
        if (selected.Count != 1)
        {
            ShowStatus("Check exactly one discovered Ethernet module to load live device values into the form.", 2600, true);
            return;
        }

        var record = selected[0];
        try
        {
            var statusValues = await GetEthernetApiValuesAsync(record, "/api/status");
            ApplyEthernetApiValues(record, statusValues);
            var networkValues = await GetEthernetApiValuesAsync(record, "/api/network");
            ApplyEthernetApiValues(record, networkValues);
            record.LastSeenUtc = DateTimeOffset.UtcNow;
            UpsertEthernetModuleRecord(record, persistInventory: true);
            ClearEthernetEditorDirtyState(record.MacAddress);
            RefreshEthernetInventoryList(true);
            _ethernetFormSourceDescription = BuildSelectedEthernetModulesPreview(new[] { record });
            UpdateEthernetFormSourcePreview();
            ShowStatus($"Loaded live device values from {GetEffectiveEthernetDisplayName(record)} into the form.", 2400, true);
        }
        catch (Exception ex)
        {
            ShowStatus("Load checked Ethernet device failed: " + ex.Message, 3500, true);
        }
    }

    /// <summary>
    /// Saves the friendly name and site label, trimmed, from the editors into the inventory entry
    /// and mirrors them into the metadata keyed by the normalized MAC.
    /// </summary>
    private void SaveSelectedEthernetMetadata()
    {
        if (!TryGetSelectedEthernetModule(out var record))
        {
            ShowStatus("Check exactly one discovered Ethernet module to save name/site metadata.", 2200, true);
            return;
        }

        var entry = GetOrCreateEthernetInventoryEntry(record.MacAddress);
        entry.FriendlyName = EthernetFriendlyNameTextBox.Text?.Trim() ?? string.Empty;
        entry.SiteLabel = EthernetSiteLabelTextBox.Text?.Trim() ?? string.Empty;
        SyncMetadataFromInventoryEntry(NormalizeEthernetMacKey(record.MacAddress)!, entry);
        PersistSettingsSync();
        PersistEthernetInventorySync();
        RefreshEthernetInventoryList(true);
        ShowStatus("Saved module name/site metadata.", 1800, true);
    }

    /// <summary>
    /// Marks every checked module hidden in its metadata and copies that onto its inventory entry.
    /// Both stores are then persisted so the flag survives a restart.
    /// </summary>
    private void HideSelectedEthernetModule()
    {
        var records = GetSelectedEthernetModules();
        if (records.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, true);
            return;
        }

        foreach (var record in records)
        {
            GetOrCreateEthernetMetadata(record.MacAddress).Hidden = true;
            SyncInventoryEntryFromMetadata(record.MacAddress);
        }

        PersistSettingsSync();
        PersistEthernetInventorySync();
        RefreshEthernetInventoryList(true);
        ShowStatus(records.Count == 1
            ? "Hidden " + GetEffectiveEthernetDisplayName(records[0]) + " from the inventory list."
            : $"Hidden {records.Count} checked modules from the inventory list.", 2200, true);
    }

    /// <summary>
    /// After confirmation, deletes every checked module from all local collections keyed by its
    /// normalized MAC. A module that reports again is added back as a new item, as the dialog text
    /// says.
    /// </summary>
    private async Task RemoveSelectedEthernetModulesAsync()
    {
        var selectedItems = GetSelectedEthernetInventoryItems();
        if (selectedItems.Count == 0)
        {
            ShowStatus("Check at least one discovered Ethernet module first.", 2200, true);
            return;
        }

        var selected = selectedItems.Select(x => x.Record).ToList();
        var confirmed = await ShowConfirmAsync(
            "Remove clocks from inventory",
            selected.Count == 1
                ? "Remove " + GetEffectiveEthernetDisplayName(selected[0]) + " from ZenneVel inventory?\n\nThis deletes its local name/site/token metadata and last known record. If the clock reports to this PC again, it will be added back as a new inventory item."
                : $"Remove {selected.Count} selected clocks from ZenneVel inventory?\n\nThis deletes their local name/site/token metadata and last known records. If any removed clock reports to this PC again, it will be added back as a new inventory item.");

        if (!confirmed)
        {
            ShowStatus("Remove selected canceled.", 1800, true);
            return;
        }

        foreach (var item in selectedItems)
        {
            var key = NormalizeEthernetMacKey(item.MacAddress);
            // Items whose MAC does not normalize to a key cannot be looked up in the dictionaries,
            // so they are skipped.
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            // Unsubscribing first keeps a removed item from raising inventory handlers for state
            // that no longer exists.
            item.PropertyChanged -= HandleEthernetInventoryItemPropertyChanged;
            _ethernetInventory.Remove(key);
            _ethernetInventoryCatalog.Remove(key);
            _ethernetMetadata.Remove(key);
            _ethernetRefreshStatusByMac.Remove(key);
            _stickySelectedEthernetMacs.Remove(key);
            _ethernetInventoryItemCache.Remove(key);
        }

        PersistSettingsSync();
        PersistEthernetInventorySync();
        RefreshEthernetInventoryList(true);
        ShowStatus(selected.Count == 1
            ? "Removed " + GetEffectiveEthernetDisplayName(selected[0]) + " from ZenneVel inventory."
            : $"Removed {selected.Count} clocks from ZenneVel inventory.", 2600, true);
    }

    /// <summary>
    /// Clears the hidden flag in both the metadata and the inventory catalog, because they keep
    /// separate copies of it.
    /// </summary>
    private void UnhideAllEthernetModules()
    {
        foreach (var metadata in _ethernetMetadata.Values)
        {
            metadata.Hidden = false;
        }

        foreach (var entry in _ethernetInventoryCatalog.Values)
        {
            entry.Hidden = false;
        }

        PersistSettingsSync();
        PersistEthernetInventorySync();
        RefreshEthernetInventoryList(true);
        ShowStatus("All hidden Ethernet modules are visible again.", 2000, true);
    }

    /// <summary>
    /// Rebuilds the profile list in case-insensitive name order, keeping the previous selection
    /// when that profile still exists. Otherwise it selects the first profile if nothing is
    /// selected.
    /// </summary>
    private void RefreshEthernetConfigProfileCombo()
    {
        var selected = EthernetConfigProfileComboBox.SelectedItem?.ToString();
        EthernetConfigProfileComboBox.Items.Clear();
        foreach (var key in _ethernetProfiles.Profiles.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            EthernetConfigProfileComboBox.Items.Add(key);
        }

        if (!string.IsNullOrWhiteSpace(selected) && _ethernetProfiles.Profiles.ContainsKey(selected))
        {
            EthernetConfigProfileComboBox.SelectedItem = selected;
        }
        else if (EthernetConfigProfileComboBox.ItemCount > 0 && EthernetConfigProfileComboBox.SelectedIndex < 0)
        {
            EthernetConfigProfileComboBox.SelectedIndex = 0;
        }

        UpdateEthernetProfilePreview();
    }

    /// <summary>
    /// Snapshots the form's network and controller fields into a new profile, trimming text. IP
    /// mode is lowercased and defaults to "dhcp" when nothing is selected. Group data and UI text
    /// are left empty.
    /// </summary>
    private EthernetConfigProfileEntry CaptureCurrentEthernetConfigProfile()
    {
        return new EthernetConfigProfileEntry
        {
            NtpServer = EthernetNtpServerTextBox.Text?.Trim() ?? string.Empty,
            QueryIntervalMinutes = EthernetQueryIntervalTextBox.Text?.Trim() ?? string.Empty,
            IpMode = EthernetIpModeComboBox.SelectedItem?.ToString()?.Trim().ToLowerInvariant() ?? "dhcp",
            StaticIp = EthernetStaticIpTextBox.Text?.Trim() ?? string.Empty,
            StaticGateway = EthernetStaticGatewayTextBox.Text?.Trim() ?? string.Empty,
            StaticNetmask = EthernetStaticNetmaskTextBox.Text?.Trim() ?? string.Empty,
            PublishIp = EthernetPublishIpTextBox.Text?.Trim() ?? string.Empty,
            PublishPort = EthernetPublishPortTextBox.Text?.Trim() ?? string.Empty,
            WriteToken = EthernetWriteTokenTextBox.Text?.Trim() ?? string.Empty,
            IncludeNetworkSettings = EthernetProfileIncludeNetworkCheckBox.IsChecked == true,
            Group = new GroupConfig(),
            UiText = string.Empty
        };
    }

    /// <summary>
    /// Looks up the profile named by the combo box. On a miss it still returns the trimmed name,
    /// but gives an empty new entry so callers never get null.
    /// </summary>
    private bool TryGetSelectedEthernetConfigProfile(out string name, out EthernetConfigProfileEntry entry)
    {
        name = EthernetConfigProfileComboBox.SelectedItem?.ToString()?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(name) && _ethernetProfiles.Profiles.TryGetValue(name, out entry!))
        {
            return true;
        }

        entry = new EthernetConfigProfileEntry();
        return false;
    }
}
