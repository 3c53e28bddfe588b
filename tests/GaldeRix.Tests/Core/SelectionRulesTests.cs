/*
 * Tests for the rules that pick things out: preset search matching and ordering, checks on
 * message-board text, which groups and clocks get serial send targets, and the mapping between
 * combo indices and wire codes.
 */
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.Tests.Core;

public class SelectionRulesTests
{
    /// <summary>
    /// Entries -1 and -2 act as list sentinels, and entry 5 is matched only through its text
    /// display.
    /// </summary>
    private static readonly PresetEntry[] Presets =
    [
        new() { PresetNumber = -1, Name = "Select" },
        new() { PresetNumber = -2 },
        new() { PresetNumber = 12, Name = "Zulu" },
        new() { PresetNumber = 120, Name = "Alpha" },
        new() { PresetNumber = 312, Name = "Bravo" },
        new() { PresetNumber = 5, Name = "Office", TextDisplay = "LOBBY 12" },
    ];

    [Fact]
    public void PresetFilterMatchesNumbersNamesAndOrdersPrefixFirst()
    {
        // A whitespace-only query matches every entry, including the sentinels.
        var all = Presets.Where(x => PresetFilter.MatchesMainWindowQuickList(x, "  ")).ToList();
        var twelve = Presets.Where(x => PresetFilter.MatchesMainWindowQuickList(x, "12")).ToList();
        var ordered = PresetFilter.OrderSearchMatches(twelve, "12").Select(x => x.PresetNumber);

        Assert.Equal(Presets.Length, all.Count);
        // "12" matches 12, 120 and 312 by number and 5 through "LOBBY 12". Number-prefix matches
        // come first, Alpha (120) before Zulu (12), then Bravo (312) and Office (5).
        Assert.Equal(new[] { 12, 120, 312, 5 }, twelve.Select(x => x.PresetNumber));
        Assert.Equal(new[] { 120, 12, 312, 5 }, ordered);
        // Leading zeros in the query are ignored, while the -1 "Select" entry does not match even
        // its own name.
        Assert.True(PresetFilter.MatchesMainWindowQuickList(Presets[2], "0012"));
        Assert.False(PresetFilter.MatchesMainWindowQuickList(Presets[0], "Sel"));
    }

    [Theory]
    [InlineData("Hello, board ~", true, "")]
    [InlineData("line\nbreak", false, "Message Board text cannot contain line breaks.")]
    [InlineData("cr\r", false, "Message Board text cannot contain carriage returns.")]
    [InlineData("tab\t", false, "Message Board text cannot contain tab characters.")]
    [InlineData("caf\u00e9", false, "Message Board text contains an unsupported character at position 4. Use printable ASCII only.")]
    public void MbkbTextRulesAcceptPrintableAsciiOnly(string text, bool ok, string error)
    {
        // Only the first broken rule is reported. The position is counted from 1, so é at index 3
        // is reported as position 4.
        Assert.Equal(ok, MbkbTextRules.TryValidate(text, out var message));
        Assert.Equal(error, message);
    }

    [Fact]
    public void MbkbTextRulesCheckLengthFirst()
    {
        // 161 newlines fail on length, which shows that length is checked before the character
        // rules. Null text is accepted.
        Assert.False(MbkbTextRules.TryValidate(new string('\n', 161), out var message));
        Assert.Equal("Message Board text can be at most 160 characters.", message);
        Assert.True(MbkbTextRules.TryValidate(null, out _));
    }

    [Fact]
    public void SerialTargetsFollowLetterOrderAndCatalogRule()
    {
        var groups = new Dictionary<string, GroupConfig>
        {
            ["A"] = new() { ClockNumbers = "3,1", TimeZoneIndex = 2, DaylightIndex = 1 },
            ["B"] = new() { ClockNumbers = "2", TimeZoneIndex = 0, DaylightIndex = 1 },
            ["C"] = new() { ClockNumbers = "1-2", TimeZoneIndex = 5, DaylightIndex = 3 },
            ["D"] = new() { ClockNumbers = "bad", TimeZoneIndex = 5, DaylightIndex = 3 },
        };
        bool Concrete(GroupConfig g) => LegacySelectionCatalog.HasConcreteTimeZoneAndDaylight(g.TimeZoneIndex, g.DaylightIndex);

        // Targets follow the order of the letters given, and clocks are sorted within a group (A's
        // "3,1" becomes 1, 3). Without brightness, B is skipped because zone index 0 fails the
        // concrete check, and D is skipped because its clock list does not parse.
        var normal = SerialSendTargetBuilder.Build(["A", "B", "C", "D"], l => groups[l], false, Concrete);
        var brightness = SerialSendTargetBuilder.Build(["B"], l => groups[l], true, Concrete);

        Assert.Equal(
            new SerialSendTarget[] { new("A", 1), new("A", 3), new("C", 1), new("C", 2) },
            normal);
        // With the brightness flag, B is sent even though its zone is not concrete.
        Assert.Equal(new SerialSendTarget[] { new("B", 2) }, brightness);
    }

    [Fact]
    public void CatalogResolvesWireCodes()
    {
        Assert.Equal(0, LegacySelectionCatalog.ResolveTimeZoneCode(0));
        Assert.Equal(16, LegacySelectionCatalog.ResolveTimeZoneCode(1));
        // The reverse lookup for wire code 0 returns index 14, not index 0, although both resolve
        // to 0. An unknown daylight code such as 200 falls back to index 1.
        Assert.Equal(14, LegacySelectionCatalog.FindTimeZoneComboIndexByWireCode(0));
        Assert.Equal(31, LegacySelectionCatalog.UnitedStatesStandardDaylightComboIndex);
        Assert.Equal(30, LegacySelectionCatalog.ResolveDaylightCode(31));
        Assert.Equal(1, LegacySelectionCatalog.FindDaylightComboIndexByWireCode(200));
    }
}
