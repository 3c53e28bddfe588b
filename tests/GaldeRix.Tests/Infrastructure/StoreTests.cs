/*
 * Tests for PresetFileStore reading the catalog, standard and schema-2 CSV formats and
 * round-tripping saved presets, and for JsonSettingsStore falling back on a missing or unreadable
 * file. Each test instance writes into its own temporary folder, which Dispose deletes.
 */
using GaldeRix.Core.Models;
using GaldeRix.Infrastructure.Settings;

namespace GaldeRix.Tests.Infrastructure;

public sealed class StoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galderix-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private async Task<IReadOnlyList<PresetEntry>> LoadPresetsAsync(string text)
    {
        var path = Path.Combine(_dir, "presets.csv");
        await File.WriteAllTextAsync(path, text);
        return await new PresetFileStore().LoadAsync(path, 30, 40);
    }

    [Fact]
    public async Task CatalogFileResolvesWireCodesAndNumbersFrom1000()
    {
        // In the catalog format the wire codes are mapped back to combo indices (27 to 9, 30 to
        // 31), presets are numbered from 1000 in file order, and the text display is the name cut
        // to 20 characters. "eastern" is dropped as a duplicate name regardless of case, and the
        // non-numeric row is dropped.
        var presets = await LoadPresetsAsync(
            "PresetName,DaylightNumber,ZoneLocation\nEASTERN,30,27\nA very long preset name here,0,16\neastern,1,1\nbad,x,1\n");

        Assert.Equal(2, presets.Count);
        Assert.Equal((1000, "EASTERN", 9, 31, "EASTERN"), (presets[0].PresetNumber, presets[0].Name, presets[0].TimeZoneIndex, presets[0].DaylightIndex, presets[0].TextDisplay));
        Assert.Equal((1001, 1, 1, "A very long preset n"), (presets[1].PresetNumber, presets[1].TimeZoneIndex, presets[1].DaylightIndex, presets[1].TextDisplay));
    }

    [Fact]
    public async Task StandardFileSkipsDuplicatesAndBadRows()
    {
        var presets = await LoadPresetsAsync(
            "PresetNumber,PresetName,TimeZone,Daylight,TextDisplay\n" +
            "# comment\n" +
            "4,EASTERN,27,30,EASTERN\n" +
            "BADROW\n" +
            "Name,16\n" +
            "4,Other,27,30,x\n" +
            "5,eastern,27,30,x\n" +
            "Unnumbered,16,0,x\n" +
            "7,16,0,x\n" +
            "6,BadZone,200,0,x\n" +
            "PresetNumber,PresetName,TimeZone,Daylight,TextDisplay\n");

        // Comment lines, short rows and the repeated header are skipped, as are a repeated number
        // (4) and a name repeated regardless of case. A row with only four fields is read as
        // unnumbered and gets numbers from 1000, even "7". The unknown zone 200 becomes index 0.
        Assert.Equal(new[] { (4, "EASTERN", 9, 31), (1000, "Unnumbered", 1, 1), (1001, "7", 1, 1), (6, "BadZone", 0, 1) },
            presets.Select(p => (p.PresetNumber, p.Name, p.TimeZoneIndex, p.DaylightIndex)));
    }

    [Fact]
    public async Task SchemaVersion2ReadsComboIndicesClamped()
    {
        var presets = await LoadPresetsAsync("# SchemaVersion=2\n1,Idx,99,3,t\n");

        // The SchemaVersion=2 line switches the columns to combo indices, and zone 99 is clamped
        // to 29.
        Assert.Equal((29, 3), (presets[0].TimeZoneIndex, presets[0].DaylightIndex));
    }

    [Fact]
    public async Task SavedPresetsLoadBackAsWireCodes()
    {
        var path = Path.Combine(_dir, "sub", "saved.csv");
        var store = new PresetFileStore();
        // Saving creates the missing subfolder and leaves out the -1 sentinel. On reload, rows
        // come back sorted by number, quotes and commas survive, and the newline in a name becomes
        // a space. Zone index 15 returns as 14, because loading maps the stored wire code back to
        // a single index.
        await store.SaveAsync(path, new[]
        {
            new PresetEntry { PresetNumber = 1002, Name = "Quote \"Q\"", TimeZoneIndex = 9, DaylightIndex = 31, TextDisplay = "a,b" },
            new PresetEntry { PresetNumber = -1, Name = "Select" },
            new PresetEntry { PresetNumber = 1001, Name = "Line\nbreak", TimeZoneIndex = 15, DaylightIndex = 1 },
        });

        var loaded = await store.LoadAsync(path, 30, 40);

        Assert.Equal(new[] { (1001, "Line break", 14, 1, ""), (1002, "Quote \"Q\"", 9, 31, "a,b") },
            loaded.Select(p => (p.PresetNumber, p.Name, p.TimeZoneIndex, p.DaylightIndex, p.TextDisplay)));
    }

    [Fact]
    public async Task SettingsStoreGivesFallbackForMissingNullOrInvalidFile()
    {
        var store = new JsonSettingsStore();
        var path = Path.Combine(_dir, "nested", "settings.json");
        var fallback = new AppSettings { SelectedGroup = "Z" };

        // The fallback object itself is returned, not a copy, for a missing file, a literal null
        // and broken JSON, through both the sync and async paths. Saving also creates the nested
        // folder.
        Assert.Same(fallback, await store.LoadAsync(path, fallback));
        store.SaveSync(path, new AppSettings { SelectedGroup = "C" });
        Assert.Equal("C", (await store.LoadAsync(path, fallback)).SelectedGroup);
        await File.WriteAllTextAsync(path, "null");
        Assert.Same(fallback, store.LoadSync(path, fallback));
        await File.WriteAllTextAsync(path, "{ broken");
        Assert.Same(fallback, await store.LoadAsync(path, fallback));
        Assert.Same(fallback, store.LoadSync(path, fallback));
        await store.SaveAsync(path, new AppSettings { SelectedGroup = "D" });
        Assert.Equal("D", store.LoadSync(path, fallback).SelectedGroup);
    }
}
