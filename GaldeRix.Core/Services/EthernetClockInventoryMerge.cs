/*
 * Combines two inventory entries, or two module records, for the same MAC into a new object and
 * leaves both inputs unchanged. MergeEntries chooses the entry-level fields itself. It then orders
 * the two last-known records by their last-seen time and passes them to MergeModuleRecord, where
 * the newer side's non-blank values win and the older side fills the gaps. Both records first pass
 * through CloneModuleRecord, so nulls become empty strings and the MAC and timestamp match the
 * entry.
 */
using GaldeRix.Core.Models;

namespace GaldeRix.Core.Services;

/// <summary>
/// Pure merge/clone logic for Ethernet clock inventory entries.
/// No file I/O, no locking — callers are responsible for synchronization.
/// </summary>
public static class EthernetClockInventoryMerge
{
    /// <summary>
    /// Copies an entry, replacing null text with empty strings. The copied record takes the entry's
    /// LastSeenUtc when that is set, and the trimmed macAddress argument when it is non-blank.
    /// </summary>
    public static EthernetClockInventoryEntry CloneEntry(string macAddress, EthernetClockInventoryEntry source)
    {
        var mac = NormalizeMac(macAddress);
        return new EthernetClockInventoryEntry
        {
            FriendlyName = source.FriendlyName ?? string.Empty,
            SiteLabel = source.SiteLabel ?? string.Empty,
            Hidden = source.Hidden,
            WriteToken = source.WriteToken ?? string.Empty,
            WriteTokenUpdatedUtc = source.WriteTokenUpdatedUtc,
            FirstSeenUtc = source.FirstSeenUtc,
            LastSeenUtc = source.LastSeenUtc,
            LastKnownRecord = CloneModuleRecord(source.LastKnownRecord, source.LastSeenUtc, mac),
        };
    }

    public static EthernetClockInventoryEntry MergeEntries(string macAddress, EthernetClockInventoryEntry existing, EthernetClockInventoryEntry incoming)
    {
        var mac = NormalizeMac(macAddress);
        // An entry without its own LastSeenUtc falls back to the timestamp on its last-known
        // record.
        var incomingSeen = incoming.LastSeenUtc ?? incoming.LastKnownRecord.LastSeenUtc;
        var existingSeen = existing.LastSeenUtc ?? existing.LastKnownRecord.LastSeenUtc;

        // Non-blank incoming text wins and is trimmed; otherwise the existing value is kept as it
        // is, even null. Hidden stays true once either side is hidden. Both dates skip a null
        // side, so merging a known date with null keeps the known one.
        var result = new EthernetClockInventoryEntry
        {
            FriendlyName = string.IsNullOrWhiteSpace(incoming.FriendlyName) ? existing.FriendlyName : incoming.FriendlyName.Trim(),
            SiteLabel = string.IsNullOrWhiteSpace(incoming.SiteLabel) ? existing.SiteLabel : incoming.SiteLabel.Trim(),
            Hidden = incoming.Hidden || existing.Hidden,
            WriteToken = ChooseWriteToken(existing, incoming),
            WriteTokenUpdatedUtc = ChooseWriteTokenUpdatedUtc(existing, incoming),
            FirstSeenUtc = MinDate(existing.FirstSeenUtc, incoming.FirstSeenUtc),
            LastSeenUtc = MaxDate(existingSeen, incomingSeen),
        };

        // The newer side goes second so that its fields win in MergeModuleRecord. A missing time
        // counts as MinValue and a tie goes to incoming. If existing was seen at 10:00 and
        // incoming at 09:00, existing's record supplies every non-blank field and incoming only
        // fills the blanks.
        result.LastKnownRecord = (incomingSeen ?? DateTimeOffset.MinValue) >= (existingSeen ?? DateTimeOffset.MinValue)
            ? MergeModuleRecord(CloneModuleRecord(existing.LastKnownRecord, existingSeen, mac), CloneModuleRecord(incoming.LastKnownRecord, incomingSeen, mac))
            : MergeModuleRecord(CloneModuleRecord(incoming.LastKnownRecord, incomingSeen, mac), CloneModuleRecord(existing.LastKnownRecord, existingSeen, mac));

        return result;
    }

    public static EthernetModuleRecord MergeModuleRecord(EthernetModuleRecord existing, EthernetModuleRecord incoming)
    {
        // A blank incoming MAC takes the existing one; in either case the result is trimmed.
        var mac = NormalizeMac(string.IsNullOrWhiteSpace(incoming.MacAddress) ? existing.MacAddress : incoming.MacAddress);
        // Zero or negative numbers mean unknown and keep the existing value; both flags stay true
        // once either record has them set.
        var merged = new EthernetModuleRecord
        {
            MacAddress = mac,
            DisplayName = PreferText(incoming.DisplayName, existing.DisplayName, defaultValue: mac),
            IpAddress = PreferText(incoming.IpAddress, existing.IpAddress),
            IpMode = PreferText(incoming.IpMode, existing.IpMode, defaultValue: "dhcp"),
            FirmwareVersion = PreferText(incoming.FirmwareVersion, existing.FirmwareVersion),
            ProductMode = PreferText(incoming.ProductMode, existing.ProductMode),
            NtpServer = PreferText(incoming.NtpServer, existing.NtpServer),
            QueryIntervalMinutes = incoming.QueryIntervalMinutes > 0 ? incoming.QueryIntervalMinutes : existing.QueryIntervalMinutes,
            SyncState = PreferText(incoming.SyncState, existing.SyncState),
            PublishIp = PreferText(incoming.PublishIp, existing.PublishIp),
            PublishPort = incoming.PublishPort > 0 ? incoming.PublishPort : existing.PublishPort,
            CurrentGateway = PreferText(incoming.CurrentGateway, existing.CurrentGateway),
            CurrentNetmask = PreferText(incoming.CurrentNetmask, existing.CurrentNetmask),
            StaticIp = PreferText(incoming.StaticIp, existing.StaticIp),
            StaticGateway = PreferText(incoming.StaticGateway, existing.StaticGateway),
            StaticNetmask = PreferText(incoming.StaticNetmask, existing.StaticNetmask),
            WriteTokenConfigured = incoming.WriteTokenConfigured || existing.WriteTokenConfigured,
            RemoteManagementEnabled = incoming.RemoteManagementEnabled || existing.RemoteManagementEnabled,
            LastSeenUtc = incoming.LastSeenUtc ?? existing.LastSeenUtc,
        };

        return merged;
    }

    /// <summary>
    /// Builds a fresh record from source, or from a default record when source is null. A non-blank
    /// macAddress overrides the record's MAC and a non-null lastSeenUtc replaces the record's own
    /// time.
    /// </summary>
    public static EthernetModuleRecord CloneModuleRecord(
        EthernetModuleRecord? source,
        DateTimeOffset? lastSeenUtc = null,
        string? macAddress = null)
    {
        var clone = source ?? new EthernetModuleRecord();
        var mac = NormalizeMac(string.IsNullOrWhiteSpace(macAddress) ? clone.MacAddress : macAddress);

        return new EthernetModuleRecord
        {
            MacAddress = mac,
            DisplayName = string.IsNullOrWhiteSpace(clone.DisplayName) ? mac : clone.DisplayName,
            IpAddress = clone.IpAddress ?? string.Empty,
            IpMode = string.IsNullOrWhiteSpace(clone.IpMode) ? "dhcp" : clone.IpMode,
            FirmwareVersion = clone.FirmwareVersion ?? string.Empty,
            ProductMode = clone.ProductMode ?? string.Empty,
            NtpServer = clone.NtpServer ?? string.Empty,
            QueryIntervalMinutes = clone.QueryIntervalMinutes,
            SyncState = clone.SyncState ?? string.Empty,
            PublishIp = clone.PublishIp ?? string.Empty,
            PublishPort = clone.PublishPort,
            CurrentGateway = clone.CurrentGateway ?? string.Empty,
            CurrentNetmask = clone.CurrentNetmask ?? string.Empty,
            StaticIp = clone.StaticIp ?? string.Empty,
            StaticGateway = clone.StaticGateway ?? string.Empty,
            StaticNetmask = clone.StaticNetmask ?? string.Empty,
            WriteTokenConfigured = clone.WriteTokenConfigured,
            RemoteManagementEnabled = clone.RemoteManagementEnabled,
            LastSeenUtc = lastSeenUtc ?? clone.LastSeenUtc,
        };
    }

    private static string ChooseWriteToken(EthernetClockInventoryEntry existing, EthernetClockInventoryEntry incoming) =>
        !string.IsNullOrWhiteSpace(incoming.WriteToken)
            ? incoming.WriteToken.Trim()
            : existing.WriteToken ?? string.Empty;

    /// <summary>
    /// A new incoming token without its own timestamp is stamped with the current time, so the
    /// result depends on when the merge runs.
    /// </summary>
    private static DateTimeOffset? ChooseWriteTokenUpdatedUtc(EthernetClockInventoryEntry existing, EthernetClockInventoryEntry incoming) =>
        !string.IsNullOrWhiteSpace(incoming.WriteToken)
            ? (incoming.WriteTokenUpdatedUtc ?? DateTimeOffset.UtcNow)
            : existing.WriteTokenUpdatedUtc;

    /// <summary>
    /// Only trims; letter case and separators are left unchanged.
    /// </summary>
    private static string NormalizeMac(string? macAddress) => (macAddress ?? string.Empty).Trim();

    /// <summary>
    /// The candidate is trimmed when it wins, but the fallback is returned as stored; defaultValue
    /// applies only when both are blank.
    /// </summary>
    private static string PreferText(string? candidate, string? fallback, string defaultValue = "")
    {
        if (!string.IsNullOrWhiteSpace(candidate))
            return candidate.Trim();

        if (!string.IsNullOrWhiteSpace(fallback))
            return fallback;

        return defaultValue;
    }

    /// <summary>
    /// Minimum that ignores a null side; it returns null only when both sides are null.
    /// </summary>
    private static DateTimeOffset? MinDate(DateTimeOffset? left, DateTimeOffset? right)
    {
        if (left is null) return right;
        if (right is null) return left;
        return left <= right ? left : right;
    }

    private static DateTimeOffset? MaxDate(DateTimeOffset? left, DateTimeOffset? right)
    {
        if (left is null) return right;
        if (right is null) return left;
        return left >= right ? left : right;
    }
}
