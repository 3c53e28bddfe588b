using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;
using GaldeRix.Infrastructure.Settings;

namespace GaldeRix.Tests.App;

public class EthernetInventoryTests
{
    private static string EmptyText(WindowSession s) => s.Get<TextBlock>("EthernetInventoryEmptyStateText").Text ?? string.Empty;

    /// <summary>
    /// Finds a non-public instance method by name and invokes it on the session's window. If the
    /// name is not found, GetMethod gives null and the call throws. Exceptions raised inside the
    /// method arrive wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(WindowSession s, string method, params object[] args) =>
        typeof(GaldeRix.App.MainWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(s.Window, args);

    [AvaloniaFact]
    public void ListenerFindsEachModuleOnceByMac()
    {
        using var bench = new ModuleBench(2);
        using var s = new WindowSession();
        // Index 1 selects the Ethernet transport, as the transport status text later shows.
        s.Get<ComboBox>("TransportModeComboBox").SelectedIndex = 1;
        s.Click("MainTabInventoryButton");
        Assert.StartsWith("No Ethernet modules in inventory yet.", EmptyText(s));

        // A typed port of 0 is not used as is: the status still reports UDP 9100.
        s.Type("EthernetListenPortTextBox", "0");
        s.Click("EthernetStartListenerButton");
        Assert.Equal("Listening for NTP_clock-9.0 publish packets on UDP 9100...", s.Get<TextBlock>("EthernetListenerStatusText").Text);
        s.Click("EthernetStopListenerButton");
        Assert.Equal("Listener stopped.", s.Get<TextBlock>("EthernetListenerStatusText").Text);

        bench.Discover(s);
        // Waiting a second lets further publish packets arrive, so the one-row-per-MAC check also
        // covers repeated packets.
        WindowSession.Settle(1000);
        var items = ModuleBench.Items(s);
        Assert.Equal(new[] { bench.Mac(0), bench.Mac(1) }, items.Select(i => i.MacAddress).Order());
        Assert.All(items, i => Assert.Equal("Synced", i.StatusLabel));
        Assert.Contains("Module A", items.Single(i => i.MacAddress == bench.Mac(0)).SummaryLine);
        Assert.StartsWith("Last packet: Module", s.Get<TextBlock>("EthernetListenerStatusText").Text);
        // The transport line shows the bench's listen port and that nothing is checked yet.
        Assert.Equal($"Ethernet listener: UDP {bench.ListenPort} | 0 checked modules", s.Get<TextBlock>("TransportStatusText").Text);

        s.Click("EthernetStopListenerButton");
        // A filter that matches nothing switches the empty-state text; clearing it brings both
        // rows back.
        s.Type("EthernetNameFilterTextBox", "nothing-matches");
        Assert.StartsWith("No Ethernet modules match the current filters", EmptyText(s));
        s.Type("EthernetNameFilterTextBox", "");
        Assert.Equal(2, ModuleBench.Items(s).Count);
    }

    [AvaloniaFact]
    public void ListFiltersSortsChecksAndRemembersChecks()
    {
        using var bench = new ModuleBench(3);
        using var s = new WindowSession();
        bench.Discover(s);
        s.Click("EthernetStopListenerButton");
        var sort = s.Get<ComboBox>("EthernetInventorySortComboBox");

        sort.SelectedItem = "mac";
        WindowSession.Pump();
        Assert.Equal(new[] { bench.Mac(0), bench.Mac(1), bench.Mac(2) }, ModuleBench.Items(s).Select(i => i.MacAddress));
        sort.SelectedItem = "ip";
        WindowSession.Pump();
        Assert.Equal(new[] { bench.Mac(0), bench.Mac(1), bench.Mac(2) }, ModuleBench.Items(s).Select(i => i.MacAddress));

        // The name filter ignores case: "module b" finds Module B.
        s.Type("EthernetNameFilterTextBox", "module b");
        Assert.Equal(bench.Mac(1), Assert.Single(ModuleBench.Items(s)).MacAddress);
        // Selecting filtered checks only the visible row. The filter switches that follow prove
        // the check survives rows being hidden and shown again.
        s.Click("EthernetInventorySelectFilteredButton");
        Assert.Equal("1 checked | 1 visible", s.Get<TextBlock>("EthernetSelectionSummaryText").Text);
        s.Type("EthernetNameFilterTextBox", "");
        s.Type("EthernetNameFilterTextBox", "module a");
        s.Type("EthernetNameFilterTextBox", "");
        Assert.Equal(bench.Mac(1), Assert.Single(ModuleBench.Items(s), i => i.IsSelected).MacAddress);
        s.Click("EthernetInventoryClearCheckedButton");
        Assert.Equal("0 checked | 3 visible", s.Get<TextBlock>("EthernetSelectionSummaryText").Text);
        s.Click("EthernetInventorySelectAllVisibleButton");
        Assert.Equal("3 checked | 3 visible", s.Get<TextBlock>("EthernetSelectionSummaryText").Text);

        ModuleBench.Check(s, bench.Mac(0), bench.Mac(2));
        Assert.Equal("2 checked | 3 visible", s.Get<TextBlock>("EthernetSelectionSummaryText").Text);
        // After the restart, the checked MACs and the ip sort order come back from saved settings.
        s.Restart();
        s.Get<ComboBox>("TransportModeComboBox").SelectedIndex = 1;
        Assert.Equal(new[] { bench.Mac(0), bench.Mac(2) },
            ModuleBench.Items(s).Where(i => i.IsSelected).Select(i => i.MacAddress).Order());
        Assert.Equal("ip", s.Get<ComboBox>("EthernetInventorySortComboBox").SelectedItem);
    }

    [AvaloniaFact]
    public void MetadataIsSavedHiddenUnhiddenAndRemoved()
    {
        using var bench = new ModuleBench(2);
        using var s = new WindowSession();
        bench.Discover(s);
        s.Click("EthernetStopListenerButton");

        ModuleBench.Check(s, bench.Mac(0));
        // Metadata applies to the checked module; the summary line then leads with the friendly
        // name and bracketed site.
        s.Type("EthernetFriendlyNameTextBox", "Lobby clock");
        s.Type("EthernetSiteLabelTextBox", "East");
        s.Click("EthernetSaveMetadataButton");
        Assert.Equal("Saved module name/site metadata.", s.Status);
        Assert.StartsWith("Lobby clock [East] | IP 127.0.0.2", ModuleBench.Items(s).Single(i => i.IsSelected).SummaryLine);
        // The site filter also ignores case.
        s.Type("EthernetSiteFilterTextBox", "east");
        Assert.Equal(bench.Mac(0), Assert.Single(ModuleBench.Items(s)).MacAddress);
        s.Type("EthernetSiteFilterTextBox", "");

        // Hiding drops the module from the list until Show hidden is ticked or all modules are
        // unhidden.
        s.Click("EthernetHideModuleButton");
        Assert.Equal("Hidden Lobby clock from the inventory list.", s.Status);
        Assert.Equal(bench.Mac(1), Assert.Single(ModuleBench.Items(s)).MacAddress);
        s.Get<CheckBox>("EthernetShowHiddenCheckBox").IsChecked = true;
        WindowSession.Pump();
        Assert.Equal(2, ModuleBench.Items(s).Count);
        s.Get<CheckBox>("EthernetShowHiddenCheckBox").IsChecked = false;
        s.Click("EthernetUnhideAllButton");
        Assert.Equal(2, ModuleBench.Items(s).Count);

        ModuleBench.Check(s, bench.Mac(1));
        // Removal asks first. Only Yes removes, and the saved inventory then keeps Module A's
        // metadata but not Module B's MAC.
        s.Click("EthernetRemoveModuleButton");
        s.Answer(s.Dialog(), "No");
        Assert.Equal("Remove selected canceled.", s.Status);
        s.Click("EthernetRemoveModuleButton");
        s.Answer(s.Dialog(), "Yes");
        WindowSession.WaitFor(() => s.Status == "Removed Module B from ZenneVel inventory.");
        Assert.Equal(bench.Mac(0), Assert.Single(ModuleBench.Items(s)).MacAddress);
        var saved = File.ReadAllText(Path.Combine(s.SettingsFolder, "clock-inventory.json"));
        Assert.Contains("Lobby clock", saved);
        Assert.DoesNotContain(bench.Mac(1), saved);
    }

    [AvaloniaFact]
    public void RefreshStatusSumsUpSyncedAndSilentModules()
    {
        using var bench = new ModuleBench(2);
        using var s = new WindowSession();
        bench.Discover(s);
        s.Click("EthernetStopListenerButton");
        s.Click("EthernetRefreshStatusButton");
        Assert.Equal("Check at least one discovered Ethernet module first.", s.Status);

        ModuleBench.Check(s, bench.Mac(0), bench.Mac(1));
        bench.Stop(1);
        s.Click("EthernetRefreshStatusButton");
        WindowSession.WaitFor(() => s.Status.StartsWith("Refresh complete"));

        Assert.Equal("Refresh complete: 1 synced, 1 no response.", s.Status);
        var items = ModuleBench.Items(s);
        Assert.Equal("No response", items.Single(i => i.MacAddress == bench.Mac(1)).StatusLabel);
        Assert.Equal(60, items.Single(i => i.MacAddress == bench.Mac(0)).Record.QueryIntervalMinutes);
    }

    [AvaloniaFact]
    public void InventoryExportsAndImportsAsJsonAndCsv()
    {
        using var bench = new ModuleBench(2);
        // A unique temp path keeps runs apart; ".json" is appended when saving and loading.
        var file = Path.Combine(Path.GetTempPath(), $"galderix-inventory-{Guid.NewGuid():N}");
        string csv;
        using (var s = new WindowSession())
        {
            bench.Discover(s);
            s.Click("EthernetStopListenerButton");
            ModuleBench.Check(s, bench.Mac(0));
            s.Type("EthernetFriendlyNameTextBox", "Lobby");
            s.Click("EthernetSaveMetadataButton");
            s.Type("EthernetOldWriteTokenTextBox", "");

            // Passing false builds the document without write tokens. It is saved through
            // JsonSettingsStore and loaded back through it in the next block.
            var withoutTokens = (EthernetClockInventoryDocument)Call(s, "CreateEthernetInventoryDocument", false)!;
            new JsonSettingsStore().SaveSync(file + ".json", withoutTokens);
            // The CSV is built from a catalog snapshot and starts with the header line that
            // EthernetClockInventoryCsv defines. The last block parses this same text.
            csv = (string)Call(s, "BuildEthernetInventoryCsv", Call(s, "GetEthernetInventoryCatalogSnapshot")!)!;
            Assert.StartsWith(EthernetClockInventoryCsv.HeaderLine, csv);
            Assert.Contains("Lobby,,Synced,", csv);
        }

        using (var s = new WindowSession())
        {
            s.Get<ComboBox>("TransportModeComboBox").SelectedIndex = 1;
            var document = new JsonSettingsStore().LoadSync(file + ".json", new EthernetClockInventoryDocument());
            Call(s, "FinishInventoryImport", document, "one", "Imported {0} clocks into the saved inventory.");
            Assert.Equal("Imported 2 clocks into the saved inventory.", s.Status);
            Assert.Contains(ModuleBench.Items(s), i => i.DisplayName == "Lobby");
        }

        using (var s = new WindowSession())
        {
            s.Get<ComboBox>("TransportModeComboBox").SelectedIndex = 1;
            Call(s, "FinishInventoryImport", EthernetClockInventoryCsv.Parse(csv), "one", "Imported {0} clocks from inventory CSV.");
            Assert.Equal("Imported 2 clocks from inventory CSV.", s.Status);
            Assert.Equal(new[] { bench.Mac(0), bench.Mac(1) }, ModuleBench.Items(s).Select(i => i.MacAddress).Order());
            Assert.Equal("127.0.0.2", ModuleBench.Items(s).Single(i => i.DisplayName == "Lobby").Record.IpAddress.Split(':')[0]);
        }

        File.Delete(file + ".json");
    }
}
