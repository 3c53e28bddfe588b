/*
 * Tests for the clock-list parser, which returns an (ok, flags, error) tuple whose flags can be
 * formatted back to canonical text, and for the conversions between duration text and seconds.
 */
using GaldeRix.Core.Services;

namespace GaldeRix.Tests.Core;

public class LegacyParsingTests
{
    [Theory]
    [InlineData("", "")]
    [InlineData(" 1 , 3-5 ,", "1,3-5")]
    [InlineData("007,99", "7,99")]
    [InlineData("8-9", "8-9")]
    public void ClockListParsesAndRoundTrips(string source, string canonical)
    {
        // On a round trip, spaces and a trailing comma are dropped, leading zeros are removed and
        // ranges are kept; empty input parses to an empty list.
        var (ok, flags, error) = LegacyParsing.TryParseClockList(source);

        Assert.True(ok);
        Assert.Equal(string.Empty, error);
        Assert.Equal(canonical, LegacyParsing.ClockListFromFlags(flags));
    }

    [Theory]
    [InlineData("a", "Bad Numeric")]
    [InlineData("100", "Clock Number Out Of Range")]
    [InlineData("1 2", "Missing Comma or Dash")]
    [InlineData("1-", "Missing Value After Dash")]
    [InlineData("1-x", "Badly Formed Range")]
    [InlineData("1-3-5", "Bad Delimiter, comma expected")]
    [InlineData("9-3", "Clock Number Out Of Range")]
    [InlineData("1-5,3", "Number Occurs More Than Once: 3")]
    [InlineData("1\t2", "Missing Comma or Dash")]
    public void ClockListErrorsNameTheFault(string source, string message)
    {
        // A descending range such as "9-3" is reported as out of range, an overlap names the
        // repeated number, and a tab does not count as a separator.
        var (ok, _, error) = LegacyParsing.TryParseClockList(source);

        Assert.False(ok);
        Assert.Equal(message, error);
    }

    [Theory]
    [InlineData("45", 45)]
    [InlineData("1:30", 90)]
    [InlineData("1:02:03", 3723)]
    [InlineData("0:90", 90)]
    [InlineData("", -1)]
    [InlineData("5:", -1)]
    [InlineData("1:2:3:4", -1)]
    [InlineData("1 :2", -1)]
    [InlineData("2147483648", -1)]
    public void TimeStringToSecondsFoldsBase60(string text, long expected)
    {
        // Parts fold in base 60 and are not capped at 59: 1:02:03 is 3600 + 120 + 3 = 3723, and
        // 0:90 is 90. An empty part, more than three parts, an embedded space, or 2147483648 (one
        // past int.MaxValue) gives -1.
        Assert.Equal(expected, LegacyParsing.TimeStringToSeconds(text));
    }

    [Theory]
    [InlineData(0, "00:00:00")]
    [InlineData(-5, "00:00:00")]
    [InlineData(3723, "01:02:03")]
    [InlineData(360000, "100:00:00")]
    public void SecondsToTimeStringWidensHours(long seconds, string expected)
    {
        // Negative input becomes zero, and hours widen past two digits: 360000 seconds is 100
        // hours.
        Assert.Equal(expected, LegacyParsing.SecondsToTimeString(seconds));
    }
}
