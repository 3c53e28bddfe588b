/*
 * Starts a given number of simulated network clock modules for UI tests, each on its own loopback
 * address and free TCP port. All of them publish to one listener port, which the window is later
 * told to listen on. Each module's printed lines are collected under a lock for the test thread to
 * read. Discover drives the window until its inventory lists every module.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using GaldeRix.Stubs;

namespace GaldeRix.Tests.App;

/// <summary>
/// Network clock module stand-ins on their own loopback addresses (127.0.0.2, .3, …), publishing
/// to the program's listener port, with what each one printed.
/// </summary>
public sealed class ModuleBench : IDisposable
{
    /// <summary>
    /// Seed for listener ports. Processes whose ids differ modulo 500 start 4 ports apart; for
    /// example, process id 1234 gives 19100 + 234 * 4 = 20036. Each bench takes the next port after
    /// incrementing.
    /// </summary>
    private static int _nextListenPort = 19100 + Environment.ProcessId % 500 * 4;
    private readonly List<ClockModule> _modules = new();
    private readonly List<List<string>> _printed = new();

    public ModuleBench(int count)
    {
        // Interlocked keeps two benches from taking the same port; the first bench in a process
        // gets seed + 1.
        ListenPort = Interlocked.Increment(ref _nextListenPort);
        for (var i = 0; i < count; i++)
        {
            var ip = $"127.0.0.{i + 2}";
            var printed = new List<string>();
            var module = new ClockModule(
                new ClockModuleOptions(ip, FreePort(ip), $"02:00:00:00:00:0{i + 2}", $"Module {(char)('A' + i)}",
                    "127.0.0.1", ListenPort, TimeSpan.FromMilliseconds(300), "pool.ntp.org", "OK"),
                line =>
                {
                    // The module calls this from its own thread while tests read through Printed,
                    // so both sides lock the same list.
                    lock (printed)
                    {
                        printed.Add(line);
                    }
                });
            module.Start();
            _modules.Add(module);
            _printed.Add(printed);
        }
    }

    public int ListenPort { get; }

    public string Mac(int index) => $"02:00:00:00:00:0{index + 2}";

    /// <summary>What module <paramref name="index"/> printed after its start line.</summary>
    public List<string> Printed(int index)
    {
        lock (_printed[index])
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the module
            // keeps printing.
            return _printed[index].Skip(1).ToList();
        }
    }

    /// <summary>
    /// Makes Stop idempotent, so a test can stop a module early and Dispose still stops the rest
    /// without disposing that one twice.
    /// </summary>
    private readonly HashSet<int> _stopped = new();

    public void Stop(int index)
    {
        if (_stopped.Add(index))
        {
            _modules[index].Dispose();
        }
    }

    private static int FreePort(string ip)
    {
        // Binding port 0 makes the OS choose a free port on that address; the probe is then
        // stopped so the module can bind that port.
        var probe = new TcpListener(IPAddress.Parse(ip), 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static List<GaldeRix.App.EthernetInventoryListItem> Items(WindowSession s) =>
        s.Get<ListBox>("EthernetInventoryListBox").Items.Cast<GaldeRix.App.EthernetInventoryListItem>().ToList();

    /// <summary>Checks exactly the modules with these MACs, as the row check boxes do.</summary>
    public static void Check(WindowSession s, params string[] macs)
    {
        foreach (var item in Items(s))
        {
            // Every row is set, so any module not named becomes unchecked.
            item.IsSelected = macs.Contains(item.MacAddress);
        }

        WindowSession.Pump();
    }

    /// <summary>Switches the window to Ethernet, starts its listener and waits for every module.</summary>
    public void Discover(WindowSession s)
    {
        s.Get<ComboBox>("TransportModeComboBox").SelectedIndex = 1;
        s.Type("EthernetListenPortTextBox", ListenPort.ToString());
        s.Click("EthernetStartListenerButton");
        // Waits until the inventory has one row per module, and throws TimeoutException after 8
        // seconds.
        WindowSession.WaitFor(() => s.Get<ListBox>("EthernetInventoryListBox").ItemCount == _modules.Count);
    }

    public void Dispose()
    {
        for (var i = 0; i < _modules.Count; i++)
        {
            Stop(i);
        }
    }
}
