/*
 * Drives the main window headlessly against two simulated network clock modules from ModuleBench,
 * then checks what each module printed. Each test discovers the modules through the window's
 * Ethernet listener and checks some of them in the inventory. It then presses a tab's send button
 * and waits on the status line, because the send finishes asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace GaldeRix.Tests.App;

public class EthernetSendTests
{
    [AvaloniaFact]
    public void SendToClockQueuesEachRealGroupOnEveryCheckedModule()
    {
        using var bench = new ModuleBench(2);
        using var s = new WindowSession();
        bench.Discover(s);
        s.Click("SendNowButton");
        // Until a module is checked, the send is refused and neither module receives anything.
        Assert.Equal("Check at least one discovered Ethernet module first.", s.Status);

        ModuleBench.Check(s, bench.Mac(0), bench.Mac(1));
        s.Click("MainTabTimeZoneButton");
        Assert.Contains("will use 2 checked modules", s.Get<TextBlock>("TimeZoneEthernetTargetHintText").Text);
        // Group B gets an empty main brightness, so only group A produces a brightness line,
        // giving "1 groups" in the status.
        s.ApplyGroup("B", "40", 16, 1, "BRAVO", "");
        s.ApplyGroup("A", "1", 9, 31, "ALPHA", "30");
        s.Click("SendNowButton");
        WindowSession.WaitFor(() => s.Status.StartsWith("Full Time Zone setup"));

        Assert.Equal("Full Time Zone setup queued through 2 checked modules for 2 groups. Brightness applied on 1 groups.", s.Status);
        foreach (var module in new[] { 0, 1 })
        {
            // Group A's lines come before group B's although B was applied first. Zone and dst are
            // the program's codes for the combo indexes, not the indexes themselves (index 9
            // becomes zone 27).
            Assert.Equal(
                new[]
                {
                    "zone: addr=1, zone=27, dst=30, text=ALPHA, dur=0",
                    "brightness: addr=1, main=30, alpha=30",
                    "zone: addr=40, zone=1, dst=0, text=BRAVO, dur=0",
                },
                bench.Printed(module));
        }
    }

    [AvaloniaFact]
    public void MessageBoardGoesToCheckedModulesAsMbkb()
    {
        using var bench = new ModuleBench(2);
        using var s = new WindowSession();
        bench.Discover(s);
        ModuleBench.Check(s, bench.Mac(1));
        s.Click("MainTabMessageBoardButton");
        s.Type("MsgBoardBoardNumber", "7");
        s.Type("MsgBoardBrightness", "");
        // An emptied brightness field is sent as 25, and presentation index 3 as style=3. Only
        // Module B is checked, so module 0 prints nothing.
        s.Get<ComboBox>("MsgBoardPresentation").SelectedIndex = 3;
        s.Type("MsgBoardMessageText", "LUNCH AT NOON");
        s.Click("MsgBoardSendButton");
        WindowSession.WaitFor(() => s.Status.StartsWith("MBKB command sent"));

        Assert.Equal("MBKB command sent through Module B.", s.Status);
        Assert.Empty(bench.Printed(0));
        Assert.Equal(new[] { "mbkb: addr=7, style=3, bright=25", "mbkb: addr=7, text=LUNCH AT NOON, sync=1" }, bench.Printed(1));
        Assert.Equal("LUNCH AT NOON", s.Get<ComboBox>("MsgBoardRecentCombo").Items[0]);

        // With empty text, the send produces a single line that carries the style settings
        // together with sync=1.
        s.Type("MsgBoardMessageText", "");
        s.Click("MsgBoardSendButton");
        WindowSession.WaitFor(() => bench.Printed(1).Count == 3);
        Assert.Equal("mbkb: addr=7, style=3, bright=25, sync=1", bench.Printed(1)[2]);
    }
}
