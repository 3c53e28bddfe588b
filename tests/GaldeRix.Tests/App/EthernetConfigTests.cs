using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GaldeRix.Tests.App;

public class EthernetConfigTests
{
    /// <summary>
    /// Shared setup for tests that need the unlocked panel: discover the bench's modules, open the
    /// configuration tab, enter manufacturing mode and wait until the unlocked border shows. The
    /// caller owns and disposes the returned session.
    /// </summary>
    private static WindowSession OpenInMfg(ModuleBench bench)
    {
        var s = new WindowSession();
        bench.Discover(s);
        s.Click("MainTabConfigButton");
        s.Click("EthernetEnterMfgModeButton");
        s.EnterPassword("zennevel");
        WindowSession.WaitFor(() => s.Get<Control>("EthernetConfigUnlockedBorder").IsVisible);
        return s;
    }

    /// <summary>Types the phrase into the typed-approval dialog and approves (or cancels).</summary>
    private static string TypedApproval(WindowSession s, string phrase, bool approve = true)
    {
        // The title is read before answering so callers can assert which approval was asked for,
        // since some flows raise more than one in a row.
        var dialog = s.Dialog();
        var title = dialog.Title ?? string.Empty;
        dialog.GetLogicalDescendantsOfType<TextBox>().First().Text = phrase;
        // Pumping between typing and answering lets the dialog react to the phrase before a button
        // is pressed.
        WindowSession.Pump();
        s.Answer(dialog, approve ? "Approve" : "Cancel");
        return title;
    }

    /// <summary>
    /// On timeout the Assert.Equal fails with the expected and actual status side by side, which
    /// says more than a bare timeout would.
    /// </summary>
    private static void WaitForStatus(WindowSession s, string start)
    {
        try
        {
            WindowSession.WaitFor(() => s.Status.StartsWith(start, StringComparison.Ordinal));
        }
        catch (TimeoutException)
        {
            Assert.Equal(start, s.Status);
        }
    }

    [AvaloniaFact]
    public void ConfigurationsUnlockOnlyInMfgMode()
    {
        using var bench = new ModuleBench(1);
        using var s = new WindowSession();
        bench.Discover(s);
        s.Click("MainTabConfigButton");
        Assert.True(s.Get<Control>("EthernetConfigLockedBorder").IsVisible);
        Assert.False(s.Get<Control>("EthernetConfigUnlockedBorder").IsVisible);

        // A wrong password must leave the panel locked and say so in the status.
        s.Click("EthernetEnterMfgModeButton");
        s.EnterPassword("guess");
        WaitForStatus(s, "Incorrect manufacturing password.");
        Assert.False(s.Get<Control>("EthernetConfigUnlockedBorder").IsVisible);

        s.Click("EthernetEnterMfgModeButton");
        s.EnterPassword("zennevel");
        WindowSession.WaitFor(() => s.Get<Control>("EthernetConfigUnlockedBorder").IsVisible);
        Assert.False(s.Get<Control>("EthernetConfigLockedBorder").IsVisible);
        Assert.StartsWith("MFG mode is enabled.", s.Get<TextBlock>("EthernetConfigMfgStatusText").Text);

        // Leaving manufacturing mode locks the panel again at once.
        s.Click("EthernetExitMfgModeButton");
        Assert.True(s.Get<Control>("EthernetConfigLockedBorder").IsVisible);
        Assert.False(s.Get<Control>("EthernetConfigUnlockedBorder").IsVisible);

        // A hash in the environment replaces the built-in password ("rotated" here).
        Environment.SetEnvironmentVariable("GALDERIX_MFG_PASSWORD_HASH", "dc7241ecd58f36d765eebd0bbd360e31f2766f4e2ec3bb8f0f8008c8fe06bc24");
        // The finally clears the variable even when an assertion fails, so later tests in the same
        // process get the built-in password back.
        try
        {
            s.Click("EthernetEnterMfgModeButton");
            s.EnterPassword("zennevel");
            WaitForStatus(s, "Incorrect manufacturing password.");
            s.Click("EthernetEnterMfgModeButton");
            s.EnterPassword("rotated");
            WindowSession.WaitFor(() => s.Get<Control>("EthernetConfigUnlockedBorder").IsVisible);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GALDERIX_MFG_PASSWORD_HASH", null);
        }
    }

    [AvaloniaFact]
    public void LoadCheckedDeviceFillsTheFormFromLiveValues()
    {
        using var bench = new ModuleBench(2);
        using var s = OpenInMfg(bench);
        ModuleBench.Check(s, bench.Mac(0), bench.Mac(1));
        // With two modules checked the load button is disabled; the click still lands and only
        // explains the single-module rule.
        Assert.False(s.Get<Button>("EthernetLoadCheckedDeviceButton").IsEnabled);
        s.Click("EthernetLoadCheckedDeviceButton");
        Assert.Equal("Check exactly one discovered Ethernet module to load live device values into the form.", s.Status);

        ModuleBench.Check(s, bench.Mac(1));
        // This typed value must be overwritten, which proves the form takes the module's live
        // values rather than keeping edits.
        s.Type("EthernetNtpServerTextBox", "typed.example");
        s.Click("EthernetLoadCheckedDeviceButton");
        WaitForStatus(s, "Loaded live device values from Module B into the form.");

        Assert.Equal("pool.ntp.org", s.Get<TextBox>("EthernetNtpServerTextBox").Text);
        Assert.Equal("60", s.Get<TextBox>("EthernetQueryIntervalTextBox").Text);
        // The address carries a port because the module's Address appends it whenever the HTTP
        // port is not 80.
        Assert.StartsWith("127.0.0.3:", s.Get<TextBox>("EthernetModuleIpTextBox").Text);
        Assert.Equal("127.0.0.1", s.Get<TextBox>("EthernetPublishIpTextBox").Text);
        Assert.Equal(bench.ListenPort.ToString(), s.Get<TextBox>("EthernetPublishPortTextBox").Text);
        Assert.StartsWith("Module B loaded the form from live module values.", s.Get<TextBlock>("EthernetSelectedModulePreviewText").Text);
    }

    [AvaloniaFact]
    public void NtpSettingsAreAppliedAndRejectedValuesReported()
    {
        using var bench = new ModuleBench(2);
        using var s = OpenInMfg(bench);
        ModuleBench.Check(s, bench.Mac(0), bench.Mac(1));
        s.Type("EthernetNtpServerTextBox", "time.example.org");
        // "abc" fails int.TryParse in the module's config handler, which answers ok=0 with status
        // bad_qi, and the app quotes that reason.
        s.Type("EthernetQueryIntervalTextBox", "abc");
        s.Click("EthernetApplyConfigButton");
        WaitForStatus(s, "Ethernet NTP settings failed:");
        Assert.Equal("Ethernet NTP settings failed: Module rejected the request: bad_qi.", s.Status);

        ModuleBench.Check(s, bench.Mac(0));
        // Only Module A is checked, yet with bulk apply on the save reaches both modules, as the
        // count of 2 and both printed lines show.
        s.Get<CheckBox>("EthernetBulkApplyCheckBox").IsChecked = true;
        s.Type("EthernetQueryIntervalTextBox", "15");
        s.Click("EthernetApplyConfigButton");
        WaitForStatus(s, "NTP settings saved on 2 checked modules.");
        // The module prints this line only after taking ntp or qi, so its presence on both modules
        // proves the write landed.
        Assert.All(new[] { 0, 1 }, m => Assert.Contains("config: NTP time.example.org, query interval 15 min", bench.Printed(m)));

        ModuleBench.Check(s, bench.Mac(0), bench.Mac(1));
        // Refresh reads status back from the modules, so the record values checked below come from
        // them and not from the form.
        s.Click("EthernetRefreshStatusButton");
        WaitForStatus(s, "Refresh complete: 2 synced.");
        Assert.All(ModuleBench.Items(s), i => Assert.Equal((15, "time.example.org"), (i.Record.QueryIntervalMinutes, i.Record.NtpServer)));
    }

    [AvaloniaFact]
    public void NetworkAndControllerSettingsWithTokenApprovalAndFailures()
    {
        using var bench = new ModuleBench(2);
        using var s = OpenInMfg(bench);
        ModuleBench.Check(s, bench.Mac(0), bench.Mac(1));

        // Static mode with two modules checked disables apply; the click still lands and sets an
        // explanatory status.
        s.Get<ComboBox>("EthernetIpModeComboBox").SelectedItem = "static";
        WindowSession.Pump();
        Assert.False(s.Get<Button>("EthernetApplyNetworkButton").IsEnabled);
        s.Click("EthernetApplyNetworkButton");
        Assert.StartsWith("Apply network/controller is disabled for multiple modules when static IP mode is selected.", s.Status);

        s.Get<ComboBox>("EthernetIpModeComboBox").SelectedItem = "dhcp";
        // "bad-1" holds a hyphen, so the app rejects it locally in an info box. The module's own
        // handler also accepts only up to 8 ASCII letters or digits.
        s.Type("EthernetWriteTokenTextBox", "bad-1");
        s.Click("EthernetApplyNetworkButton");
        Assert.Equal("New token must be 1-8 letters or digits.", s.AcknowledgeInfo());

        s.Type("EthernetWriteTokenTextBox", "AB12");
        s.Click("EthernetApplyNetworkButton");
        // A valid token needs two confirmations: a Yes dialog, then the typed approval. The phrase
        // is typed in lower case here and in upper case later, and both go through.
        s.Answer(s.Dialog(), "Yes");
        Assert.Equal("Apply network / controller settings", TypedApproval(s, "approve"));
        WaitForStatus(s, "Network / controller settings saved on 2 checked modules.");
        // "write token set" is what the module prints when it takes a non-empty tok, and it must
        // be each module's first printed line.
        Assert.All(new[] { 0, 1 }, m => Assert.Equal("write token set", bench.Printed(m)[0]));
        Assert.All(ModuleBench.Items(s), i => Assert.True(i.Record.WriteTokenConfigured));
        // With a token configured, exporting the inventory asks first under a sensitive-inventory
        // title.
        s.Click("EthernetTransferExportButton");
        Assert.Equal("Export sensitive inventory", s.Dialog().Title);
        s.Answer(s.Dialog(), "No");

        ModuleBench.Check(s, bench.Mac(0));
        s.Get<ComboBox>("EthernetIpModeComboBox").SelectedItem = "static";
        s.Type("EthernetStaticIpTextBox", "10.1.2.3");
        s.Type("EthernetStaticGatewayTextBox", "10.1.2.1");
        s.Type("EthernetStaticNetmaskTextBox", "255.255.255.0");
        s.Type("EthernetPublishIpTextBox", "127.0.0.1");
        s.Type("EthernetPublishPortTextBox", bench.ListenPort.ToString());
        s.Type("EthernetOldWriteTokenTextBox", "AB12");
        s.Click("EthernetApplyNetworkButton");
        Assert.Contains("not stored in any saved profile", WindowSession.DialogText(s.Dialog()));
        s.Answer(s.Dialog(), "Yes");
        // WriteNetwork reports reboot_required=1 whenever mode or static IP differs from the
        // stored value. Here dhcp becomes static, and the expected status ends with the reboot
        // hint.
        WaitForStatus(s, "Network / controller settings saved on Module A. Reboot the module to apply mode/IP changes.");
        // The line follows WriteNetwork's print format: mode, then static ip/gw/mask, then
        // controller ip:port.
        Assert.Contains($"network: mode static, static 10.1.2.3/10.1.2.1/255.255.255.0, controller 127.0.0.1:{bench.ListenPort}", bench.Printed(0));

        ModuleBench.Check(s, bench.Mac(0), bench.Mac(1));
        s.Get<ComboBox>("EthernetIpModeComboBox").SelectedItem = "dhcp";
        // Stopping Module B makes its write fail, so the app reports a partial result: an info
        // summary naming the failed module by name and MAC, then a 1 of 2 status.
        bench.Stop(1);
        s.Click("EthernetApplyNetworkButton");
        s.Answer(s.Dialog(), "Yes");
        Assert.Equal("Apply network / controller settings", TypedApproval(s, "APPROVE"));
        var summary = s.AcknowledgeInfo();
        Assert.StartsWith("1 of 2 modules failed:", summary);
        Assert.Contains("Module B (" + bench.Mac(1), summary);
        WaitForStatus(s, "Network / controller settings saved on 1 of 2 modules.");
    }

    [AvaloniaFact]
    public void PcWriteTokenGeneratesChangesAndClearsWithApproval()
    {
        using var bench = new ModuleBench(1);
        using var s = OpenInMfg(bench);
        var token = s.Get<TextBox>("EthernetWriteTokenTextBox");
        // Token edits are confirmed when the box loses focus; raising the event directly triggers
        // that approval without moving focus.
        void LeaveTokenBox() => token.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));

        s.Click("EthernetGenerateWriteTokenButton");
        // Canceling must leave the box empty, so nothing was generated.
        Assert.Equal("Change PC write token", TypedApproval(s, "APPROVE", approve: false));
        WaitForStatus(s, "PC write token change canceled.");
        Assert.Equal(string.Empty, token.Text);

        s.Click("EthernetGenerateWriteTokenButton");
        TypedApproval(s, "APPROVE");
        WaitForStatus(s, "Generated a new PC write token in the editor.");
        var generated = token.Text!;
        // The pattern allows eight characters from A-Z and 2-9 without I, O, 0 and 1.
        Assert.Matches("^[A-HJ-NP-Z2-9]{8}$", generated);
        // The generated token is already written to settings.json, without a separate save step.
        Assert.Contains(generated, File.ReadAllText(Path.Combine(s.SettingsFolder, "settings.json")));

        // A canceled edit restores the previous token, not the typed OTHER1.
        token.Text = "OTHER1";
        LeaveTokenBox();
        TypedApproval(s, "APPROVE", approve: false);
        WaitForStatus(s, "PC write token change canceled.");
        Assert.Equal(generated, token.Text);

        token.Text = "";
        LeaveTokenBox();
        // Clearing has its own title and phrase. The restart then proves the empty token was saved
        // and not only shown.
        Assert.Equal("Clear PC write token", TypedApproval(s, "clear token"));
        s.Restart();
        Assert.Equal(string.Empty, s.Get<TextBox>("EthernetWriteTokenTextBox").Text);
    }

    [AvaloniaFact]
    public void RebootAndLockedServiceWindowBlocksOtherWriters()
    {
        using var bench = new ModuleBench(2);
        using var s = OpenInMfg(bench);
        ModuleBench.Check(s, bench.Mac(0), bench.Mac(1));
        // Remote reboot is offered only while a single module is checked.
        Assert.False(s.Get<Button>("EthernetRemoteRebootButton").IsEnabled);
        ModuleBench.Check(s, bench.Mac(0));
        s.Click("EthernetRemoteRebootButton");
        WaitForStatus(s, "Remote reboot requested for Module A.");
        // The module prints this when a config write carries reboot=1.
        Assert.Contains("reboot requested: restarting", bench.Printed(0));

        s.Type("EthernetPublishIpTextBox", "127.0.0.9");
        s.Click("EthernetApplyNetworkButton");
        TypedApproval(s, "APPROVE");
        WaitForStatus(s, "Network / controller settings saved on Module A.");
        // Once the window is locked, the module's handler refuses writes whose source address
        // differs from the publish IP, even with no token set.
        s.Click("EthernetLockServiceWindowButton");
        WaitForStatus(s, "Service window locked on Module A.");

        s.Type("EthernetNtpServerTextBox", "other.example");
        s.Click("EthernetApplyConfigButton");
        WaitForStatus(s, "Ethernet NTP settings failed:");
        // The status quotes the publish_ip and token_set fields of the module's forbidden reply.
        Assert.StartsWith("Ethernet NTP settings failed: Write blocked by module security (Module A IP 127.0.0.2", s.Status);
        Assert.Contains("publish_ip=127.0.0.9; token_set=0). Confirm this PC is the configured Controller IP", s.Status);
        // The refusal is printed and the NTP line never appears, so nothing was applied.
        Assert.Contains(bench.Printed(0), l => l.StartsWith("refused /api/config?"));
        Assert.DoesNotContain(bench.Printed(0), l => l.StartsWith("config: NTP other.example"));
    }

    [AvaloniaFact]
    public void SavedProfilesArePreviewedLoadedAndApplied()
    {
        using var bench = new ModuleBench(1);
        using var s = OpenInMfg(bench);
        ModuleBench.Check(s, bench.Mac(0));
        // Loading live values first puts the bench's publish IP and port into the form, so the
        // profile saved below carries them.
        s.Click("EthernetLoadCheckedDeviceButton");
        WaitForStatus(s, "Loaded live device values from Module A into the form.");
        s.Type("EthernetNtpServerTextBox", "profile.example");
        s.Type("EthernetQueryIntervalTextBox", "30");
        s.Get<CheckBox>("EthernetProfileIncludeNetworkCheckBox").IsChecked = true;
        // A token in the editor makes saving ask for approval, and the preview reports it as
        // present in the editor.
        s.Type("EthernetWriteTokenTextBox", "SITE1");
        s.Type("EthernetSaveConfigProfileNameTextBox", "Site");
        s.Click("EthernetSaveConfigProfileButton");
        Assert.Equal("Save profile with PC token", TypedApproval(s, "APPROVE"));
        WaitForStatus(s, "Saved the current form as Ethernet profile \"Site\".");
        Assert.Contains("NTP server: profile.example", s.Get<TextBlock>("EthernetSelectedProfilePreviewText").Text);
        Assert.Contains("Write token: present in editor", s.Get<TextBlock>("EthernetSelectedProfilePreviewText").Text);

        // The form is changed to values the profile must overwrite, including a publish port of 1
        // and an empty token.
        s.Type("EthernetNtpServerTextBox", "changed.example");
        s.Type("EthernetPublishPortTextBox", "1");
        s.Type("EthernetWriteTokenTextBox", "");
        // Loading with controller fields asks twice, first for the controller/security fields and
        // then for the token change, in that order.
        s.Click("EthernetLoadConfigProfileButton");
        Assert.Equal("Load controller/security fields", TypedApproval(s, "APPROVE"));
        Assert.Equal("Change PC write token", TypedApproval(s, "APPROVE"));
        WaitForStatus(s, "Loaded Ethernet profile \"Site\" into the form including controller/security fields.");
        Assert.Equal("profile.example", s.Get<TextBox>("EthernetNtpServerTextBox").Text);
        Assert.Equal("SITE1", s.Get<TextBox>("EthernetWriteTokenTextBox").Text);
        Assert.Equal(bench.ListenPort.ToString(), s.Get<TextBox>("EthernetPublishPortTextBox").Text);

        // Applying the form sends both the NTP settings and the network settings, as the two
        // printed lines below show.
        s.Click("EthernetPublishConfigProfileButton");
        Assert.Equal("Apply form network/controller settings", TypedApproval(s, "APPROVE"));
        WaitForStatus(s, "Applied the current Ethernet form to Module A.");
        Assert.Contains("config: NTP profile.example, query interval 30 min", bench.Printed(0));
        Assert.Contains(bench.Printed(0), l => l.StartsWith("network: mode dhcp"));
    }

    [AvaloniaFact]
    public void ZoneBrightnessAndUiTextGoToCheckedModules()
    {
        using var bench = new ModuleBench(1);
        using var s = OpenInMfg(bench);
        // With nothing checked, the click stops at a status message.
        s.Click("EthernetApplyZoneButton");
        Assert.Equal("Check at least one discovered Ethernet module first.", s.Status);
        ModuleBench.Check(s, bench.Mac(0));
        s.Get<ComboBox>("TimeZone").SelectedIndex = 9;
        s.Get<ComboBox>("Daylight").SelectedIndex = 31;
        s.Type("TextDisplay", "FRONT DESK");

        s.Click("EthernetApplyZoneButton");
        WaitForStatus(s, "Queued zone update to 1 clock(s) through Module A.");
        s.Click("EthernetApplyBrightnessButton");
        WaitForStatus(s, "Queued brightness update to 1 clock(s) through Module A.");
        s.Click("EthernetSendUiTextButton");
        WaitForStatus(s, "UI text queued (Module A).");

        // Each line follows the module's display handler. The route after /api/ becomes the
        // prefix, and only the keys sent appear, in the handler's fixed order: for zone, addr,
        // zone, dst, text, dur.
        Assert.Equal(
            new[] { "zone: addr=1, zone=27, dst=30, text=FRONT DESK, dur=0", "brightness: addr=1, main=25, alpha=25", "ui: text=FRONT DESK" },
            bench.Printed(0));
    }
}
