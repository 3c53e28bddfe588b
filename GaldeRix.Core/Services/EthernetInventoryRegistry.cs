/*
 * Holds the latest known record for each Ethernet module in memory, keyed by MAC regardless of
 * case or surrounding spaces. Upsert stores a copy of a new record, or merges a repeat report into
 * the stored one. Snapshot hands out sorted copies, so callers never hold the stored objects.
 */
using GaldeRix.Core.Models;

namespace GaldeRix.Core.Services;

public sealed class EthernetInventoryRegistry
{
    /// <summary>
    /// Keys are the trimmed MAC, while each record's own MacAddress is stored as given and may
    /// still carry spaces.
    /// </summary>
    private readonly Dictionary<string, EthernetModuleRecord> _records = new(StringComparer.OrdinalIgnoreCase);

    public void Upsert(EthernetModuleRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A blank MAC cannot form a key, so the call throws instead of storing the record.
        if (string.IsNullOrWhiteSpace(record.MacAddress))
            throw new ArgumentException("MAC address is required.", nameof(record));

        var key = record.MacAddress.Trim();
        if (_records.TryGetValue(key, out var existing))
        {
            // A repeat report is merged field by field, and the merged record replaces the stored
            // one rather than changing it.
            _records[key] = Merge(existing, record);
            return;
        }

        // A first report is stored as a copy, so later edits to the caller's object do not reach
        // the registry.
        _records[key] = Clone(record);
    }

    public void Remove(string macAddress)
    {
        // Blank input is ignored, and an unknown MAC changes nothing.
        if (!string.IsNullOrWhiteSpace(macAddress))
            _records.Remove(macAddress.Trim());
    }

    /// <summary>
    /// Sorts newest LastSeenUtc first; records without a time sort last as MinValue, and equal
    /// times are ordered by MAC ignoring case.
    /// </summary>
    public IReadOnlyList<EthernetModuleRecord> Snapshot() =>
        _records.Values
            .Select(Clone)
            .OrderByDescending(x => x.LastSeenUtc ?? DateTimeOffset.MinValue)
            .ThenBy(x => x.MacAddress, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Copies field by field, so the stored record and the caller's object never share an instance.
    /// </summary>
    private static EthernetModuleRecord Clone(EthernetModuleRecord source) =>
        new()
        {
            MacAddress = source.MacAddress,
            IpAddress = source.IpAddress,
            IpMode = source.IpMode,
            FirmwareVersion = source.FirmwareVersion,
            ProductMode = source.ProductMode,
            NtpServer = source.NtpServer,
            QueryIntervalMinutes = source.QueryIntervalMinutes,
            SyncState = source.SyncState,
            PublishIp = source.PublishIp,
            PublishPort = source.PublishPort,
            CurrentGateway = source.CurrentGateway,
            CurrentNetmask = source.CurrentNetmask,
            StaticIp = source.StaticIp,
            StaticGateway = source.StaticGateway,
            StaticNetmask = source.StaticNetmask,
            WriteTokenConfigured = source.WriteTokenConfigured,
            RemoteManagementEnabled = source.RemoteManagementEnabled,
            DisplayName = source.DisplayName,
            LastSeenUtc = source.LastSeenUtc,
        };

    /// <summary>
    /// Non-blank incoming text wins as given, without trimming. Zero or negative numbers keep the
    /// existing value, and RemoteManagementEnabled and WriteTokenConfigured stay true once set.
    /// </summary>
    private static EthernetModuleRecord Merge(EthernetModuleRecord existing, EthernetModuleRecord incoming) =>
        new()
        {
            MacAddress = Prefer(incoming.MacAddress, existing.MacAddress),
            IpAddress = Prefer(incoming.IpAddress, existing.IpAddress),
            IpMode = Prefer(incoming.IpMode, existing.IpMode),
            FirmwareVersion = Prefer(incoming.FirmwareVersion, existing.FirmwareVersion),
            ProductMode = Prefer(incoming.ProductMode, existing.ProductMode),
            NtpServer = Prefer(incoming.NtpServer, existing.NtpServer),
            QueryIntervalMinutes = incoming.QueryIntervalMinutes > 0 ? incoming.QueryIntervalMinutes : existing.QueryIntervalMinutes,
            SyncState = Prefer(incoming.SyncState, existing.SyncState),
            PublishIp = Prefer(incoming.PublishIp, existing.PublishIp),
            PublishPort = incoming.PublishPort > 0 ? incoming.PublishPort : existing.PublishPort,
            CurrentGateway = Prefer(incoming.CurrentGateway, existing.CurrentGateway),
            CurrentNetmask = Prefer(incoming.CurrentNetmask, existing.CurrentNetmask),
            StaticIp = Prefer(incoming.StaticIp, existing.StaticIp),
            StaticGateway = Prefer(incoming.StaticGateway, existing.StaticGateway),
            StaticNetmask = Prefer(incoming.StaticNetmask, existing.StaticNetmask),
            WriteTokenConfigured = incoming.WriteTokenConfigured || existing.WriteTokenConfigured,
            RemoteManagementEnabled = incoming.RemoteManagementEnabled || existing.RemoteManagementEnabled,
            DisplayName = Prefer(incoming.DisplayName, existing.DisplayName),
            LastSeenUtc = incoming.LastSeenUtc ?? existing.LastSeenUtc,
        };

    /// <summary>
    /// Whitespace-only incoming text counts as missing, while the fallback is returned without any
    /// check.
    /// </summary>
    private static string Prefer(string? candidate, string fallback) =>
        !string.IsNullOrWhiteSpace(candidate) ? candidate : fallback;
}
