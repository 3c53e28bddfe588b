/*
 * Drives the main window headlessly over a socat pseudo-terminal pair and checks the bytes a
 * serial clock would receive. These are 50-byte time blocks, remote and manufacturing key blocks,
 * and Message Board text commands. Each test presets last-com-port.txt to the pair's program end
 * and connects through the Connect button. It then reads from the clock end with TakeBlocks, which
 * pumps the UI until enough bytes arrive. Most tests finish by settling and checking that no extra
 * bytes were sent.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;

namespace GaldeRix.Tests.App;

public class SerialClockTests
{
    /// <summary>
    /// The file is written before the window opens, so the window starts with that port remembered.
    /// </summary>
    private static WindowSession Open(string port) =>
        new(dir => File.WriteAllText(Path.Combine(dir, "last-com-port.txt"), port));

    /// <summary>
    /// The status must name the exact port, so a failed open stops the test here rather than at a
    /// later read.
    /// </summary>
    private static void Connect(WindowSession s, SerialPair pair)
    {
        s.Click("ConnectPortButton");
        Assert.Equal($"Connected to {pair.ProgramEnd}.", s.Status);
    }

    private static void PressKey(WindowSession s, Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // The key event is raised on the window itself, so it goes through the window's own key
        // handling; Pump then runs whatever the handler queued.
        s.Window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });
        WindowSession.Pump();
    }

    /// <summary>
    /// Reads the 20 text bytes at offsets 12 to 31 and trims the whitespace around them.
    /// </summary>
    private static string Ascii(byte[] block) => Encoding.ASCII.GetString(block, 12, 20).Trim();

    [AvaloniaFact]
    public void PortsAreListedRememberedConnectedAndFailedOpensReported()
    {
        using var pair = new SerialPair();
        using (var s = Open(pair.ProgramEnd))
        {
            var ports = s.Get<ComboBox>("ComPort");
            Assert.Equal(pair.ProgramEnd, ports.Items[0]);
            s.Click("RefreshPortsButton");
            Assert.Equal(pair.ProgramEnd, ports.SelectedItem);

            Connect(s, pair);
            Assert.Equal("Disconnect", s.Get<Button>("ConnectPortButton").Content);
            Assert.Equal($"Serial: {pair.ProgramEnd} @ 9600", s.Get<TextBlock>("TransportStatusText").Text);
            Assert.False(s.Get<Control>("TimeZoneConnectHint").IsVisible);
            s.Click("ConnectPortButton");
            Assert.Equal("Serial port disconnected.", s.Status);
            Assert.Equal("Connect", s.Get<Button>("ConnectPortButton").Content);

            // Restart closes the window, which saves settings, and reopens it on the same folder;
            // the port must come back from settings.json.
            s.Restart();
            Assert.Equal(pair.ProgramEnd, s.Get<ComboBox>("ComPort").SelectedItem);
            Assert.Contains(pair.ProgramEnd, File.ReadAllText(Path.Combine(s.SettingsFolder, "settings.json")));
        }

        // A path with nothing behind it makes the open fail, and the error shows in both the
        // status line and the transport text.
        using var missing = Open("/dev/galderix-no-such-port");
        missing.Click("ConnectPortButton");
        Assert.StartsWith("COM error: ", missing.Status);
        Assert.Equal("Serial: Error", missing.Get<TextBlock>("TransportStatusText").Text);
    }

    [AvaloniaFact]
    public void SendToClockWritesOneBlockPerClockOfEachRealGroup()
    {
        using var pair = new SerialPair();
        using var s = Open(pair.ProgramEnd);
        s.Click("SendNowButton");
        Assert.Equal("Connect COM port before sending.", s.Status);
        Connect(s, pair);
        s.Click("SendNowButton");
        // A connected port still sends nothing while every group with clocks is left on Select for
        // Time Zone or Daylight.
        Assert.Equal("No serial targets: every group with clocks uses Select for Time Zone or Daylight.", s.Status);

        s.ApplyGroup("C", "3,40", 16, 1, "CHARLIE");
        s.ApplyGroup("A", "1", 9, 31, "ALPHA");
        s.Click("SendNowButton");
        // Three blocks for two groups means one block per clock. Group A comes first, then C's
        // clocks 3 and 40 in listed order. Byte 9 is the clock number; bytes 10 and 11 carry the
        // same zone and dst codes the Ethernet path prints for these indexes.
        var blocks = pair.TakeBlocks(3);
        Assert.Equal(new[] { 1, 3, 40 }, blocks.Select(b => (int)b[9]));
        Assert.Equal(new[] { 27, 1, 1 }, blocks.Select(b => (int)b[10]));
        Assert.Equal(new[] { 30, 0, 0 }, blocks.Select(b => (int)b[11]));
        Assert.Equal(new[] { "ALPHA", "CHARLIE", "CHARLIE" }, blocks.Select(Ascii));
        // Every block's 50 bytes must total a multiple of 256; a block totalling 768 passes and
        // one totalling 769 fails.
        Assert.All(blocks, b => Assert.Equal(0, b.Sum(x => x) % 256));
        Assert.Equal(new[] { 0x20, 0x20, 0x20 }, blocks.Select(b => (int)b[7]));
        // A main brightness of 25 with an empty location brightness puts 25 in both bytes 47 and
        // 48.
        Assert.Equal((25, 25), (blocks[0][47], blocks[0][48]));
        WindowSession.WaitFor(() => s.Status == "Sent 3 packets (2 groups, 3 clocks total).");

        s.Get<CheckBox>("SendTimeOnlyCheckBox").IsChecked = true;
        s.Click("SendNowButton");
        // Time-only sends one block with clock number 0 for the group on display (A, the last one
        // applied), keeping A's zone code 27.
        var timeOnly = pair.TakeBlocks(1)[0];
        Assert.Equal((0, 0x3F, 27), (timeOnly[9], timeOnly[7], timeOnly[10]));
        WindowSession.WaitFor(() => s.Status == "Sent 1 time-only packet (group A).");
        s.Get<CheckBox>("SendTimeOnlyCheckBox").IsChecked = false;

        s.Get<CheckBox>("BrightnessOnlyCheckBox").IsChecked = true;
        // The clock list is typed but not applied, yet brightness-only still targets clocks 1 and
        // 5. The zone byte is 0, and both brightness bytes are 40 because the location field is
        // empty.
        s.Type("GroupClockNumbers", "1,5");
        s.Type("BrightnessPercent", "40");
        s.Type("LocationBrightnessPercent", "");
        s.Click("SendNowButton");
        var brightness = pair.TakeBlocks(2);
        Assert.Equal(new[] { 1, 5 }, brightness.Select(b => (int)b[9]));
        Assert.All(brightness, b => Assert.Equal((0x3F, 0, 40, 40), (b[7], b[10], b[47], b[48])));
        WindowSession.WaitFor(() => s.Status == "Sent 2 packets (group A, clocks 1, 5).");
        // Settle gives late writes time to arrive, so a zero count shows no block beyond those
        // taken.
        WindowSession.Settle();
        Assert.Equal(0, pair.Count);
    }

    [AvaloniaFact]
    public void SendContinuouslyRotatesOneBlockASecondUntilUnchecked()
    {
        using var pair = new SerialPair();
        using var s = Open(pair.ProgramEnd);
        Connect(s, pair);
        s.ApplyGroup("A", "1", 9, 31);
        s.ApplyGroup("B", "2", 9, 31);

        s.Get<CheckBox>("AutoSendCheckBox").IsChecked = true;
        // The status changes at once, but blocks follow the timer at one a second, so three of
        // them take over 1.5 seconds.
        Assert.Equal("Continuous send enabled (1s).", s.Status);
        var started = DateTime.UtcNow;
        var blocks = pair.TakeBlocks(3);
        Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(1.5));
        s.Get<CheckBox>("AutoSendCheckBox").IsChecked = false;

        // Continuous send rotates through the groups, one block per tick: A, then B, then A again.
        Assert.Equal(new[] { 1, 2, 1 }, blocks.Select(b => (int)b[9]));
        Assert.Equal("Continuous send stopped.", s.Status);
        // Waits longer than one tick after unchecking, so a zero count shows the timer has
        // stopped.
        WindowSession.Settle(1500);
        Assert.Equal(0, pair.Count);
    }

    [AvaloniaFact]
    public void RemoteKeysGoToTheDisplayedClockAndMfgKeysNeedThePassword()
    {
        using var pair = new SerialPair();
        using var s = Open(pair.ProgramEnd);
        Connect(s, pair);
        s.Type("GroupClockNumbers", "4");
        // Clock 4 is applied to the group on display, which makes it the target of the remote keys
        // below.
        s.Click("ApplyButton");

        s.Click("MfgRewButton");
        var down = pair.TakeBlocks(1)[0];
        // The toolbar button and the F6 key each send one block at once, told apart by byte 8;
        // byte 7 here differs from the time blocks' 0x20.
        Assert.Equal((4, 0xEC, 0x1F), (down[9], down[8], down[7]));
        WindowSession.WaitFor(() => s.Status == "Remote key sent immediately to clock 4 (group A).");
        PressKey(s, Key.F6);
        Assert.Equal(0xAC, pair.TakeBlocks(1)[0][8]);

        PressKey(s, Key.F9);
        s.EnterPassword("wrong");
        WindowSession.WaitFor(() => s.Status == "Incorrect manufacturing password.");
        Assert.False(s.Get<Button>("MfgToggleHideButton").IsVisible);

        s.Click("EnterMfgButton");
        // The correct password turns on manufacturing mode, which shows in the title and reveals
        // MfgToggleHideButton.
        s.EnterPassword("zennevel");
        WindowSession.WaitFor(() => s.Status == "Manufacturing mode enabled.");
        Assert.EndsWith(" Manufacturing Mode", s.Window.Title);
        s.Click("MfgToggleHideButton");
        var hide = pair.TakeBlocks(1)[0];
        Assert.Equal((4, 0x4E, 0x5F), (hide[9], hide[8], hide[7]));

        // Shift+F8 asks for confirmation. No sends nothing, while Yes sends a block with byte 8
        // set to 0xDC.
        PressKey(s, Key.F8, KeyModifiers.Shift);
        s.Answer(s.Dialog(), "No");
        WindowSession.WaitFor(() => s.Status == "Factory reset canceled.");
        PressKey(s, Key.F8, KeyModifiers.Shift);
        s.Answer(s.Dialog(), "Yes");
        Assert.Equal(0xDC, pair.TakeBlocks(1)[0][8]);

        s.Click("ExitMfgButton");
        Assert.Equal("Manufacturing mode disabled.", s.Status);
        Assert.Equal("WELDAVIK ZenneVel 6.2", s.Window.Title);
        Assert.False(s.Get<Button>("MfgToggleHideButton").IsVisible);
        WindowSession.Settle();
        Assert.Equal(0, pair.Count);
    }

    [AvaloniaFact]
    public void MessageBoardCommandIsCheckedSentAndRemembered()
    {
        using var pair = new SerialPair();
        using var s = Open(pair.ProgramEnd);
        s.Click("MainTabMessageBoardButton");
        s.Click("MsgBoardSendButton");
        Assert.Equal("Connect the serial port first (top of window).", s.Status);
        Connect(s, pair);

        // Each check below reports through an info dialog before anything is written: board number
        // 0 to 99, brightness 0 to 99, and no tabs in the text.
        s.Type("MsgBoardBoardNumber", "100");
        s.Click("MsgBoardSendButton");
        Assert.Equal("Board number must be 0–99 (0 = broadcast).", s.AcknowledgeInfo());
        s.Type("MsgBoardBoardNumber", "12");
        s.Type("MsgBoardBrightness", "100");
        s.Click("MsgBoardSendButton");
        Assert.StartsWith("Brightness must be 0–99", s.AcknowledgeInfo());
        s.Type("MsgBoardBrightness", "");
        s.Get<ComboBox>("MsgBoardPresentation").SelectedIndex = 2;
        s.Type("MsgBoardMessageText", "HI\tTHERE");
        s.Click("MsgBoardSendButton");
        Assert.Equal("Message Board text cannot contain tab characters.", s.AcknowledgeInfo());

        s.Type("MsgBoardMessageText", "HELLO BOARD");
        s.Click("MsgBoardSendButton");
        // Each command starts with a carriage return and board number 12. C carries presentation
        // index 2, B the brightness 25 used for the empty field, and A the text; a bare D comes
        // last. Take waits until that many bytes have arrived.
        var expected = "\r12C2\r12B25\r12AHELLO BOARD\r12D";
        Assert.Equal(expected, Encoding.ASCII.GetString(pair.Take(expected.Length)));
        WindowSession.WaitFor(() => s.Status == "Message Board command sent.");
        Assert.Equal("HELLO BOARD", s.Get<ComboBox>("MsgBoardRecentCombo").Items[0]);
        // The sent text goes first in the recent list and onto the first line of the list file in
        // the settings folder.
        Assert.Equal("HELLO BOARD", File.ReadLines(Path.Combine(s.SettingsFolder, "WELDAVIKMsgBoard-MsgList.txt")).First());
    }
}
