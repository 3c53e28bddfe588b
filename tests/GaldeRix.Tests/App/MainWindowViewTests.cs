/*
 * Checks which parts of the main window are visible as the transport mode and the tab buttons
 * change. Also checks that the info and help buttons open their dialogs. Tab visibility goes
 * through AssertOnlyTab, which expects exactly one of the four tab roots to be visible.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace GaldeRix.Tests.App;

public class MainWindowViewTests
{
    /// <summary>
    /// Order matters: position i is the tab index AssertOnlyTab expects to be visible, so 0 is Time
    /// Zone and 3 is the Ethernet config tab.
    /// </summary>
    private static readonly string[] TabRoots =
        ["TimeZoneTabRoot", "MessageBoardTabRoot", "EthernetInventoryTabRoot", "EthernetConfigTabRoot"];

    private static void AssertOnlyTab(WindowSession s, int index)
    {
        for (var i = 0; i < TabRoots.Length; i++)
        {
            // Every root is checked, so an extra visible tab fails as well as a missing one.
            Assert.Equal(i == index, s.Get<Control>(TabRoots[i]).IsVisible);
        }
    }

    [AvaloniaFact]
    public void TransportSwitchAndTabsShowWhatTheModeSays()
    {
        using var s = new WindowSession();
        var transport = s.Get<ComboBox>("TransportModeComboBox");

        Assert.Equal("WELDAVIK ZenneVel 6.2", s.Window.Title);
        AssertOnlyTab(s, 0);
        Assert.True(s.Get<Control>("SerialToolbarRoot").IsVisible);
        Assert.False(s.Get<Control>("EthernetToolbarRoot").IsVisible);
        // In serial mode the inventory and config tabs have no visible buttons.
        Assert.False(s.Get<Button>("MainTabInventoryButton").IsVisible);
        Assert.False(s.Get<Button>("MainTabConfigButton").IsVisible);

        s.Click("MainTabMessageBoardButton");
        AssertOnlyTab(s, 1);
        Assert.True(s.Get<Control>("MsgBoardConnectHint").IsVisible);

        // Index 1 selects Ethernet. Pump runs the queued dispatcher jobs so that visibility
        // reflects the new mode before the asserts.
        transport.SelectedIndex = 1;
        WindowSession.Pump();
        Assert.True(s.Get<Control>("EthernetToolbarRoot").IsVisible);
        Assert.False(s.Get<Control>("SerialToolbarRoot").IsVisible);
        Assert.True(s.Get<Button>("MainTabInventoryButton").IsVisible);
        Assert.True(s.Get<Button>("MainTabConfigButton").IsVisible);
        Assert.False(s.Get<CheckBox>("AutoSendCheckBox").IsVisible);
        Assert.True(s.Get<Control>("MsgBoardEthernetTargetHint").IsVisible);

        s.Click("MainTabInventoryButton");
        AssertOnlyTab(s, 2);
        Assert.Contains("No Ethernet modules in inventory yet", s.Get<TextBlock>("EthernetInventoryEmptyStateText").Text);
        s.Click("MainTabConfigButton");
        AssertOnlyTab(s, 3);
        // The config tab opens locked: the locked border shows and the unlocked one stays hidden.
        Assert.True(s.Get<Control>("EthernetConfigLockedBorder").IsVisible);
        Assert.False(s.Get<Control>("EthernetConfigUnlockedBorder").IsVisible);

        // Going back to serial leaves the Ethernet-only config tab. The window falls back to the
        // Time Zone tab and marks its button with MainTabSelected.
        transport.SelectedIndex = 0;
        WindowSession.Pump();
        AssertOnlyTab(s, 0);
        Assert.False(s.Get<Button>("MainTabConfigButton").IsVisible);
        Assert.Contains("MainTabSelected", s.Get<Button>("MainTabTimeZoneButton").Classes);
    }

    [AvaloniaFact]
    public void InfoButtonsAndHelpOpenTheirDialogs()
    {
        using var s = new WindowSession();

        s.Click("GroupClockNumbersInfoButton");
        // AcknowledgeInfo returns the dialog's first text block and closes it with OK, so the next
        // button can open a fresh dialog.
        Assert.Contains("Which clocks belong to this letter group", s.AcknowledgeInfo());
        s.Click("MsgBoardHelpButton");
        Assert.Contains("Board number: use 0", s.AcknowledgeInfo());

        s.Click("HelpButton");
        // The help dialog is closed through its own Close button rather than through
        // AcknowledgeInfo.
        var help = s.Dialog();
        Assert.Contains(help.GetLogicalDescendantsOfType<Button>(), b => Equals(b.Content, "WELDAVIK warranty"));
        s.Answer(help, "Close");
    }
}
