/*
 * Turns a line-based preset list into PresetEntry records and writes it back in one standard form.
 * Loading walks the lines once. The first row that carries data decides between catalog mode
 * (name, daylight code, zone code) and standard mode. Stored values become combo indices either
 * through LegacySelectionCatalog or, after a schema-2 marker, by clamping. Saving turns the
 * indices back into wire codes through the same catalog under a standard header. A saved file
 * therefore reloads through the standard wire-code path.
 */
using System.Text;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.Infrastructure.Settings;

/// <summary>
/// Independent preset store — loads and saves <c>presets.txt</c>.
/// </summary>
/// <remarks>
/// Supported formats:
/// <code>
/// Catalog:  header PresetName,DaylightNumber,ZoneLocation — rows resolved by wire codes, numbered from 1000.
/// Standard: PresetNumber,PresetName,TimeZone,Daylight,TextDisplay — or without the leading number (auto numbering).
///           Values are wire codes, or combo indices after a "# SchemaVersion=2" line.
/// Other lines starting with <c>#</c> are ignored.
/// </code>
/// Persist standard canonical rows:
/// <code>PresetNumber,PresetName,TimeZoneIndex,DaylightIndex,TextDisplay</code>.
/// </remarks>
public sealed class PresetFileStore
{
    /// <summary>
    /// Returns an empty list for a missing file. In standard mode, timeZoneCount and daylightCount
    /// bound the accepted indices. Incomplete, unparsable or duplicate rows are dropped quietly
    /// rather than failing the load.
    /// </summary>
    public async Task<IReadOnlyList<PresetEntry>> LoadAsync(string filePath, int timeZoneCount, int daylightCount, CancellationToken cancellationToken = default)
    {
        var result = new List<PresetEntry>();
        if (!File.Exists(filePath))
        {
            return result;
        }

        var lines = await File.ReadAllLinesAsync(filePath, cancellationToken);
        // Numbers rows that carry none, starting at 1000. A catalog row takes a number only when
        // it is added. An unnumbered standard row takes one before it is validated, so a rejected
        // row still uses up a number.
        var nextFallbackNumber = 1000;
        var headerSeen = false;
        var catalogMode = false;
        var schemaV2 = false;

        foreach (var raw in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var trimmed = raw.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // The marker affects only the rows after it; rows above that line are still read as
            // wire codes.
            if (trimmed.StartsWith('#') && trimmed.Contains("SchemaVersion=2", StringComparison.OrdinalIgnoreCase))
            {
                schemaV2 = true;
                continue;
            }

            if (trimmed.StartsWith('#'))
            {
                continue;
            }

            var fields = SplitCsvLine(trimmed);
            if (fields.Count == 0)
            {
                continue;
            }

            // Only the first row that gets past the blank and comment filters can be a header. If
            // it is neither kind, it falls through and is parsed as data.
            if (!headerSeen)
            {
                // The catalog check runs first because a catalog header with four or more columns
                // would also pass the standard check, which looks only at the first column.
                if (IsCatalogHeader(fields))
                {
                    catalogMode = true;
                    headerSeen = true;
                    continue;
                }

                if (IsStandardHeader(fields))
                {
                    headerSeen = true;
                    continue;
                }

                headerSeen = true;
            }

            // Skips a repeated standard header further down the file.
            if (!catalogMode && trimmed.StartsWith("PresetNumber", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (catalogMode)
            {
                // Catalog columns are name, daylight code, then zone code, in that order; any
                // extra columns are ignored.
                if (fields.Count < 3)
                {
                    continue;
                }

                var catalogName = fields[0].Trim();
                if (catalogName.Length == 0)
                {
                    continue;
                }

                if (!int.TryParse(fields[1], out var catDayCode) || !int.TryParse(fields[2], out var catZoneCode))
                {
                    continue;
                }

                var catTz = ResolveTimeZoneIndexByCode(catZoneCode, timeZoneCount);
                var catDl = ResolveDaylightIndexByCode(catDayCode, daylightCount);
                // Names must be unique ignoring case. The first occurrence wins, and a skipped
                // duplicate does not consume a number.
                if (result.Any(x => x.Name.Equals(catalogName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                result.Add(new PresetEntry
                {
                    PresetNumber = nextFallbackNumber++,
                    Name = catalogName,
                    TimeZoneIndex = catTz,
                    DaylightIndex = catDl,
                    TextDisplay = BuildPresetTextDisplay(catalogName),
                });
                continue;
            }

            // Rows shorter than the unnumbered form Name,TimeZone,Daylight,TextDisplay are skipped.
            if (fields.Count < 4)
            {
                continue;
            }

            // A row counts as numbered only with at least five fields and an integer first field;
            // otherwise the first field is the name and anything past the fourth field is ignored.
            // For example, 12,Office,5,1,OFF gets number 12, while Office,5,1,OFF gets the next
            // fallback number.
            var hasLeadingPresetNumber = fields.Count >= 5 && int.TryParse(fields[0], out _);
            var presetNumber = hasLeadingPresetNumber ? int.Parse(fields[0]) : nextFallbackNumber++;
            // Negative numbers are dropped; SaveAsync filters them out the same way.
            if (presetNumber < 0)
            {
                continue;
            }

            var nameIdx = hasLeadingPresetNumber ? 1 : 0;
            var name = fields[nameIdx];
            var tzRaw = hasLeadingPresetNumber ? fields[2] : fields[1];
            var dlRaw = hasLeadingPresetNumber ? fields[3] : fields[2];
            var textDisplay = hasLeadingPresetNumber ? fields[4] : fields[3];

            if (!int.TryParse(tzRaw, out var tzSt) || !int.TryParse(dlRaw, out var dlSt))
            {
                continue;
            }

            // Before the schema marker the values are wire codes looked up in the catalog. After
            // it they are indices clamped into range, so an out-of-range index moves to the
            // nearest end instead of the row being dropped.
            var tzIdx = ResolveTimeZoneComboIndex(tzSt, schemaV2, timeZoneCount);
            var dlIdx = ResolveDaylightComboIndex(dlSt, schemaV2, daylightCount);
            if (tzIdx < 0 || tzIdx >= timeZoneCount || dlIdx < 0 || dlIdx >= daylightCount)
            {
                continue;
            }

            name = name.Trim();
            if (name.Length == 0)
            {
                continue;
            }

            // Both the number and the name must be unused. The first row with a given number, or a
            // given name ignoring case, wins.
            if (result.Any(x => x.PresetNumber == presetNumber))
            {
                continue;
            }

            if (result.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // TextDisplay is kept exactly as split, untrimmed, unlike the name.
            result.Add(new PresetEntry
            {
                PresetNumber = presetNumber,
                Name = name,
                TimeZoneIndex = tzIdx,
                DaylightIndex = dlIdx,
                TextDisplay = textDisplay,
            });
        }

        return result;
    }

    public async Task SaveAsync(string filePath, IReadOnlyList<PresetEntry> presets, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Rows are ordered by number, then by name. Each index goes back to a wire code, and no
        // schema marker is written, so a reload takes the wire-code path. Names and text are
        // quoted with inner quotes doubled and line breaks flattened, which keeps each preset on
        // one line for the line-based loader.
        var body = presets
            .Where(p => p.PresetNumber >= 0)
            .OrderBy(x => x.PresetNumber)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p =>
            {
                var tzCode = LegacySelectionCatalog.ResolveTimeZoneCode(p.TimeZoneIndex);
                var daylightCode = LegacySelectionCatalog.ResolveDaylightCode(p.DaylightIndex);
                return $"{p.PresetNumber},\"{EscapeQuotes(SanitizeSingleLine(p.Name))}\",{tzCode},{daylightCode},\"{EscapeQuotes(SanitizeSingleLine(p.TextDisplay))}\"";
            })
            .ToArray();

        // IsStandardHeader accepts this header by its first column, PresetNumber, even though the
        // value columns hold wire codes rather than indices.
        var lines = new[] { "PresetNumber,PresetName,TimeZoneIndex,DaylightIndex,TextDisplay" }
            .Concat(body)
            .ToArray();
        await File.WriteAllLinesAsync(filePath, lines, Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// Decides on the first column alone, given at least four columns. The PresetName option covers
    /// headers of the unnumbered layout.
    /// </summary>
    private static bool IsStandardHeader(IReadOnlyList<string> fields)
    {
        if (fields.Count < 4)
        {
            return false;
        }

        return fields[0].Trim().Equals("PresetNumber", StringComparison.OrdinalIgnoreCase)
            || fields[0].Trim().Equals("PresetName", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCatalogHeader(IReadOnlyList<string> fields)
    {
        if (fields.Count < 3)
        {
            return false;
        }

        return fields[0].Trim().Equals("PresetName", StringComparison.OrdinalIgnoreCase)
            && fields[1].Trim().Equals("DaylightNumber", StringComparison.OrdinalIgnoreCase)
            && fields[2].Trim().Equals("ZoneLocation", StringComparison.OrdinalIgnoreCase);
    }

    private static int ResolveTimeZoneIndexByCode(int zoneCode, int timeZoneCount)
    {
        // The int is narrowed to byte before the lookup, so unless overflow checking is on, a code
        // such as 300 wraps to 44.
        return LegacySelectionCatalog.FindTimeZoneComboIndexByWireCode((byte)zoneCode, 0);
    }

    private static int ResolveDaylightIndexByCode(int daylightCode, int daylightCount)
    {
        return LegacySelectionCatalog.FindDaylightComboIndexByWireCode((byte)daylightCode, 0);
    }

    private static int ResolveTimeZoneComboIndex(int stored, bool schemaV2, int timeZoneCount)
    {
        if (!schemaV2)
        {
            return ResolveTimeZoneIndexByCode(stored, timeZoneCount);
        }

        // Clamps to the range 0 to count minus 1: 40 with 30 zones becomes 29, and -3 becomes 0. A
        // count of zero puts the maximum at -1, below the minimum, and Math.Clamp then throws
        // ArgumentException.
        return Math.Clamp(stored, 0, timeZoneCount - 1);
    }

    private static int ResolveDaylightComboIndex(int stored, bool schemaV2, int daylightCount)
    {
        if (!schemaV2)
        {
            return ResolveDaylightIndexByCode(stored, daylightCount);
        }

        return Math.Clamp(stored, 0, daylightCount - 1);
    }

    /// <summary>
    /// Splits on commas outside double quotes. The quote characters are dropped, and a doubled
    /// quote inside quotes yields one quote: 1,"A ""B""",x gives 1, A "B" and x. Fields are not
    /// trimmed, and every line yields at least one field.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // The bounds check stops a quote at the very end of the line from reading past it.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (ch == ',' && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        // Adds the last field, which has no trailing comma, so a line ending in a comma gets an
        // empty final field.
        fields.Add(current.ToString());
        return fields;
    }

    private static string EscapeQuotes(string input)
    {
        return input.Replace("\"", "\"\"");
    }

    private static string SanitizeSingleLine(string value)
    {
        // Null becomes empty, so a preset with no text still writes an empty quoted field.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // \r\n is replaced first so that a Windows line break becomes one space rather than two.
        return value.Replace("\r\n", " ")
            .Replace('\n', ' ')
            .Replace('\r', ' ');
    }

    /// <summary>
    /// Builds a catalog preset's display text from its trimmed name, cut to the first
    /// LegacyParsing.MaxTextDisplayLength characters when the name is longer.
    /// </summary>
    private static string BuildPresetTextDisplay(string presetName)
    {
        var normalized = presetName.Trim();
        if (normalized.Length <= LegacyParsing.MaxTextDisplayLength)
        {
            return normalized;
        }

        return normalized[..LegacyParsing.MaxTextDisplayLength];
    }
}
