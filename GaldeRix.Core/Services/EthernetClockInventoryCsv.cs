/*
 * Reads a CSV export of Ethernet clock modules into an inventory document with one entry per MAC
 * address. Parse normalizes line endings and skips blank and '#' lines. The first remaining row
 * decides the column layout: a row naming a MacAddress column becomes the header, and otherwise
 * the fixed HeaderLine order applies and that row is read as data. Each data row is split by
 * SplitCsvLine and read by column name through GetField. It then becomes both a module record and
 * an inventory entry stamped with the row's LastSeenUtc.
 */
using System.Text;
using GaldeRix.Core.Models;

namespace GaldeRix.Core.Services;

public static class EthernetClockInventoryCsv
{
    /// <summary>
    /// Fixed column order used when the text has no header row; a header row may list its columns
    /// in any order or letter case.
    /// </summary>
    public const string HeaderLine = "FriendlyName,SiteLabel,Status,LastSeenUtc,MacAddress,IpAddress,IpMode,FirmwareVersion,ProductMode,SyncState,NtpServer,QueryIntervalMinutes,PublishIp,PublishPort,StaticIp,StaticGateway,StaticNetmask,CurrentGateway,CurrentNetmask,Hidden";

    public static EthernetClockInventoryDocument Parse(string csvText)
    {
        var doc = new EthernetClockInventoryDocument { SchemaVersion = 2 };
        // Lines are split before any quote handling, so each record must sit on one line and a
        // quoted field cannot hold a line break.
        var lines = csvText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        Dictionary<string, int>? columnMap = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            var fields = SplitCsvLine(line);
            if (fields.Count == 0)
                continue;

            // Only the first non-skipped row is tested for a header; once columnMap is set, a
            // later row that contains MacAddress is read as data.
            if (columnMap is null)
            {
                if (IsHeaderRow(fields))
                {
                    columnMap = BuildColumnMap(fields);
                    continue;
                }

                columnMap = BuildDefaultColumnMap();
            }

            var mac = GetField(fields, columnMap, "MacAddress");
            // Rows whose MAC column is blank or missing are dropped without notice.
            if (string.IsNullOrWhiteSpace(mac))
                continue;

            mac = mac.Trim();
            var lastSeen = ParseLastSeenUtc(GetField(fields, columnMap, "LastSeenUtc"));
            // A blank FriendlyName falls back to the MAC as display name and a blank IpMode falls
            // back to dhcp; numeric columns that are blank or not integers become 0.
            var record = new EthernetModuleRecord
            {
                MacAddress = mac,
                DisplayName = GetField(fields, columnMap, "FriendlyName") is { Length: > 0 } dn ? dn : mac,
                IpAddress = GetField(fields, columnMap, "IpAddress"),
                IpMode = GetField(fields, columnMap, "IpMode") is { Length: > 0 } mode ? mode : "dhcp",
                FirmwareVersion = GetField(fields, columnMap, "FirmwareVersion"),
                ProductMode = GetField(fields, columnMap, "ProductMode"),
                SyncState = GetField(fields, columnMap, "SyncState"),
                NtpServer = GetField(fields, columnMap, "NtpServer"),
                QueryIntervalMinutes = ParseIntOrZero(GetField(fields, columnMap, "QueryIntervalMinutes")),
                PublishIp = GetField(fields, columnMap, "PublishIp"),
                PublishPort = ParseIntOrZero(GetField(fields, columnMap, "PublishPort")),
                StaticIp = GetField(fields, columnMap, "StaticIp"),
                StaticGateway = GetField(fields, columnMap, "StaticGateway"),
                StaticNetmask = GetField(fields, columnMap, "StaticNetmask"),
                CurrentGateway = GetField(fields, columnMap, "CurrentGateway"),
                CurrentNetmask = GetField(fields, columnMap, "CurrentNetmask"),
                LastSeenUtc = lastSeen,
            };

            // The entry is keyed by the trimmed MAC, so a later row with the same key replaces the
            // earlier one. FirstSeenUtc and LastSeenUtc both take the row's single timestamp,
            // which is null if it was blank or could not be parsed.
            doc.Modules[mac] = new EthernetClockInventoryEntry
            {
                FriendlyName = GetField(fields, columnMap, "FriendlyName"),
                SiteLabel = GetField(fields, columnMap, "SiteLabel"),
                Hidden = ParseBool(GetField(fields, columnMap, "Hidden")),
                FirstSeenUtc = lastSeen,
                LastSeenUtc = lastSeen,
                LastKnownRecord = record,
            };
        }

        return doc;
    }

    private static bool IsHeaderRow(IReadOnlyList<string> fields) =>
        fields.Any(x => string.Equals(x.Trim(), "MacAddress", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a case-insensitive name-to-index map; if a header repeats a name, the later column's
    /// index wins.
    /// </summary>
    private static Dictionary<string, int> BuildColumnMap(IReadOnlyList<string> headerFields)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headerFields.Count; i++)
            map[headerFields[i].Trim()] = i;
        return map;
    }

    private static Dictionary<string, int> BuildDefaultColumnMap() =>
        BuildColumnMap(HeaderLine.Split(','));

    /// <summary>
    /// Returns the trimmed cell, or an empty string when the column is not mapped or the row is
    /// shorter than the header.
    /// </summary>
    private static string GetField(IReadOnlyList<string> fields, Dictionary<string, int> map, string name) =>
        map.TryGetValue(name, out var i) && i >= 0 && i < fields.Count
            ? fields[i].Trim()
            : string.Empty;

    private static int ParseIntOrZero(string value) => int.TryParse(value, out var v) ? v : 0;

    /// <summary>
    /// Only "true" in any case, or "1", counts as true; blank text and every other value are false.
    /// </summary>
    private static bool ParseBool(string value) =>
        string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase);

    private static DateTimeOffset? ParseLastSeenUtc(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            return null;

        return parsed;
    }

    /// <summary>
    /// Splits one line on commas that are outside double quotes. A quote toggles the quoted state
    /// and is dropped, and a doubled quote inside quotes yields one literal quote. For example,
    /// "x,""y""",z gives the fields x,"y" and z.
    /// </summary>
    public static List<string> SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (c == ',' && !inQuotes)
            {
                fields.Add(sb.ToString());
                sb.Clear();
                continue;
            }

            sb.Append(c);
        }

        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives a final empty field.
        fields.Add(sb.ToString());
        return fields;
    }
}
