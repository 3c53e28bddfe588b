/*
 * Edits an in-memory list of preset entries, with a searchable combo box above a form that shows
 * the selected entry. The constructor copies the caller's entries, sorts them and builds the
 * visible list. Selecting a row loads the form. Add new clears the form and proposes a number.
 * Save, Remove and the CSV upload merge change the list, and each one is followed by SortPresets
 * and ApplySearchFilter, which rebuild the visible rows and restore the selection.
 * _suppressSelectionEvent is raised around selection changes made in code, and _editingNew keeps a
 * half-typed new entry in place; callers read GetPresets and SelectedPreset after the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;
using GaldeRix.Infrastructure.Settings;

namespace GaldeRix.App;

public partial class PresetsWindow : Window
{
    /// <summary>
    /// Label for the file type filter in both the upload and the download picker.
    /// </summary>
    private const string CsvTypeName = "CSV Files";
    /// <summary>
    /// Upper bound on the trimmed text display length, checked only when saving.
    /// </summary>
    private const int TextDisplayMaxLength = LegacyParsing.MaxTextDisplayLength;

    /// <summary>
    /// True while this code changes the combo selection itself. The selection handler then returns
    /// at once, so clearing or rebuilding the list neither wipes nor reloads the form. Every place
    /// that sets it resets it in a finally block.
    /// </summary>
    private bool _suppressSelectionEvent;
    /// <summary>
    /// True from Add new until a save or a user selection. Save uses it to choose between appending
    /// and updating in place, and ApplySearchFilter uses it to skip auto-selecting a row and
    /// clearing the form.
    /// </summary>
    private bool _editingNew;

    /// <summary>
    /// Set only by SelectAndCloseAsync, to a clone of the highlighted entry. It stays null when the
    /// window is closed any other way.
    /// </summary>
    public PresetEntry? SelectedPreset { get; private set; }

    /// <summary>
    /// Master list, kept sorted by number and then by name. Save and merge change its entry objects
    /// in place, so the visible list sees the change without a rebuild.
    /// </summary>
    private readonly List<PresetEntry> _presets = new List<PresetEntry>();
    /// <summary>
    /// Bound to the combo box and filled with the same objects as _presets, filtered and ordered by
    /// ApplySearchFilter.
    /// </summary>
    private readonly ObservableCollection<PresetEntry> _visiblePresets = new ObservableCollection<PresetEntry>();
    private readonly PresetFileStore _presetFileStore = new PresetFileStore();
    /// <summary>
    /// Items of the two combo boxes. Their counts set the index clamping, the ClearForm defaults
    /// and the bounds passed to the CSV loader.
    /// </summary>
    private IReadOnlyList<string> _timeZones = Array.Empty<string>();
    private IReadOnlyList<string> _daylights = Array.Empty<string>();

    /// <summary>
    /// Builds the controls only. Events are wired and the list filled only by the other
    /// constructor.
    /// </summary>
    public PresetsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// AddRange copies references into a new list, so adding or removing here leaves the caller's
    /// collection alone, but edits change the shared entry objects. The combo item sources are set
    /// before ApplySearchFilter, so that clamping in LoadFormFromPreset sees real item counts.
    /// </summary>
    public PresetsWindow(IEnumerable<PresetEntry> presets, IReadOnlyList<string> timeZones, IReadOnlyList<string> daylights) : this()
    {
        _presets.Clear();
        _presets.AddRange(presets);
        _timeZones = timeZones;
        _daylights = daylights;
        TimeZoneCombo.ItemsSource = _timeZones;
        DaylightCombo.ItemsSource = _daylights;
        SortPresets();
        WireEvents();
        ApplySearchFilter();
    }

    /// <summary>
    /// Returns the live list, not a copy, so it shows every addition, removal and in-place edit.
    /// </summary>
    public IReadOnlyList<PresetEntry> GetPresets()
    {
        return _presets;
    }

    /// <summary>
    /// Cancel closes without setting SelectedPreset, so the caller can tell it apart from Use
    /// preset.
    /// </summary>
    private void WireEvents()
    {
        PresetNameComboBox.SelectionChanged += PresetNameComboBox_SelectionChanged;
        PresetSearchTextBox.TextChanged += (_, _) => ApplySearchFilter();
        AddNewButton.Click += (_, _) => BeginAddNew();
        SaveButton.Click += async (_, _) => await SaveFromFormAsync();
        RemoveButton.Click += async (_, _) => await RemoveSelectedAsync();
        UploadCsvButton.Click += async (_, _) => await UploadCsvAsync();
        DownloadCsvButton.Click += async (_, _) => await DownloadCsvAsync();
        CancelButton.Click += (_, _) => Close();
        SelectButton.Click += async (_, _) => await SelectAndCloseAsync();
    }

    /// <summary>
    /// A row chosen by the user ends add-new mode. A null selection clears the form.
    /// </summary>
    private void PresetNameComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionEvent)
        {
            return;
        }

        _editingNew = false;
        if (PresetNameComboBox.SelectedItem is PresetEntry preset)
        {
            LoadFormFromPreset(preset);
            return;
        }

        ClearForm();
    }

    /// <summary>
    /// Stored indexes are clamped to the current items. For example, index 9 with 5 time zones
    /// selects 4, and any index with an empty combo gives -1.
    /// </summary>
    private void LoadFormFromPreset(PresetEntry p)
    {
        PresetNumberText.Text = p.PresetNumber.ToString();
        PresetNameText.Text = p.Name ?? string.Empty;
        TimeZoneCombo.SelectedIndex = ClampIndex(TimeZoneCombo, p.TimeZoneIndex);
        DaylightCombo.SelectedIndex = ClampIndex(DaylightCombo, p.DaylightIndex);
        TextDisplayText.Text = p.TextDisplay ?? string.Empty;
        PresetNumberText.IsReadOnly = false;
        PresetNameText.IsReadOnly = false;
    }

    /// <summary>
    /// Worked example with 3 items: -2 becomes 0, 7 becomes 2, and 1 stays 1. With no items it
    /// returns -1, which means no selection.
    /// </summary>
    private static int ClampIndex(ComboBox combo, int index)
    {
        int count = GetComboItemCount(combo);
        if (count <= 0)
        {
            return -1;
        }

        return Math.Clamp(index, 0, count - 1);
    }

    /// <summary>
    /// Uses the count of the bound source when it is an ICollection, such as the lists or arrays
    /// passed to the constructor. Otherwise it counts the control's own Items.
    /// </summary>
    private static int GetComboItemCount(ComboBox combo)
    {
        if (combo.ItemsSource is System.Collections.ICollection collection)
        {
            return collection.Count;
        }

        return combo.Items.Count;
    }

    private void ClearForm()
    {
        PresetNumberText.Text = string.Empty;
        PresetNameText.Text = string.Empty;
        TextDisplayText.Text = string.Empty;
        // Two or more entries select the second one (index 1), one entry selects index 0, and an
        // empty list selects nothing.
        int timeZoneIndex = _timeZones.Count == 0 ? -1 : _timeZones.Count > 1 ? 1 : 0;
        int daylightIndex = _daylights.Count == 0 ? -1 : _daylights.Count > 1 ? 1 : 0;
        // Writes a JSON line to the debug log. It has no effect on the form.
        AgentDbg("H1", "PresetsWindow.ClearForm", "clear combo indices", new
        {
            timeZoneCount = _timeZones.Count,
            daylightCount = _daylights.Count,
            timeZoneIndex,
            daylightIndex
        });
        TimeZoneCombo.SelectedIndex = timeZoneIndex;
        DaylightCombo.SelectedIndex = daylightIndex;
        PresetNumberText.IsReadOnly = false;
        PresetNameText.IsReadOnly = false;
    }

    /// <summary>
    /// The selection is cleared under suppression, so the handler neither resets _editingNew nor
    /// clears the form. _editingNew is set only after that, and the number field is then filled
    /// with a proposal.
    /// </summary>
    private void BeginAddNew()
    {
        _suppressSelectionEvent = true;
        try
        {
            PresetNameComboBox.SelectedItem = null;
            PresetNameComboBox.SelectedIndex = -1;
        }
        finally
        {
            _suppressSelectionEvent = false;
        }

        _editingNew = true;
        ClearForm();
        PresetNumberText.Text = NextFreePresetNumber().ToString();
        PresetNameText.Focus();
    }

    /// <summary>
    /// Returns 1000 for an empty list, otherwise the highest number plus one. For example, numbers
    /// 1002 and 1005 give 1006; gaps are not reused.
    /// </summary>
    private int NextFreePresetNumber()
    {
        if (_presets.Count == 0)
        {
            return 1000;
        }

        return _presets.Max(x => x.PresetNumber) + 1;
    }

    /// <summary>
    /// Checks run in order: number, name, combos, then text length. The first failure shows a
    /// message and returns with nothing changed. The number must parse as an integer of at least 1
    /// after trimming, and the name must not be empty after trimming.
    /// </summary>
    private async Task SaveFromFormAsync()
    {
        if (!int.TryParse(PresetNumberText.Text?.Trim(), out int presetNumber) || presetNumber < 1)
        {
            await ShowInfoAsync("Enter a valid preset number (1 or greater).");
            return;
        }

        string name = PresetNameText.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            await ShowInfoAsync("Enter a preset name.");
            return;
        }

        int timeZoneIndex = TimeZoneCombo.SelectedIndex;
        int daylightIndex = DaylightCombo.SelectedIndex;
        if (!LegacySelectionCatalog.HasConcreteTimeZoneAndDaylight(timeZoneIndex, daylightIndex))
        {
            await ShowInfoAsync("Choose a real Time Zone and Daylight Savings (not \"Select\").");
            return;
        }

        string textDisplay = TextDisplayText.Text?.Trim() ?? string.Empty;
        if (textDisplay.Length > TextDisplayMaxLength)
        {
            await ShowInfoAsync($"Text display can be at most {TextDisplayMaxLength} characters.");
            return;
        }

        PresetEntry saved;
        if (_editingNew)
        {
            // A new entry must differ from every existing number and, ignoring case, from every
            // existing name.
            if (_presets.FirstOrDefault(x => x.PresetNumber == presetNumber || string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) != null)
            {
                await ShowInfoAsync("Another preset already uses that number or name.");
                return;
            }

            saved = new PresetEntry
            {
                PresetNumber = presetNumber,
                Name = name,
                TimeZoneIndex = timeZoneIndex,
                DaylightIndex = daylightIndex,
                TextDisplay = textDisplay
            };
            _presets.Add(saved);
        }
        else
        {
            if (PresetNameComboBox.SelectedItem is not PresetEntry selected)
            {
                await ShowInfoAsync("Choose a preset in the list, or click Add new preset.");
                return;
            }

            // The duplicate check runs only when the number or the name changed, and it skips the
            // selected entry itself. So renaming "Alpha" to "ALPHA" under the same number passes.
            if (selected.PresetNumber != presetNumber || !string.Equals(selected.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                if (_presets.FirstOrDefault(x => !ReferenceEquals(x, selected) && (x.PresetNumber == presetNumber || string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) != null)
                {
                    await ShowInfoAsync("Another preset already uses that number or name.");
                    return;
                }
            }

            // Updated in place, because the object is shared by _presets and _visiblePresets and
            // needs no re-insert.
            selected.PresetNumber = presetNumber;
            selected.Name = name;
            selected.TimeZoneIndex = timeZoneIndex;
            selected.DaylightIndex = daylightIndex;
            selected.TextDisplay = textDisplay;
            saved = selected;
        }

        // A changed number can move the entry, so it is re-sorted before the view is rebuilt. The
        // saved entry is then found again by number and name. If the search hides it, SelectInList
        // highlights the first visible row instead.
        SortPresets();
        _editingNew = false;
        ApplySearchFilter();
        SelectInList(saved.PresetNumber, saved.Name);
    }

    /// <summary>
    /// Entries with a negative number are refused. The selection is cleared under suppression
    /// before removal. ApplySearchFilter then selects and loads the first visible row, or clears
    /// the form when none is left.
    /// </summary>
    private async Task RemoveSelectedAsync()
    {
        try
        {
            if (PresetNameComboBox.SelectedItem is not PresetEntry selected)
            {
                await ShowInfoAsync("Select a preset in the list to remove.");
                return;
            }

            if (selected.PresetNumber < 0)
            {
                await ShowInfoAsync("This preset cannot be removed from the editor.");
                return;
            }

            _suppressSelectionEvent = true;
            try
            {
                PresetNameComboBox.SelectedItem = null;
                PresetNameComboBox.SelectedIndex = -1;
            }
            finally
            {
                _suppressSelectionEvent = false;
            }

            _presets.Remove(selected);
            SortPresets();
            ApplySearchFilter();
        }
        catch (Exception ex)
        {
            await ShowInfoAsync("Could not remove preset: " + ex.Message);
        }
    }

    /// <summary>
    /// Hands the caller a clone, so later edits in the caller do not touch this window's list.
    /// </summary>
    private async Task SelectAndCloseAsync()
    {
        if (PresetNameComboBox.SelectedItem is not PresetEntry selected)
        {
            await ShowInfoAsync("Select a preset in the list (highlight a row), then click Use preset & close.");
            return;
        }

        SelectedPreset = selected.Clone();
        Close();
    }

    /// <summary>
    /// Returns silently when there is no storage provider, the user cancels, or the file has no
    /// local path. The reported count is the number of rows read, including rows the merge skips.
    /// </summary>
    private async Task UploadCsvAsync()
    {
        if (StorageProvider == null)
        {
            return;
        }

        var options = new FilePickerOpenOptions
        {
            Title = "Upload Presets CSV",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(CsvTypeName) { Patterns = new[] { "*.csv", "*.txt" } }
            }
        };

        var files = await StorageProvider.OpenFilePickerAsync(options);
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            IReadOnlyList<PresetEntry> imported = await _presetFileStore.LoadAsync(path, _timeZones.Count, _daylights.Count, default);
            MergeImportedPresets(imported);
            SortPresets();
            ApplySearchFilter();
            await ShowInfoAsync($"Uploaded {imported.Count} preset row(s).");
        }
        catch (Exception ex)
        {
            await ShowInfoAsync("Upload failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Sorts first, so the file is written in number order. It writes the whole list, not the
    /// filtered view.
    /// </summary>
    private async Task DownloadCsvAsync()
    {
        if (StorageProvider == null)
        {
            return;
        }

        SortPresets();
        var options = new FilePickerSaveOptions
        {
            Title = "Download Presets CSV",
            SuggestedFileName = "WELDAVIKZenneVel-Presets.csv",
            FileTypeChoices = new[]
            {
                new FilePickerFileType(CsvTypeName) { Patterns = new[] { "*.csv" } }
            }
        };

        var file = await StorageProvider.SaveFilePickerAsync(options);
        string? path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            await _presetFileStore.SaveAsync(path, _presets, default);
            await ShowInfoAsync($"Downloaded {_presets.Count} preset(s) to CSV.");
        }
        catch (Exception ex)
        {
            await ShowInfoAsync("Download failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Rows with blank names are skipped. Names are trimmed, and a null text display becomes empty.
    /// </summary>
    private void MergeImportedPresets(IReadOnlyList<PresetEntry> imported)
    {
        foreach (PresetEntry item in imported)
        {
            string importName = item.Name?.Trim() ?? string.Empty;
            if (importName.Length == 0)
            {
                continue;
            }

            // An existing entry matches on either the number or the name, and the first match
            // wins. It is overwritten completely, including its number. A later row in the same
            // file can match an entry added by an earlier row. A row whose number and name belong
            // to two different entries is skipped, so no number or name is used twice.
            PresetEntry? existing = _presets.FirstOrDefault(x => x.PresetNumber == item.PresetNumber || string.Equals(x.Name, importName, StringComparison.OrdinalIgnoreCase));
            // Example with entries 1000 "Alpha" and 1001 "Beta": row 1000 "Beta" matches both and
            // is skipped, while row 1000 "Gamma" overwrites Alpha with the name Gamma.
            if (existing != null && _presets.Any(x => !ReferenceEquals(x, existing) && (x.PresetNumber == item.PresetNumber || string.Equals(x.Name, importName, StringComparison.OrdinalIgnoreCase))))
            {
                continue;
            }

            // Unmatched rows are stored as new objects built from the row's fields, not as the
            // loaded instances.
            if (existing == null)
            {
                _presets.Add(new PresetEntry
                {
                    PresetNumber = item.PresetNumber,
                    Name = importName,
                    TimeZoneIndex = item.TimeZoneIndex,
                    DaylightIndex = item.DaylightIndex,
                    TextDisplay = item.TextDisplay ?? string.Empty
                });
            }
            else
            {
                existing.PresetNumber = item.PresetNumber;
                existing.Name = importName;
                existing.TimeZoneIndex = item.TimeZoneIndex;
                existing.DaylightIndex = item.DaylightIndex;
                existing.TextDisplay = item.TextDisplay ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Orders by number, ascending. Equal numbers are ordered by name, ignoring case, with null
    /// names treated as empty.
    /// </summary>
    private void SortPresets()
    {
        _presets.Sort((a, b) =>
        {
            int byNumber = a.PresetNumber.CompareTo(b.PresetNumber);
            if (byNumber == 0)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(a.Name ?? string.Empty, b.Name ?? string.Empty);
            }

            return byNumber;
        });
    }

    /// <summary>
    /// A match must agree on both number and name. With no visible match, the first row is
    /// highlighted under suppression and the form is not reloaded.
    /// </summary>
    private void SelectInList(int presetNumber, string name)
    {
        PresetEntry? match = _visiblePresets.FirstOrDefault(x => x.PresetNumber == presetNumber && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        _suppressSelectionEvent = true;
        try
        {
            PresetNameComboBox.SelectedItem = match;
            if (match == null && _visiblePresets.Count > 0)
            {
                PresetNameComboBox.SelectedIndex = 0;
            }
        }
        finally
        {
            _suppressSelectionEvent = false;
        }

        if (match != null)
        {
            LoadFormFromPreset(match);
        }
    }

    /// <summary>
    /// An empty term shows every entry in sorted order. Otherwise an entry matches on name, text,
    /// list label, plain number or four-digit padded number, and the matches are reordered by
    /// PresetFilter. For example, number 42 matches "42", "0042" and "004". Negative numbers are
    /// matched only through text fields.
    /// </summary>
    private void ApplySearchFilter()
    {
        string term = PresetSearchTextBox.Text?.Trim() ?? string.Empty;
        IEnumerable<PresetEntry> filtered = _presets;
        if (term.Length > 0)
        {
            filtered = _presets.Where(x =>
            {
                string name = x.Name ?? string.Empty;
                string text = x.TextDisplay ?? string.Empty;
                string label = x.ListLabel;
                int number = x.PresetNumber;
                string padded = number >= 0 ? number.ToString("D4") : string.Empty;
                return name.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || text.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || label.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || (number >= 0 && number.ToString().Contains(term, StringComparison.OrdinalIgnoreCase))
                    || (number >= 0 && padded.Contains(term, StringComparison.OrdinalIgnoreCase));
            });
            filtered = PresetFilter.OrderSearchMatches(filtered, term);
        }

        List<PresetEntry> matches = filtered.ToList();
        AgentDbg("H2", "PresetsWindow.ApplySearchFilter", "filtered", new { term, count = matches.Count });

        // The previous row is remembered by number and name before the selection is cleared below.
        PresetEntry? previous = PresetNameComboBox.SelectedItem as PresetEntry;
        int? prevNum = previous?.PresetNumber;
        string? prevName = previous?.Name;

        _suppressSelectionEvent = true;
        try
        {
            // Cleared before the items are replaced, so the combo never points at a removed row.
            PresetNameComboBox.SelectedItem = null;
            PresetNameComboBox.SelectedIndex = -1;
            if (matches.Count == 0)
            {
                // Closes the drop-down when nothing matches.
                PresetNameComboBox.IsDropDownOpen = false;
            }

            _visiblePresets.Clear();
            foreach (PresetEntry entry in matches)
            {
                _visiblePresets.Add(entry);
            }

            // Assigned only once. Later rebuilds change the same ObservableCollection, and the
            // combo follows its change notifications.
            if (PresetNameComboBox.ItemsSource != _visiblePresets)
            {
                PresetNameComboBox.ItemsSource = _visiblePresets;
            }

            PresetEntry? restored = null;
            if (prevNum.HasValue && !string.IsNullOrEmpty(prevName))
            {
                restored = _visiblePresets.FirstOrDefault(x => x.PresetNumber == prevNum && string.Equals(x.Name, prevName, StringComparison.OrdinalIgnoreCase));
            }

            // Order of choice: the previous entry if it is still visible, then the first row
            // unless a new entry is being added, then no selection.
            if (restored != null)
            {
                PresetNameComboBox.SelectedItem = restored;
            }
            else if (_visiblePresets.Count > 0 && !_editingNew)
            {
                PresetNameComboBox.SelectedIndex = 0;
            }
            else
            {
                PresetNameComboBox.SelectedIndex = -1;
            }

            AgentDbg("H2", "PresetsWindow.ApplySearchFilter", "combo after rebuild", new { visibleCount = _visiblePresets.Count, selectedIndex = PresetNameComboBox.SelectedIndex });
        }
        finally
        {
            _suppressSelectionEvent = false;
        }

        // The handler was suppressed, so the form is loaded here, once, after the rebuild.
        if (PresetNameComboBox.SelectedItem is PresetEntry current)
        {
            LoadFormFromPreset(current);
            return;
        }

        // While a new entry is being added, no row is selected and the typed values stay.
        // Otherwise the form is cleared to match the empty selection.
        if (!_editingNew)
        {
            AgentDbg("H1", "PresetsWindow.ApplySearchFilter", "empty filter -> ClearForm", new { term, count = matches.Count, editingNew = _editingNew });
            ClearForm();
        }
    }

    /// <summary>
    /// Builds a modal message box in code and awaits it until OK or close, so callers resume only
    /// after it is dismissed. The text wraps, and it scrolls once it is taller than 400 pixels.
    /// </summary>
    private async Task ShowInfoAsync(string message)
    {
        var messageText = new TextBlock
        {
            Text = message,
            Margin = new Thickness(12, 12, 12, 8),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 436
        };

        var scroller = new ScrollViewer
        {
            Content = messageText,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 400
        };
        // Row 0 takes the remaining height for the message, and row 1 sizes to the button row.
        Grid.SetRow(scroller, 0);

        var dialog = new Window
        {
            Title = "Presets",
            Width = 460,
            MinHeight = 140,
            MaxHeight = 580,
            SizeToContent = SizeToContent.Height,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var okButton = new Button
        {
            Content = "OK",
            MinWidth = 96
        };
        // Style class looked up in the application's styles.
        okButton.Classes.Add("ActBtn");
        okButton.Click += (_, _) => dialog.Close();

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(12, 8, 12, 12)
        };
        buttonRow.Children.Add(okButton);
        Grid.SetRow(buttonRow, 1);

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        layout.Children.Add(scroller);
        layout.Children.Add(buttonRow);

        dialog.Content = layout;
        // Owned by this window, which it centers on and blocks until it is closed.
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Appends one JSON line per call with a fixed session tag, the given tag, location, message,
    /// data and the UTC time in Unix milliseconds. Any failure is swallowed, so logging never
    /// changes the window's behavior.
    /// </summary>
    private static void AgentDbg(string hypothesisId, string location, string message, object? data = null)
    {
        try
        {
            string path = ResolveAgentDebugLogPath();
            var entry = new
            {
                sessionId = "efda06",
                hypothesisId,
                location,
                message,
                data,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            string line = JsonSerializer.Serialize(entry) + Environment.NewLine;
            File.AppendAllText(path, line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Walks up from the base directory at most 12 levels. At each level it returns a log path
    /// inside a child folder with a fixed name, or in the level itself if the level has that name.
    /// If nothing is found, or an error occurs, the log goes in the base directory.
    /// </summary>
    private static string ResolveAgentDebugLogPath()
    {
        try
        {
            DirectoryInfo? dir = new DirectoryInfo(AppContext.BaseDirectory);
            for (int depth = 0; depth < 12 && dir != null; depth++, dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "WELDAVIKZenneVel2.8");
                if (Directory.Exists(candidate))
                {
                    return Path.Combine(candidate, "debug-efda06.log");
                }

                if (string.Equals(dir.Name, "WELDAVIKZenneVel2.8", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.Combine(dir.FullName, "debug-efda06.log");
                }
            }
        }
        catch
        {
        }

        return Path.Combine(AppContext.BaseDirectory, "debug-efda06.log");
    }
}
