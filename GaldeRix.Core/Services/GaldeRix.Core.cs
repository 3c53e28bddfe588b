/*
 * Parses and formats the text fields used to address clocks, maps dropdown positions to one-byte
 * codes, and defines the settings and inventory records these helpers work on. LegacyParsing
 * converts a comma-and-dash clock list to a 100-slot flag array and back, and converts
 * colon-separated durations to seconds and back to HH:MM:SS. LegacySelectionCatalog keeps display
 * lists parallel to code lists, each with a placeholder at index 0, and resolves between index and
 * code in both directions. SerialSendTargetBuilder reads each group's clock list through
 * TryParseClockList and expands it into one target per clock, while PresetFilter matches and ranks
 * PresetEntry rows for a quick search. The Models classes are property bags with defaults; their
 * only behavior is in the clone methods and PresetEntry's computed list properties.
 */
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System;
using System.Text.Json.Serialization;
namespace GaldeRix.Core.Services
{
    /// <summary>
    /// Stateless helpers: every method works only on its arguments, and the private scanners
    /// advance an index passed by ref, so each read resumes where the previous token ended.
    /// </summary>
    public static class LegacyParsing
    {
        public const int MinClockNumber = 0;
        /// <summary>
        /// Clock numbers run from 0 through 99 inclusive, which is why TryParseClockList allocates
        /// exactly 100 flags.
        /// </summary>
        public const int MaxClockNumber = 99;
        public const int MaxTextDisplayLength = 20;

        /// <summary>
        /// Items are separated by commas, and each is a single clock number or an inclusive range
        /// "a-b". Plain spaces, and no other whitespace, may surround numbers and delimiters. Null
        /// and empty input are valid with no clocks set, and a trailing comma is accepted. On
        /// failure the returned flags may already be partly filled, so read them only when Ok
        /// is true.
        /// </summary>
        public static (bool Ok, bool[] Flags, string Error) TryParseClockList(string source)
        {
            // One slot per clock number, indexed by the number itself, so a change to
            // MaxClockNumber needs this size changed with it.
            var flags = new bool[100];
            // Null is read as empty, which the loop accepts at once as a valid list with no
            // clocks.
            var value = source ?? string.Empty;
            var index = 0;

            // Each pass consumes one item, either a single number or a range, plus its trailing
            // delimiter. For "1-3, 7" the first pass reads 1, sees '-', reads 3, eats the comma
            // and the space, and sets flags 1 to 3. The second pass reads 7, reaches the end,
            // keeps end equal to start and sets only flag 7. The third pass sees the end and
            // returns success.
            while (true)
            {
                SkipSpaces(value, ref index);
                // Reaching the end here, after spaces, is the only success exit. It is also how a
                // trailing comma such as "4," is accepted, because the previous pass already
                // consumed the comma.
                if (index >= value.Length)
                {
                    return (true, flags, string.Empty);
                }

                // Catches an item that does not start with a digit, such as a leading comma or the
                // empty item in "1,,2".
                if (!char.IsDigit(value[index]))
                {
                    return (false, flags, "Bad Numeric");
                }

                // Stops at the first non-digit. A number above 99 fails as soon as its running
                // value passes the limit, so "100" fails on its third digit.
                var startOk = TryParseNonNegativeInt(value, ref index, MaxClockNumber, out var start);
                if (!startOk)
                {
                    return (false, flags, "Clock Number Out Of Range");
                }

                SkipSpaces(value, ref index);

                // '\0' means the item ended at the end of the string, and the code below handles
                // it like a comma.
                var delimiter = '\0';
                if (index < value.Length)
                {
                    delimiter = value[index];
                    index++;
                    // Spaces after the delimiter are skipped before the delimiter is checked, so
                    // the next item or range end starts at a non-space character.
                    SkipSpaces(value, ref index);

                    // Two numbers separated only by spaces, as in "1 2", fail here because the
                    // second number's first digit is read as the delimiter.
                    if (delimiter != '-' && delimiter != ',')
                    {
                        return (false, flags, "Missing Comma or Dash");
                    }
                }

                var end = start;
                if (delimiter == '-')
                {
                    // Input such as "5-" or "5- " ends right after the dash.
                    if (index >= value.Length)
                    {
                        return (false, flags, "Missing Value After Dash");
                    }

                    // Rejects a dash followed by anything other than a digit, for example "1--2"
                    // or "1-,2".
                    if (!char.IsDigit(value[index]))
                    {
                        return (false, flags, "Badly Formed Range");
                    }

                    var rangeOk = TryParseNonNegativeInt(value, ref index, MaxClockNumber, out var parsedEnd);
                    if (!rangeOk)
                    {
                        return (false, flags, "Clock Number Out Of Range");
                    }

                    end = parsedEnd;
                    SkipSpaces(value, ref index);

                    // Only a comma may follow a range, so "1-3-5" fails here on the second dash.
                    if (index < value.Length)
                    {
                        delimiter = value[index];
                        index++;
                        SkipSpaces(value, ref index);

                        if (delimiter != ',')
                        {
                            return (false, flags, "Bad Delimiter, comma expected");
                        }
                    }
                }

                // A reversed range such as "5-3" fails here with the out-of-range message. Both
                // ends have already been bounded by the parse limit.
                if (start < 0 || end > MaxClockNumber || end < start)
                {
                    return (false, flags, "Clock Number Out Of Range");
                }

                // Sets each clock of the item in ascending order. A clock already set by an
                // earlier item, as in "1-3,2", stops the parse and names that number in the
                // message, and flags 1 to 3 stay set in the returned array.
                for (var clock = start; clock <= end; clock++)
                {
                    if (flags[clock])
                    {
                        return (false, flags, $"Number Occurs More Than Once: {clock}");
                    }

                    flags[clock] = true;
                }
            }
        }

        /// <summary>
        /// Inverse of TryParseClockList. Each run of consecutive true flags becomes "a-b", and each
        /// lone flag becomes a plain number, joined by commas with no spaces. Flags 1, 2, 3 and 7
        /// give "1-3,7", and an all-false array gives an empty string. Any array length works, but
        /// the result parses back to the same flags only while every set index is 99 or less.
        /// </summary>
        public static string ClockListFromFlags(bool[] flags)
        {
            var result = new StringBuilder();
            var index = 0;

            while (index < flags.Length)
            {
                if (!flags[index])
                {
                    index++;
                    continue;
                }

                // The comma goes before every run except the first, so the output never has a
                // leading or trailing comma.
                if (result.Length > 0)
                {
                    result.Append(',');
                }

                var runStart = index;
                var runEnd = runStart;
                // Extends the run while the next slot is set. Index ends on the run's last true
                // slot, and the increment after the append steps past it.
                while (index + 1 < flags.Length && flags[index + 1])
                {
                    index++;
                    runEnd = index;
                }

                result.Append(runStart);
                // Two adjacent clocks still print as a range, so flags 4 and 5 give "4-5" rather
                // than "4,5".
                if (runEnd != runStart)
                {
                    result.Append('-').Append(runEnd);
                }

                index++;
            }

            return result.ToString();
        }

        /// <summary>
        /// Reads one to three colon-separated groups of digits and folds them in base 60, so the
        /// last group is seconds, the one before it minutes and the first hours. "01:02:03" gives
        /// (1 * 60 + 2) * 60 + 3 = 3723, and both "1:30" and "90" give 90. Groups are not capped at
        /// 59, so "0:75" gives 75. Returns -1 for blank input, any non-digit other than a
        /// separating colon, a fourth group, or overflow.
        /// </summary>
        public static long TimeStringToSeconds(string? timeString)
        {
            // Only the ends are trimmed. A space inside, as in "1: 30", counts as a non-digit and
            // fails.
            var value = (timeString ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return -1;
            }

            long seconds = 0;
            var colonCount = 0;
            var index = 0;

            while (index < value.Length)
            {
                if (!char.IsDigit(value[index]))
                {
                    return -1;
                }

                // Each group on its own may be as large as int.MaxValue.
                var ok = TryParseNonNegativeLong(value, ref index, int.MaxValue, out var parsed);
                if (!ok)
                {
                    return -1;
                }

                // Checks before multiplying that seconds * 60 + parsed still fits in a long, so
                // overflow returns -1 instead of wrapping.
                if (seconds > (long.MaxValue - parsed) / 60)
                {
                    return -1;
                }

                seconds = seconds * 60 + parsed;

                if (index >= value.Length)
                {
                    return seconds;
                }

                // A third colon, as in "1:2:3:4", fails here once two colons have been counted.
                if (value[index] != ':' || colonCount == 2)
                {
                    return -1;
                }

                colonCount++;
                index++;
            }

            // Reached only when the text ends right after a colon, as in "1:", which leaves no
            // group to read.
            return -1;
        }

        /// <summary>
        /// Formats as hours, minutes and seconds, each at least two digits. For 3723, the seconds
        /// are "03", the remaining 62 minutes give "02:03", and the remaining 1 hour gives
        /// "01:02:03". Hours do not wrap, so 360000 gives "100:00:00". Zero and negative values,
        /// including the -1 failure value of TimeStringToSeconds, all give "00:00:00".
        /// </summary>
        public static string SecondsToTimeString(long seconds)
        {
            if (seconds <= 0)
            {
                return "00:00:00";
            }

            var remainder = (seconds % 60).ToString("00");
            seconds /= 60;
            remainder = $"{seconds % 60:00}:{remainder}";
            seconds /= 60;
            return $"{seconds:00}:{remainder}";
        }

        /// <summary>
        /// Skips only the plain space character. Tabs and other whitespace stop the skip and are
        /// then rejected by the caller's digit or delimiter checks.
        /// </summary>
        private static void SkipSpaces(string value, ref int index)
        {
            while (index < value.Length && value[index] == ' ')
            {
                index++;
            }
        }

        /// <summary>
        /// Reads a run of digits at index and leaves index just past them. The value is built in a
        /// long and compared with maxInclusive after each digit, so it fails before any int
        /// overflow; on that failure index points into the middle of the number. Returns false when
        /// no digit was read. Leading zeros are allowed, so "007" gives 7.
        /// </summary>
        private static bool TryParseNonNegativeInt(string value, ref int index, int maxInclusive, out int result)
        {
            result = 0;
            long parsed = 0;
            var start = index;

            while (index < value.Length && char.IsDigit(value[index]))
            {
                var digit = value[index] - '0';
                parsed = parsed * 10 + digit;
                if (parsed > maxInclusive)
                {
                    return false;
                }

                index++;
            }

            if (index <= start)
            {
                return false;
            }

            result = (int)parsed;
            return true;
        }

        /// <summary>
        /// Same scan as the int version, but before each step it checks that result * 10 + digit
        /// cannot exceed maxInclusive, since no wider type is available to hold an over-limit long.
        /// With a limit of 99, result 9 with digit 9 passes (9 &lt;= (99 - 9) / 10), while result
        /// 10 with digit 0 fails (10 &gt; 9), which rejects 100.
        /// </summary>
        private static bool TryParseNonNegativeLong(string value, ref int index, long maxInclusive, out long result)
        {
            result = 0;
            var start = index;
            while (index < value.Length && char.IsDigit(value[index]))
            {
                var digit = value[index] - '0';
                if (result > (maxInclusive - digit) / 10)
                {
                    return false;
                }

                result = result * 10 + digit;
                index++;
            }

            // True only when at least one digit was consumed.
            return index > start;
        }
    }

    /// <summary>
    /// Dropdown strings and item data (opcodes). Index 0 is UI “Select”.
    /// </summary>
    public static class LegacySelectionCatalog
    {
        /// <summary>
        /// This label sits at index 0 of both display lists, and its paired item data is 0xFF.
        /// </summary>
        public const string SelectPlaceholderLabel = "Select";

        /// <summary>DST option 30 — United States daylight saving rule.</summary>
        public const byte UnitedStatesStandardDaylightWireCode = 30;

        /// <summary>Index of DST combo entry whose wire code is <paramref name="wireCode"/>, or <paramref name="fallbackIndex"/> if missing.</summary>
        public static int FindDaylightComboIndexByWireCode(byte wireCode, int fallbackIndex = 1)
        {
            // Starts at 1 so the placeholder at index 0 is never returned, and the first matching
            // row wins. Wire code 30 is found at index 31, because DaylightItemData gives each row
            // its position minus one.
            for (var i = 1; i < DaylightItemData.Count; i++)
            {
                if (DaylightItemData[i] == wireCode)
                {
                    return i;
                }
            }

            // Also returned for any code that has no row, such as 0xFF or a value above 38.
            return fallbackIndex;
        }

        /// <summary>
        /// Code 0 has two rows in the time zone list. The scan returns the first one, index 14, so
        /// this lookup never picks the second row with code 0.
        /// </summary>
        public static int FindTimeZoneComboIndexByWireCode(byte wireCode, int fallbackIndex = 1)
        {
            for (var i = 1; i < TimeZoneItemData.Count; i++)
            {
                if (TimeZoneItemData[i] == wireCode)
                {
                    return i;
                }
            }

            // The default of 1 points at the first real row, not the placeholder.
            return fallbackIndex;
        }

        /// <summary>
        /// Recomputed by a linear scan on every read; with the current table it is 31.
        /// </summary>
        public static int UnitedStatesStandardDaylightComboIndex =>
            FindDaylightComboIndexByWireCode(UnitedStatesStandardDaylightWireCode);

        /// <summary>
        /// Checks only that neither index is the placeholder or negative. It does not check the
        /// upper bound; the Resolve methods handle that by returning 0.
        /// </summary>
        public static bool HasConcreteTimeZoneAndDaylight(int timeZoneIndex, int daylightIndex)
            => timeZoneIndex > 0 && daylightIndex > 0;

        /// <summary>
        /// Placeholder, negative and out-of-range indexes all map to 0. Real time zone rows also
        /// have code 0, so a 0 result alone does not show whether a row was chosen.
        /// </summary>
        public static byte ResolveTimeZoneCode(int selectedIndex)
        {
            if (selectedIndex <= 0 || selectedIndex >= TimeZoneItemData.Count)
            {
                return 0;
            }

            return TimeZoneItemData[selectedIndex];
        }

        /// <summary>
        /// Same mapping for daylight rules; here 0 is also the code of the first real row, index 1.
        /// </summary>
        public static byte ResolveDaylightCode(int selectedIndex)
        {
            if (selectedIndex <= 0 || selectedIndex >= DaylightItemData.Count)
            {
                return 0;
            }

            return DaylightItemData[selectedIndex];
        }

        /// <summary>
        /// Labels in combo order, without the placeholder. The number in parentheses at the start
        /// of each label matches the byte at the same position in TimeZoneItemDataCore, so the two
        /// arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] TimeZoneDisplayCore =
        {
            "(16) CLOCK OFF",
            "(20) UTC-12 (Yankee) IDLW International Date Line West",
            "(21) UTC-11 (Xray) MIT Midway Islands Time",
            "(22) UTC-10 (Whiskey) HST Hawaiian Standard Time",
            "(23) UTC-9 (Victor) AKT Alaska Standard Time",
            "(24) UTC-8 (Uniform) PST Pacific Standard Time",
            "(25) UTC-7 (Tango) MST Mountain Standard Time",
            "(26) UTC-6 (Sierra) CST Central Standard Time",
            "(27) UTC-5 (Romeo) EST Eastern Standard Time",
            "(28) UTC-4 (Quebec) AST Atlantic Standard Time",
            "(29) UTC-3 (Papa) AGT Argentina Standard Time",
            "(30) UTC-2 (Oscar)",
            "(31) UTC-1 (November) CAT Central African Time",
            "(0) UTC+0 (Zulu) GMT Greenwich Mean Time",
            "(0) UTC+0 (Zulu) WET Western Europe Time",
            "(1) UTC+1 (Alpha) CET Central Europe Time",
            "(2) UTC+2 (Bravo) EET Eastern Europe Time)",
            "(3) UTC+3 (Charlie) MSK Moscow Time",
            "(4) UTC+4 (Delta) NET Near East Time",
            "(5) UTC+5 (Echo) PLT Pakistan Lahore Time",
            "(6) UTC+6 (Foxtrot) BST Bangladesh Standard Time",
            "(7) UTC+7 (Golf) VST Vietnam Standard Time",
            "(8) UTC+8 (Hotel) AWT Australian Western Standard Time",
            "(9) UTC+9 (India)",
            "(10) UTC+10 (Kilo) AEST Australian Eastern Standard Time",
            "(11) UTC+11 (Lima)",
            "(12) UTC+12 (Mike)",
            "(13) UTC+13",
            "(14) UTC+14",
        };

        /// <summary>
        /// Codes paired by position with TimeZoneDisplayCore, 29 entries in each.
        /// </summary>
        private static readonly byte[] TimeZoneItemDataCore =
        {
            16, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31,
            0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14,
        };

        /// <summary>
        /// Row order defines the daylight codes. DaylightItemData gives each row its zero-based
        /// position here, which matches the number in parentheses at the start of each label, so
        /// inserting or reordering rows renumbers every code after the change.
        /// </summary>
        private static readonly string[] DaylightDisplayCore =
        {
            "(0) none",
            "(1) 1st Sunday in Apr. 0159-0300 to Last Sunday in Oct. 0159-0100",
            "(2) 1st Sunday in Nov. 0000-0100 to 3rd Sunday in Feb. 0000-2300",
            "(3) 3rd Sunday in Oct. 0159-0300 to 1st Sunday in Mar. 0159-0100",
            "(4) 1st Saturday in Sep. 2359-0100 to 1st Saturday in Apr. 2359-2300",
            "(5) Last  Sunday in Mar. 0159-0300 to Last Sunday in Oct. 0159-0100",
            "(6) Last  Sunday in Mar. 0159-0300 to Last Sunday in Sep. 0159-0100",
            "(7) Friday before last Sunday in Mar. 0159-0300 to Last Sunday in Oct. 0159-0100",
            "(8) Last Sunday in Oct. 0159-0300 to 3rd Sunday in Mar. 0159-0100",
            "(9)  Forced hour",
            "(10)  Forced half hour",
            "(11) 2nd Sunday in Oct 0159-0300 to 3rd Sunday in Mar. 0159-0100",
            "(12) + half hour; 2nd Sunday in Mar. 0159-0300 to 1st Sunday in Nov. 0159-0100",
            "(13) Last Sunday in Oct. 0159-0300 to Last Sunday in Mar. 0259-0200",
            "(14) 1st Sunday in Oct. 0000-0100 to 4th Sunday in Mar. 0000-2300",
            "(15) 1st Sunday in Oct. 0159-0300 to 1st Sunday in Mar. on or after 15th 0259-0200",
            "(16) Last Sunday in Mar. 0259-0400 to Last Sunday in Oct. 0359-0300",
            "(17) Last Sunday in Mar. 0059-0000 to Last Sunday in Sep. 0159-0100",
            "(18) Last Sunday in March 0059-0200 to Last Sunday in October 2359 to 2300",
            "(19) Last Friday in Apr. 0000-0100 to last Thursday in Sep. 0059-0000",
            "(20) Last Sunday in Mar. 0059-0000 to Last Sunday in Oct. 0159-0100",
            "(21) 2nd Sunday in March 1159-0100 to 1st Sunday in November 0059-0000",
            "(22) 1st Sunday in Oct. 0159-0300 to 1st Sunday in Feb. on or after 11th 0259-0200",
            "(23) 1st Sunday in Oct on or after 9th  0159-0300 to 1st Sunday in Mar. on or after 9th 0259-0200",
            "(24) + half hour; Mar. 22 or 21 0000-0100 to Sep. 22 or 21 0000-2300",
            "(25) Forced Quarter Hour",
            "(26) Forced Three-Quarter Hour",
            "(27) Last Wednesday in Apr. 2359-0100 to Last Wednesday in Oct. 2359-2300",
            "(28) Last Sunday in Mar. 0159-0300 to Last Sunday in Nov. 0159-0100",
            "(29) 1st Sunday in Mar. 0159-0300 to Last Sunday in Nov. 0159 - 0100",
            "(30) 2nd Sunday in Mar. 0159-0300 to 1st Sunday in Nov. 0159-0100",
            "(31) 1st Sunday in Oct. 0159-0300 to 1st Sunday in Apr. 0259-0200",
            "(32) Last Sunday in Sept. 0159-0300 to 1st Sunday in Apr. 0159-0100",
            "(33) 1st Sunday in Nov. 0159-0300 to 3rd Sunday in Jan. 0259-0200",
            "(34) Last Friday in Mar. 0000-0100 to Last Friday in Oct. 0059-0000",
            "(35) + half hour; 1st Sunday in Oct. 0159-0300 to 1st Sunday in Apr. 0259-0200",
            "(36) Last Sunday in Mar. 0159-0300 to Last Sunday in Oct. 0259-0200",
            "(37) Last Friday in Feb. 2359-0100 to Last Friday in Oct. 0259-0000",
            "(38) 1st->2nd Sunday in Nov. 0159-0300 to 2nd Sunday in Jan. 0259-0200",
        };

        /// <summary>
        /// Static initializers run in text order, so these derived lists must stay below the core
        /// arrays they copy. If they were placed above, the cores would still be null and type
        /// initialization would fail. Each derived list has one more entry than its core, so combo
        /// index i maps to core index i - 1.
        /// </summary>
        public static readonly IReadOnlyList<string> TimeZoneDisplay = new[] { SelectPlaceholderLabel }.Concat(TimeZoneDisplayCore).ToArray();

        public static readonly IReadOnlyList<byte> TimeZoneItemData = new byte[] { 0xFF }.Concat(TimeZoneItemDataCore).ToArray();

        public static readonly IReadOnlyList<string> DaylightDisplay = new[] { SelectPlaceholderLabel }.Concat(DaylightDisplayCore).ToArray();

        /// <summary>
        /// Codes are generated as 0 through DaylightDisplayCore.Length - 1, currently 0 to 38,
        /// rather than listed by hand.
        /// </summary>
        public static readonly IReadOnlyList<byte> DaylightItemData =
            new byte[] { 0xFF }.Concat(Enumerable.Range(0, DaylightDisplayCore.Length).Select(i => (byte)i)).ToArray();
    }

    /// <summary>
    /// Validation for message board text: a length cap, then a check of every character.
    /// </summary>
    public static class MbkbTextRules
    {
        public const int MaxTextLength = 160;

        /// <summary>
        /// The range is 0x20 through 0x7E, so DEL and every non-ASCII character, including accented
        /// letters, are rejected as well.
        /// </summary>
        public static bool IsSupportedCharacter(char c)
        {
            // Allow printable SP .. '~' only — avoid control characters and CR/LF.
            return c >= ' ' && c <= '~';
        }

        /// <summary>
        /// Null counts as empty and is valid. The length check runs first and counts UTF-16 code
        /// units, so a 161-character string fails on length even if it also contains bad
        /// characters. Only the first bad character is reported, with a 1-based position, so a
        /// string whose third character is an accented letter reports position 3.
        /// </summary>
        public static bool TryValidate(string? text, out string errorMessage)
        {
            var value = text ?? string.Empty;
            if (value.Length > MaxTextLength)
            {
                errorMessage = $"Message Board text can be at most {MaxTextLength} characters.";
                return false;
            }

            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (!IsSupportedCharacter(c))
                {
                    // CR, LF and tab get their own messages; any other rejected character gets the
                    // generic message with its position.
                    errorMessage = c switch
                    {
                        '\r' => "Message Board text cannot contain carriage returns.",
                        '\n' => "Message Board text cannot contain line breaks.",
                        '\t' => "Message Board text cannot contain tab characters.",
                        _ => $"Message Board text contains an unsupported character at position {i + 1}. Use printable ASCII only.",
                    };
                    return false;
                }
            }

            errorMessage = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Pure list-filter rules for the quick preset search.
    /// </summary>
    public static class PresetFilter
    {
        /// <summary>
        /// Case-insensitive substring test for the quick search. A blank search matches every
        /// entry, including the placeholder and spacer rows; any other search excludes those two
        /// rows. Otherwise an entry matches when the search appears in its name, display text, list
        /// label, plain number or four-digit zero-padded number, so preset 42 matches "42", "004"
        /// and "0042".
        /// </summary>
        public static bool MatchesMainWindowQuickList(GaldeRix.Core.Models.PresetEntry x, string searchTrimmed)
        {
            // Trims again even though the parameter name says trimmed, so callers may pass
            // untrimmed text.
            var raw = searchTrimmed.Trim();
            if (raw.Length == 0)
            {
                return true;
            }

            if (x.IsIgnoreGroupPlaceholder || x.IsPresetListSpacer)
            {
                return false;
            }

            var name = x.Name ?? string.Empty;
            var text = x.TextDisplay ?? string.Empty;
            var label = x.ListLabel;
            var num = x.PresetNumber;
            var numStr = num.ToString();
            // "D4" pads to at least four digits; numbers of 10000 and above print in full.
            var numD4 = num >= 0 ? num.ToString("D4") : string.Empty;

            return name.Contains(raw, StringComparison.OrdinalIgnoreCase)
                || text.Contains(raw, StringComparison.OrdinalIgnoreCase)
                || label.Contains(raw, StringComparison.OrdinalIgnoreCase)
                || (num >= 0 && numStr.Contains(raw, StringComparison.OrdinalIgnoreCase))
                || (num >= 0 && numD4.Contains(raw, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Prefix version of MatchesMainWindowQuickList over the same fields, with the same
        /// blank-search and placeholder rules; OrderSearchMatches uses it for ranking. Preset 42
        /// named "Lobby" has a leading match for "lob", "42" and "0042", but not for "by".
        /// </summary>
        public static bool HasLeadingCharacterMatch(GaldeRix.Core.Models.PresetEntry x, string searchTrimmed)
        {
            var raw = searchTrimmed.Trim();
            if (raw.Length == 0)
            {
                return true;
            }

            if (x.IsIgnoreGroupPlaceholder || x.IsPresetListSpacer)
            {
                return false;
            }

            var name = x.Name ?? string.Empty;
            var text = x.TextDisplay ?? string.Empty;
            var label = x.ListLabel;
            var num = x.PresetNumber;
            // Negative numbers get empty strings here, and the num >= 0 checks below also keep
            // them out of the match.
            var numStr = num >= 0 ? num.ToString() : string.Empty;
            var numD4 = num >= 0 ? num.ToString("D4") : string.Empty;

            return name.StartsWith(raw, StringComparison.OrdinalIgnoreCase)
                || text.StartsWith(raw, StringComparison.OrdinalIgnoreCase)
                || label.StartsWith(raw, StringComparison.OrdinalIgnoreCase)
                || (num >= 0 && numStr.StartsWith(raw, StringComparison.OrdinalIgnoreCase))
                || (num >= 0 && numD4.StartsWith(raw, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Orders an already filtered list and does not filter it. A blank search returns the input
        /// in its given order. Otherwise prefix matches come first, then entries by name ignoring
        /// case, then by preset number, so for "cl" an entry named "Clocks" comes before one named
        /// "All clocks". The result is a deferred LINQ query that is evaluated again each time it
        /// is enumerated.
        /// </summary>
        public static IEnumerable<GaldeRix.Core.Models.PresetEntry> OrderSearchMatches(
            IEnumerable<GaldeRix.Core.Models.PresetEntry> matches,
            string searchTrimmed)
        {
            // Trimmed once here and passed on, so HasLeadingCharacterMatch sees the same text.
            var raw = searchTrimmed.Trim();
            if (raw.Length == 0)
            {
                return matches;
            }

            return matches
                .OrderBy(x => HasLeadingCharacterMatch(x, raw) ? 0 : 1)
                .ThenBy(x => x.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.PresetNumber);
        }
    }

    public static class SerialSendTargetBuilder
    {
        /// <summary>
        /// Expands groups into one target per clock, keeping the caller's group order and ascending
        /// clock numbers within each group. Group "A" with "1-2" and group "B" with "5" give (A,
        /// 1), (A, 2), (B, 5). A clock listed in two groups yields a target for each group.
        /// </summary>
        public static List<GaldeRix.Core.Models.SerialSendTarget> Build(
            IEnumerable<string> groupLettersOrdered,
            Func<string, GaldeRix.Core.Models.GroupConfig> getConfig,
            bool brightnessOnly,
            Func<GaldeRix.Core.Models.GroupConfig, bool> groupHasConcreteCatalog)
        {
            var list = new List<GaldeRix.Core.Models.SerialSendTarget>();
            foreach (var letter in groupLettersOrdered)
            {
                var cfg = getConfig(letter);
                // When brightnessOnly is true, the catalog check is skipped and the predicate is
                // not called, so a group without a concrete catalog is still included.
                if (!brightnessOnly && !groupHasConcreteCatalog(cfg))
                {
                    continue;
                }

                // Null clock numbers parse as an empty list and add no targets.
                var (ok, flags, _) = LegacyParsing.TryParseClockList(cfg.ClockNumbers ?? string.Empty);
                // A group whose clock list fails to parse is skipped without reporting, and its
                // partial flags are discarded.
                if (!ok)
                {
                    continue;
                }

                // Walks the whole flag array, so the number of targets for a group equals its
                // number of set flags.
                for (var n = 0; n < flags.Length; n++)
                {
                    if (flags[n])
                    {
                        list.Add(new GaldeRix.Core.Models.SerialSendTarget(letter, n));
                    }
                }
            }

            return list;
        }
    }
}

namespace GaldeRix.Core.Models
{
    /// <summary>
    /// Property initializers give a new instance its defaults: schema version 2, group "A", board
    /// number "0", and empty group and Ethernet containers.
    /// </summary>
    public sealed class AppSettings
    {
        public int SettingsSchemaVersion { get; set; } = 2;

        public string SelectedGroup { get; set; } = "A";
        public bool UseLocalTime { get; set; }
        public bool BrightnessOnly { get; set; }
        public string? LastComPort { get; set; }
        /// <summary>
        /// Keys are compared ignoring case, so "a" and "A" address the same group.
        /// </summary>
        public Dictionary<string, GroupConfig> Groups { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string MessageBoardBoardNumber { get; set; } = "0";
        public string? MessageBoardText { get; set; }
        public int MessageBoardPresentationIndex { get; set; }
        public EthernetSettings Ethernet { get; set; } = new();
    }

    /// <summary>
    /// ClockNumbers holds text in the format TryParseClockList reads, and SerialSendTargetBuilder
    /// skips the group when that text does not parse.
    /// </summary>
    public sealed class GroupConfig
    {
        public string GroupLetter { get; set; } = "A";
        public string ClockNumbers { get; set; } = string.Empty;
        public int PresetNumber { get; set; }
        public string PresetName { get; set; } = string.Empty;
        public int TimeZoneIndex { get; set; }
        public int DaylightIndex { get; set; }
        public string TextDisplay { get; set; } = string.Empty;
        /// <summary>
        /// The default uses the HH:MM:SS shape that SecondsToTimeString writes and that
        /// TimeStringToSeconds reads as 0.
        /// </summary>
        public string Duration { get; set; } = "00:00:00";
        public string BrightnessPercent { get; set; } = string.Empty;
        public string LocationBrightnessPercent { get; set; } = string.Empty;

        /// <summary>
        /// Member-wise copy. Every property is an int or an immutable string, so the copy shares no
        /// mutable state with the original. A property added to the class must also be added here,
        /// or clones will reset it to its default.
        /// </summary>
        public GroupConfig Clone()
        {
            return new GroupConfig
            {
                GroupLetter = GroupLetter,
                ClockNumbers = ClockNumbers,
                PresetNumber = PresetNumber,
                PresetName = PresetName,
                TimeZoneIndex = TimeZoneIndex,
                DaylightIndex = DaylightIndex,
                TextDisplay = TextDisplay,
                Duration = Duration,
                BrightnessPercent = BrightnessPercent,
                LocationBrightnessPercent = LocationBrightnessPercent
            };
        }
    }

    /// <summary>
    /// PresetNumber also marks the row kind: -1 is the ignore-group row and -2 is a spacer, and
    /// only values of 0 and above are treated as real numbers by the label and the search.
    /// </summary>
    public sealed class PresetEntry
    {
        public int PresetNumber { get; set; }
        public string Name { get; set; } = string.Empty;
        public int TimeZoneIndex { get; set; }
        public int DaylightIndex { get; set; }
        public string TextDisplay { get; set; } = string.Empty;

        /// <summary>
        /// True for the synthetic "ignore group" row in a preset list.
        /// </summary>
        public bool IsIgnoreGroupPlaceholder => PresetNumber == -1;

        /// <summary>
        /// Blank spacer row in the preset list.
        /// </summary>
        public bool IsPresetListSpacer => PresetNumber == -2;

        /// <summary>
        /// Preset number (four digits), a hyphen, then the name.
        /// </summary>
        [JsonIgnore]
        public string ListLabel
        {
            get
            {
                // Spacers get a single non-breaking space rather than an empty string.
                if (IsPresetListSpacer)
                {
                    return "\u00A0";
                }

                // Preset 7 named "Lobby" gives "0007 - Lobby"; numbers above 9999 print in full.
                if (PresetNumber >= 0)
                {
                    return $"{PresetNumber:0000} - {Name ?? string.Empty}";
                }

                // Negative numbers other than the spacer, such as the ignore-group row, show the
                // name alone.
                return Name ?? string.Empty;
            }
        }

        /// <summary>
        /// Used where a spacer looks empty; non-spacer rows use normal list item height.
        /// </summary>
        [JsonIgnore]
        public double PresetListRowMinHeight => IsPresetListSpacer ? 38 : 0;

        /// <summary>
        /// Same member-wise copy rule as GroupConfig.Clone; the computed properties need no
        /// copying.
        /// </summary>
        public PresetEntry Clone()
        {
            return new PresetEntry
            {
                PresetNumber = PresetNumber,
                Name = Name,
                TimeZoneIndex = TimeZoneIndex,
                DaylightIndex = DaylightIndex,
                TextDisplay = TextDisplay
            };
        }
    }

    public sealed class EthernetSettings
    {
        public string PublishListenAddress { get; set; } = "0.0.0.0";
        public int PublishListenPort { get; set; } = 9100;
        public bool EnableRangeProbeFallback { get; set; }
        public bool ShowHiddenModules { get; set; }
        public List<string> SeedHosts { get; set; } = new();
        public string InventorySortMode { get; set; } = "sync";
        public string WriteToken { get; set; } = string.Empty;
        public List<string> SelectedModuleMacs { get; set; } = new();
        public bool BulkApplyToVisibleModules { get; set; }
        /// <summary>
        /// Keys are compared ignoring case, like the other module dictionaries in these models.
        /// </summary>
        public Dictionary<string, EthernetModuleMetadata> Modules { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On a new instance, IpMode defaults to "dhcp" and RemoteManagementEnabled to true.
    /// </summary>
    public sealed class EthernetModuleRecord
    {
        public string MacAddress { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string IpMode { get; set; } = "dhcp";
        public string FirmwareVersion { get; set; } = string.Empty;
        public string ProductMode { get; set; } = string.Empty;
        public string NtpServer { get; set; } = string.Empty;
        public int QueryIntervalMinutes { get; set; }
        public string SyncState { get; set; } = string.Empty;
        public string PublishIp { get; set; } = string.Empty;
        public int PublishPort { get; set; }
        public string CurrentGateway { get; set; } = string.Empty;
        public string CurrentNetmask { get; set; } = string.Empty;
        public string StaticIp { get; set; } = string.Empty;
        public string StaticGateway { get; set; } = string.Empty;
        public string StaticNetmask { get; set; } = string.Empty;
        public bool RemoteManagementEnabled { get; set; } = true;
        public string DisplayName { get; set; } = string.Empty;
        public bool WriteTokenConfigured { get; set; }
        /// <summary>
        /// Null until a time is set.
        /// </summary>
        public DateTimeOffset? LastSeenUtc { get; set; }
    }

    public sealed class EthernetModuleMetadata
    {
        public string FriendlyName { get; set; } = string.Empty;
        public string SiteLabel { get; set; } = string.Empty;
        public bool Hidden { get; set; }
        public string WriteToken { get; set; } = string.Empty;
        public DateTimeOffset? WriteTokenUpdatedUtc { get; set; }
    }

    /// <summary>
    /// The Modules dictionary ignores key case.
    /// </summary>
    public sealed class EthernetClockInventoryDocument
    {
        public int SchemaVersion { get; set; } = 2;
        public Dictionary<string, EthernetClockInventoryEntry> Modules { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class EthernetClockInventoryEntry
    {
        public string FriendlyName { get; set; } = string.Empty;
        public string SiteLabel { get; set; } = string.Empty;
        public bool Hidden { get; set; }
        public string WriteToken { get; set; } = string.Empty;
        public DateTimeOffset? WriteTokenUpdatedUtc { get; set; }
        public DateTimeOffset? FirstSeenUtc { get; set; }
        public DateTimeOffset? LastSeenUtc { get; set; }
        /// <summary>
        /// Starts as an empty record rather than null on a new instance.
        /// </summary>
        public EthernetModuleRecord LastKnownRecord { get; set; } = new();
    }

    public sealed class EthernetConfigProfilesDocument
    {
        /// <summary>
        /// Profile names are compared ignoring case.
        /// </summary>
        public Dictionary<string, EthernetConfigProfileEntry> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// QueryIntervalMinutes and PublishPort are strings here but ints in EthernetModuleRecord.
    /// Group defaults to a new GroupConfig with that class's own defaults.
    /// </summary>
    public sealed class EthernetConfigProfileEntry
    {
        public bool IncludeNetworkSettings { get; set; }
        public string NtpServer { get; set; } = string.Empty;
        public string QueryIntervalMinutes { get; set; } = string.Empty;
        public string IpMode { get; set; } = "dhcp";
        public string StaticIp { get; set; } = string.Empty;
        public string StaticGateway { get; set; } = string.Empty;
        public string StaticNetmask { get; set; } = string.Empty;
        public string PublishIp { get; set; } = string.Empty;
        public string PublishPort { get; set; } = string.Empty;
        public string WriteToken { get; set; } = string.Empty;
        public GroupConfig Group { get; set; } = new();
        public string UiText { get; set; } = string.Empty;
    }

    public sealed class ClockTransmissionSnapshot
    {
        /// <summary>
        /// ZoneCode and DstCode are byte codes of the kind ResolveTimeZoneCode and
        /// ResolveDaylightCode return.
        /// </summary>
        public byte ZoneCode { get; set; }
        public byte DstCode { get; set; }
        /// <summary>
        /// The initializer reads the clock when the object is constructed, so each new snapshot
        /// carries its creation time in UTC unless the caller overwrites it.
        /// </summary>
        public DateTime UtcTime { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// This is an int while TimeStringToSeconds returns a long, so a caller storing that result
        /// here must narrow it.
        /// </summary>
        public int DurationSeconds { get; set; }
        public string TextDisplay { get; set; } = string.Empty;
        public byte IrcKey { get; set; }
        public byte WeldavikFlags { get; set; }
        public bool WriteBrightness { get; set; }
        public byte BrightnessSeg { get; set; }
        public byte BrightnessAlpha { get; set; }
    }
}
