/*
 * Turns a semicolon-separated publish message into a module record stamped with the time it was
 * observed. The first part must be the DDSNTP1 prefix in any case. The remaining key=value parts
 * are collected without regard to key case, and the message is rejected unless a non-blank mac key
 * is present.
 */
using GaldeRix.Core.Models;

namespace GaldeRix.Core.Services;

public static class EthernetPublishParser
{
    private const string Prefix = "DDSNTP1";

    public static bool TryParse(string payload, DateTimeOffset observedAtUtc, out EthernetModuleRecord record)
    {
        // On failure the out record is a fresh default record, not null.
        record = new EthernetModuleRecord();
        if (string.IsNullOrWhiteSpace(payload))
            return false;

        var parts = payload.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !string.Equals(parts[0], Prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < parts.Length; i++)
        {
            var pair = parts[i];
            var idx = pair.IndexOf('=');
            // Skips parts with no '=', an empty key or an empty value. Only the first '=' splits a
            // part, so k=a=b has the value a=b.
            if (idx <= 0 || idx == pair.Length - 1)
                continue;

            var key = pair[..idx].Trim();
            var value = pair[(idx + 1)..].Trim();
            if (key.Length == 0)
                continue;

            // A repeated key keeps its last value.
            fields[key] = value;
        }

        if (!fields.TryGetValue("mac", out var mac) || string.IsNullOrWhiteSpace(mac))
            return false;

        // Missing keys become empty text, except that IpMode defaults to dhcp and the display name
        // falls back to the MAC. A missing or non-numeric pp gives port 0, which both merge paths
        // treat as unknown.
        record = new EthernetModuleRecord
        {
            MacAddress = mac,
            IpAddress = fields.TryGetValue("ip", out var ip) ? ip : string.Empty,
            IpMode = fields.TryGetValue("ipmode", out var ipMode) ? ipMode : "dhcp",
            FirmwareVersion = fields.TryGetValue("ver", out var ver) ? ver : string.Empty,
            ProductMode = NormalizeMode(fields.TryGetValue("mode", out var mode) ? mode : string.Empty),
            NtpServer = fields.TryGetValue("ntp", out var ntp) ? ntp : string.Empty,
            SyncState = fields.TryGetValue("sync", out var sync) ? sync : string.Empty,
            PublishPort = fields.TryGetValue("pp", out var pp) && int.TryParse(pp, out var port) ? port : 0,
            DisplayName = fields.TryGetValue("name", out var name) && !string.IsNullOrWhiteSpace(name) ? name : mac,
            LastSeenUtc = observedAtUtc,
        };

        return true;
    }

    /// <summary>
    /// Expands the one-letter codes S and M to their full mode names; any other value passes
    /// through trimmed.
    /// </summary>
    private static string NormalizeMode(string value)
    {
        if (string.Equals(value, "S", StringComparison.OrdinalIgnoreCase)) return "SHTZEL";
        if (string.Equals(value, "M", StringComparison.OrdinalIgnoreCase)) return "ZENNEVELM";
        return value?.Trim() ?? string.Empty;
    }
}
