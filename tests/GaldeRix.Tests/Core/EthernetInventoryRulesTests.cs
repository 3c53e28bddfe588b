/*
 * Unit tests for parsing Ethernet clock publish packets, reading the inventory CSV, merging two
 * inventory entries and the in-memory registry keyed by MAC. The fixed Seen time serves as a
 * last-seen stamp and, with offsets from it, sets the order of entries.
 */
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.Tests.Core;

public class EthernetInventoryRulesTests
{
    private static readonly DateTimeOffset Seen = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    [Fact]
    public void PublishPacketBecomesRecord()
    {
        // The payload is a prefix followed by key=value fields split on semicolons. Spaces around
        // the MAC are trimmed, a field with no '=' such as "bad" is skipped, and "k=v=w" does not
        // fail the parse. mode=S yields IP mode "dhcp" and product mode "SHTZEL", a non-numeric pp
        // gives port 0, and an empty name falls back to the MAC.
        Assert.True(EthernetPublishParser.TryParse(
            "ddsntp1; mac=AA:BB ;ip=127.0.0.2;mode=S;ver=9.0;ntp=pool;sync=OK;pp=x;name=;bad;k=v=w",
            Seen,
            out var record));

        Assert.Equal("AA:BB", record.MacAddress);
        Assert.Equal("127.0.0.2", record.IpAddress);
        Assert.Equal("dhcp", record.IpMode);
        Assert.Equal("SHTZEL", record.ProductMode);
        Assert.Equal("OK", record.SyncState);
        Assert.Equal(0, record.PublishPort);
        Assert.Equal("AA:BB", record.DisplayName);
        Assert.Equal(Seen, record.LastSeenUtc);
    }

    [Theory]
    [InlineData("")]
    [InlineData("OTHER;mac=AA")]
    [InlineData("DDSNTP1;ip=1.2.3.4")]
    public void PublishPacketWithoutPrefixOrMacIsRefused(string payload)
    {
        // Even on refusal the out record is filled in with an empty MAC, so a caller can read it
        // without a null check.
        Assert.False(EthernetPublishParser.TryParse(payload, Seen, out var record));
        Assert.Equal(string.Empty, record.MacAddress);
    }

    [Fact]
    public void CsvReadsHeaderedAndPlainRows()
    {
        // The header is found after a '#' line and matched without regard to case, and CRLF and LF
        // line endings mix. A row without a MAC is skipped. The repeated MAC AA:01 resolves to its
        // later row, where "true" counts as hidden and 5 replaces "abc".
        var headered = EthernetClockInventoryCsv.Parse(
            "# exported\r\nmacaddress,FriendlyName,Hidden,LastSeenUtc,QueryIntervalMinutes\r\n" +
            "AA:01,\"Lobby, east\",1,2026-01-02T03:04:05.0000000Z,abc\n" +
            ",no mac,0,,\n" +
            "AA:01,Again,true,,5\n");
        // A headerless row is read by position, and the inventory key is the lower-cased MAC.
        var plain = EthernetClockInventoryCsv.Parse("Name,Site,Synced,,BB:02,10.0.0.9");

        var entry = Assert.Single(headered.Modules).Value;
        Assert.Equal("Again", entry.FriendlyName);
        Assert.True(entry.Hidden);
        Assert.Equal(5, entry.LastKnownRecord.QueryIntervalMinutes);
        Assert.Equal("dhcp", entry.LastKnownRecord.IpMode);
        Assert.Equal("10.0.0.9", plain.Modules["bb:02"].LastKnownRecord.IpAddress);
        // Doubled quotes become one quote, a comma inside quotes stays in the field, and a
        // trailing comma yields an empty last field.
        Assert.Equal(new[] { "a", "b,\"c\"", "" }, EthernetClockInventoryCsv.SplitCsvLine("a,\"b,\"\"c\"\"\","));
    }

    [Fact]
    public void MergeKeepsNamesHiddenAndNewestRecord()
    {
        var existing = new EthernetClockInventoryEntry
        {
            FriendlyName = "Old",
            Hidden = true,
            WriteToken = "TOK1",
            FirstSeenUtc = Seen,
            LastSeenUtc = Seen,
            LastKnownRecord = new EthernetModuleRecord { IpAddress = "10.0.0.1", NtpServer = "pool", QueryIntervalMinutes = 10 },
        };
        var incoming = new EthernetClockInventoryEntry
        {
            FriendlyName = " New ",
            FirstSeenUtc = Seen.AddDays(-1),
            LastSeenUtc = Seen.AddHours(1),
            LastKnownRecord = new EthernetModuleRecord { IpAddress = "10.0.0.2", QueryIntervalMinutes = 0 },
        };

        // The trimmed incoming name wins, and Hidden stays true. The token is kept from the
        // existing entry, first-seen takes the earlier time and last-seen the later. Record fields
        // come from the newer entry, but a missing NtpServer and a zero interval fall back to the
        // older values, and the MAC is set from the trimmed key.
        var merged = EthernetClockInventoryMerge.MergeEntries(" AA ", existing, incoming);

        Assert.Equal("New", merged.FriendlyName);
        Assert.True(merged.Hidden);
        Assert.Equal("TOK1", merged.WriteToken);
        Assert.Equal(Seen.AddDays(-1), merged.FirstSeenUtc);
        Assert.Equal(Seen.AddHours(1), merged.LastSeenUtc);
        Assert.Equal("10.0.0.2", merged.LastKnownRecord.IpAddress);
        Assert.Equal("pool", merged.LastKnownRecord.NtpServer);
        Assert.Equal(10, merged.LastKnownRecord.QueryIntervalMinutes);
        Assert.Equal("AA", merged.LastKnownRecord.MacAddress);

        // With the arguments swapped, the newer record is still chosen by last-seen time, not by
        // argument position.
        var older = EthernetClockInventoryMerge.MergeEntries("AA", incoming, existing);
        Assert.Equal("10.0.0.2", older.LastKnownRecord.IpAddress);
    }

    [Fact]
    public void RegistryMergesByMacAndListsNewestFirst()
    {
        var registry = new EthernetInventoryRegistry();
        var first = new EthernetModuleRecord { MacAddress = "aa", IpAddress = "10.0.0.1", NtpServer = "pool", LastSeenUtc = Seen };
        registry.Upsert(first);
        registry.Upsert(new EthernetModuleRecord { MacAddress = "AA", IpAddress = "10.0.0.5", NtpServer = " ", WriteTokenConfigured = true });
        registry.Upsert(new EthernetModuleRecord { MacAddress = "bb", LastSeenUtc = Seen.AddMinutes(1) });
        registry.Upsert(new EthernetModuleRecord { MacAddress = "cc", WriteTokenConfigured = true });
        // Changing `first` after Upsert leaves the snapshot unchanged, so the registry does not
        // hold the caller's object.
        first.IpAddress = "changed";

        var list = registry.Snapshot();

        // Matching ignores case, the stored spelling follows the later upsert ("AA"), a blank
        // NtpServer keeps "pool", and a true WriteTokenConfigured persists. Order is newest
        // last-seen first: bb at Seen+1 minute, then AA at Seen, then cc with no time set.
        Assert.Equal(new[] { "bb", "AA", "cc" }, list.Select(x => x.MacAddress));
        Assert.Equal("10.0.0.5", list[1].IpAddress);
        Assert.Equal("pool", list[1].NtpServer);
        Assert.True(list[1].WriteTokenConfigured);
        Assert.True(list[2].WriteTokenConfigured);
        // An empty MAC is rejected, while Remove trims its argument and ignores case.
        Assert.Throws<ArgumentException>(() => registry.Upsert(new EthernetModuleRecord()));
        registry.Remove(" BB ");
        Assert.Equal(2, registry.Snapshot().Count);
    }
}
