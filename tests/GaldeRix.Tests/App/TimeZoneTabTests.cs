/*
 * Headless Avalonia tests that drive the main window through WindowSession by typing into named
 * controls, clicking buttons, pumping the dispatcher and reading the status line. Each test opens
 * a fresh session under `using`, so its window and settings folder are disposed at the end. Fill
 * sets the whole group form in one call. The tests then check the order of Apply's validation, the
 * guard on switching groups, presets, setup templates and persistence across Restart. Files
 * written to SettingsFolder are read back to check what was saved.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GaldeRix.Core.Models;

namespace GaldeRix.Tests.App;

public class TimeZoneTabTests
{
    /// <summary>
    /// Combo boxes take indices, not wire codes; index 9 and index 31 are reported as zone 27 and
    /// DST 30 once applied. Brightness values go in as text, so they are only validated when Apply
    /// is clicked.
    /// </summary>
    private static void Fill(WindowSession s, string clocks, int zone, int daylight, string text, string duration, string main, string location)
    {
        s.Type("GroupClockNumbers", clocks);
        s.Get<ComboBox>("TimeZone").SelectedIndex = zone;
        s.Get<ComboBox>("Daylight").SelectedIndex = daylight;
        s.Type("TextDisplay", text);
        s.Type("Duration", duration);
        s.Type("BrightnessPercent", main);
        s.Type("LocationBrightnessPercent", location);
    }

    [AvaloniaFact]
    public void GroupEditingAppliesWithItsChecksAndCancels()
    {
        using var s = new WindowSession();
        // A new session opens on group A with clock "1", and Apply stays disabled until something
        // is edited.
        Assert.Equal("1", s.Get<TextBox>("GroupClockNumbers").Text);
        Assert.False(s.Get<Button>("ApplyButton").IsEnabled);

        Fill(s, "1-3", 9, 31, "LOBBY", "1:30", "40", "");
        Assert.True(s.Get<Button>("ApplyButton").IsEnabled);
        s.Click("ApplyButton");
        // Under the default map, "1-3" overlaps clocks held by groups B and C, so Apply is refused
        // and both groups are named.
        Assert.Equal("Clock conflict with group(s): B, C.", s.Status);

        s.Type("GroupClockNumbers", "1-");
        s.Click("ApplyButton");
        // The parser's own message from LegacyParsing.TryParseClockList is shown after the "Clock
        // list error:" prefix.
        Assert.Equal("Clock list error: Missing Value After Dash", s.Status);

        s.Type("GroupClockNumbers", "30, 1");
        // The clock list "30, 1" is now valid, so the duration check comes next; four colon parts
        // make TimeStringToSeconds return -1.
        s.Type("Duration", "1:2:3:4");
        s.Click("ApplyButton");
        Assert.Equal("Duration must be in HH:MM:SS format.", s.Status);

        s.Type("Duration", "1:30");
        s.Type("BrightnessPercent", "100");
        s.Click("ApplyButton");
        // 100 is outside the accepted 0-99 range.
        Assert.Equal("Brightness values must be empty or integers 0-99.", s.Status);

        s.Type("BrightnessPercent", "40");
        // This text is 21 characters, one over the limit.
        s.Type("TextDisplay", "ABCDEFGHIJKLMNOPQRSTU");
        s.Click("ApplyButton");
        Assert.Equal("Text display can be at most 20 characters.", s.Status);

        s.Type("TextDisplay", "LOBBY");
        s.Click("ApplyButton");
        // Once every check passes, the clock list is shown sorted as "1,30", the combo indices as
        // wire codes, and the duration reformatted (1:30 becomes 90 seconds, which is 00:01:30).
        // Apply then disables because nothing is pending.
        Assert.Equal("Applied group A: clocks 1,30; zone 27, DST 30.", s.Status);
        Assert.Equal("00:01:30", s.Get<TextBox>("Duration").Text);
        Assert.False(s.Get<Button>("ApplyButton").IsEnabled);

        s.Type("TextDisplay", "CHANGED");
        // With an unapplied edit, a change of group letter is refused and the selection snaps back
        // to A. Pump lets the selection handler run first.
        s.Get<ComboBox>("GroupLetter").SelectedItem = "B";
        WindowSession.Pump();
        Assert.Equal("Apply change or Cancel group and clock number edits before switching groups.", s.Status);
        Assert.Equal("A", s.Get<ComboBox>("GroupLetter").SelectedItem);

        // Cancel restores the last applied values, "LOBBY" here.
        s.Click("CancelButton");
        Assert.Equal("Changes canceled.", s.Status);
        Assert.Equal("LOBBY", s.Get<TextBox>("TextDisplay").Text);

        // With nothing pending, the switch loads B's stored default: clock 2 and zone index 0.
        s.Get<ComboBox>("GroupLetter").SelectedItem = "B";
        WindowSession.Pump();
        Assert.Equal("Loaded Group B.", s.Status);
        Assert.Equal("2", s.Get<TextBox>("GroupClockNumbers").Text);
        Assert.Equal(0, s.Get<ComboBox>("TimeZone").SelectedIndex);
    }

    [AvaloniaFact]
    public void AddPresetThenQuickSelectAppliesIt()
    {
        using var s = new WindowSession();
        var add = s.Get<Button>("AddPresetButton");
        // The add button is hidden at first, shows once the form has been filled, and hides again
        // after the preset is added.
        Assert.False(add.IsVisible);

        Fill(s, "1", 9, 31, "LOBBY", "00:00:00", "25", "25");
        Assert.True(add.IsVisible);
        s.Click(add);
        // The preset is saved asynchronously, so WaitFor polls until the status confirms it.
        WindowSession.WaitFor(() => s.Status == "Added preset: LOBBY (1000).");
        // The stored row has number 1000 and the name taken from the text display, and it holds
        // wire codes 27 and 30 rather than the combo indices.
        Assert.Contains("1000,\"LOBBY\",27,30,\"LOBBY\"",
            File.ReadAllText(Path.Combine(s.SettingsFolder, "WELDAVIKZenneVel-Presets.csv")));
        Assert.False(add.IsVisible);

        s.Get<ComboBox>("TimeZone").SelectedIndex = 2;
        s.Type("TextDisplay", "OTHER");
        var quick = s.Get<ComboBox>("PresetQuickSelect");
        // Opening the drop-down opens the filter popup. Typing "lob" leaves the matching preset
        // 1000, with the -2 entry still listed ahead of it.
        quick.IsDropDownOpen = true;
        WindowSession.Pump();
        Assert.True(s.Get<Avalonia.Controls.Primitives.Popup>("PresetFilterPopup").IsOpen);
        s.Type("PresetSearchTextBox", "lob");
        var items = quick.Items.Cast<PresetEntry>().ToList();
        Assert.Equal(new[] { -2, 1000 }, items.Select(x => x.PresetNumber));
        // Selecting the item and closing the drop-down applies the preset: zone index 9 and the
        // text come back, and the search box is cleared.
        quick.SelectedItem = items[1];
        quick.IsDropDownOpen = false;
        WindowSession.Pump();

        Assert.Equal(9, s.Get<ComboBox>("TimeZone").SelectedIndex);
        Assert.Equal("LOBBY", s.Get<TextBox>("TextDisplay").Text);
        Assert.Equal(string.Empty, s.Get<TextBox>("PresetSearchTextBox").Text);
        Assert.StartsWith("Preset selected: LOBBY (1000).", s.Status);
    }

    [AvaloniaFact]
    public void PresetsDialogAddsSavesRemovesAndUses()
    {
        using var s = new WindowSession();
        // The dialog is an owned window. Part finds its controls by name, and Press raises Click
        // directly and then pumps the dispatcher so the handler has run.
        s.Click("PresetsButton");
        var dialog = s.Dialog();
        T Part<T>(string name) where T : Control => dialog.FindControl<T>(name)!;
        void Press(string name)
        {
            Part<Button>(name).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            WindowSession.Pump();
        }

        Press("AddNewButton");
        // The first new preset is numbered 1000.
        Assert.Equal("1000", Part<TextBox>("PresetNumberText").Text);
        Part<TextBox>("PresetNameText").Text = "Tokyo";
        Part<ComboBox>("TimeZoneCombo").SelectedIndex = 24;
        Part<ComboBox>("DaylightCombo").SelectedIndex = 1;
        Part<TextBox>("TextDisplayText").Text = "TOKYO";
        Press("SaveButton");
        Press("AddNewButton");
        Part<TextBox>("PresetNameText").Text = "Spare";
        Part<ComboBox>("TimeZoneCombo").SelectedIndex = 3;
        // Typing in the dialog's search box does not overwrite the unsaved edit fields.
        Part<TextBox>("PresetSearchTextBox").Text = "Tok";
        WindowSession.Pump();
        Assert.Equal("Spare", Part<TextBox>("PresetNameText").Text);
        Part<TextBox>("PresetSearchTextBox").Text = string.Empty;
        WindowSession.Pump();
        Press("SaveButton");
        Assert.Equal(new[] { "Tokyo", "Spare" }, Part<ComboBox>("PresetNameComboBox").Items.Cast<PresetEntry>().Select(p => p.Name));

        // Remove drops the entry currently shown, Spare, leaving only Tokyo.
        Press("RemoveButton");
        var list = Part<ComboBox>("PresetNameComboBox");
        Assert.Equal("Tokyo", Assert.Single(list.Items.Cast<PresetEntry>()).Name);
        list.SelectedIndex = 0;
        Press("SelectButton");
        // Select closes the dialog and then applies the preset, so the test waits for both.
        WindowSession.WaitFor(() => s.Window.OwnedWindows.Count == 0 && s.Get<ComboBox>("TimeZone").SelectedIndex == 24);

        Assert.Equal("TOKYO", s.Get<TextBox>("TextDisplay").Text);
        Assert.Equal(1, s.Get<ComboBox>("Daylight").SelectedIndex);
        var saved = File.ReadAllText(Path.Combine(s.SettingsFolder, "WELDAVIKZenneVel-Presets.csv"));
        // Combo index 24 is saved as wire code 9 and daylight index 1 as 0. The absence of Spare
        // shows that the removal reached the file.
        Assert.Contains("1000,\"Tokyo\",9,0,\"TOKYO\"", saved);
        Assert.DoesNotContain("Spare", saved);
    }

    [AvaloniaFact]
    public void SetupTemplatesSaveLoadClearAndReset()
    {
        using var s = new WindowSession();
        Fill(s, "40", 9, 31, "HQ", "00:00:00", "30", "30");
        s.Click("ApplyButton");
        s.Type("SaveTemplateNameTextBox", "Office");
        s.Click("SaveSetupTemplateButton");
        // A template stores all 26 groups, not just the one that was applied.
        WindowSession.WaitFor(() => s.Status == "Saved template \"Office\" (26 groups).");

        // Clear affects only the current group: its clocks are emptied and its zone index returns
        // to 0.
        s.Click("ClearCurrentGroupButton");
        Assert.Equal("Group A cleared.", s.Status);
        Assert.Equal(string.Empty, s.Get<TextBox>("GroupClockNumbers").Text);
        Assert.Equal(0, s.Get<ComboBox>("TimeZone").SelectedIndex);

        s.Click("LoadSetupTemplateButton");
        WindowSession.WaitFor(() => s.Status == "Loaded template \"Office\".");
        Assert.Equal("40", s.Get<TextBox>("GroupClockNumbers").Text);
        Assert.Equal("HQ", s.Get<TextBox>("TextDisplay").Text);

        // Reset asks for confirmation first. After Yes, group A has clock 1 again, but the
        // templates file still holds "Office".
        s.Click("ResetAllGroupsButton");
        var confirm = s.Dialog();
        Assert.Contains("Reset every group", WindowSession.DialogText(confirm));
        s.Answer(confirm, "Yes");
        WindowSession.WaitFor(() => s.Status == "All groups reset to the standard letter map.");
        Assert.Equal("1", s.Get<TextBox>("GroupClockNumbers").Text);
        Assert.Equal(0, s.Get<ComboBox>("TimeZone").SelectedIndex);
        Assert.Contains("\"Office\"", File.ReadAllText(Path.Combine(s.SettingsFolder, "setup-templates.json")));
    }

    [AvaloniaFact]
    public void SettingsAreKeptAcrossARestart()
    {
        using var s = new WindowSession();
        var ports = s.Get<ComboBox>("ComPort");
        // Group A is applied before the switch to C, so both the applied group and the selected
        // letter must survive the restart.
        Fill(s, "70", 9, 31, "KEPT", "00:00:10", "20", "30");
        s.Click("ApplyButton");
        s.Get<ComboBox>("GroupLetter").SelectedItem = "C";
        WindowSession.Pump();
        s.Get<CheckBox>("UseLocalTimeCheckBox").IsChecked = true;
        s.Type("MsgBoardBoardNumber", "12");
        s.Type("MsgBoardMessageText", "HELLO");
        s.Get<ComboBox>("MsgBoardPresentation").SelectedIndex = 2;
        s.Type("SaveTemplateNameTextBox", "Night");
        s.Click("SaveSetupTemplateButton");
        WindowSession.WaitFor(() => s.Status.StartsWith("Saved template"));
        string? chosenPort = null;
        // Which ports are listed depends on the machine, so the port is only checked when there is
        // more than one to choose from.
        if (ports.ItemCount > 1)
        {
            ports.SelectedIndex = ports.ItemCount - 1;
            chosenPort = ports.SelectedItem as string;
        }

        Assert.Equal("C", s.Get<ComboBox>("GroupLetter").SelectedItem);
        s.Restart();

        Assert.Equal("C", s.Get<ComboBox>("GroupLetter").SelectedItem);
        Assert.Equal("3", s.Get<TextBox>("GroupClockNumbers").Text);
        Assert.True(s.Get<CheckBox>("UseLocalTimeCheckBox").IsChecked);
        Assert.Equal("12", s.Get<TextBox>("MsgBoardBoardNumber").Text);
        Assert.Equal("HELLO", s.Get<TextBox>("MsgBoardMessageText").Text);
        Assert.Equal(2, s.Get<ComboBox>("MsgBoardPresentation").SelectedIndex);
        // The template item's type is not named here, so its Display property is read by
        // reflection.
        var template = Assert.Single(s.Get<ComboBox>("SetupTemplateCombo").Items.Cast<object>())!;
        Assert.Equal("Night", template.GetType().GetProperty("Display")!.GetValue(template));
        if (chosenPort is not null)
        {
            Assert.Equal(chosenPort, s.Get<ComboBox>("ComPort").SelectedItem);
        }

        // The values applied to group A survive the restart along with the rest of the settings.
        s.Get<ComboBox>("GroupLetter").SelectedItem = "A";
        WindowSession.Pump();
        Assert.Equal("70", s.Get<TextBox>("GroupClockNumbers").Text);
        Assert.Equal("KEPT", s.Get<TextBox>("TextDisplay").Text);
        Assert.Equal("00:00:10", s.Get<TextBox>("Duration").Text);
    }
}
