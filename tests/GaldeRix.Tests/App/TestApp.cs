using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GaldeRix.Tests.App;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldeRix.Tests.App;

/// <summary>
/// Headless test host: the program's own Application, started with the headless platform.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GaldeRix.App.Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// A main window opened on its own settings folder (XDG_CONFIG_HOME points at a fresh temporary
/// folder), with helpers to find, click and wait as a user would.
/// </summary>
public sealed class WindowSession : IDisposable
{
    public string ConfigHome { get; }
    public GaldeRix.App.MainWindow Window { get; private set; }

    /// <param name="prepare">Runs on the settings folder before the window opens.</param>
    public WindowSession(Action<string>? prepare = null)
    {
        ConfigHome = Directory.CreateTempSubdirectory("galderix-ui-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Directory.CreateDirectory(SettingsFolder);
        prepare?.Invoke(SettingsFolder);
        Window = Open();
    }

    public string SettingsFolder => Path.Combine(ConfigHome, "WELDAVIKGaldeRix.2");

    private GaldeRix.App.MainWindow Open()
    {
        var window = new GaldeRix.App.MainWindow();
        window.Show();
        Settle();
        return window;
    }

    /// <summary>Closes the window (saving as on exit) and opens a new one on the same folder.</summary>
    public void Restart()
    {
        Window.Close();
        Pump();
        Window = Open();
    }

    public T Get<T>(string name) where T : Control =>
        Window.FindControl<T>(name) ?? throw new InvalidOperationException("No control " + name);

    public string Status => Get<TextBlock>("StatusText").Text ?? string.Empty;

    public void Click(string name) => Click(Get<Button>(name));

    public void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump();
    }

    public void Type(string name, string text)
    {
        Get<TextBox>(name).Text = text;
        Pump();
    }

    public static void Pump() => Dispatcher.UIThread.RunJobs();

    /// <summary>Lets file and timer continuations (settings load, saves) run for a moment.</summary>
    public static void Settle(int ms = 300)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until)
        {
            RunLoop(10);
        }
    }

    /// <summary>Runs the dispatcher until the condition holds (awaits on sockets, timers, dialogs).</summary>
    public static void WaitFor(Func<bool> condition, int timeoutMs = 8000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
            {
                throw new TimeoutException("Condition not met in time.");
            }

            RunLoop(20);
        }

        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the UI loop (jobs and timers) for a few milliseconds.</summary>
    private static void RunLoop(int ms)
    {
        using var cts = new CancellationTokenSource(ms);
        Dispatcher.UIThread.MainLoop(cts.Token);
    }

    /// <summary>Switches to the group, edits its fields as a user would and clicks Apply change.</summary>
    public void ApplyGroup(string letter, string clocks, int zone, int daylight, string text = "", string main = "25")
    {
        Get<ComboBox>("GroupLetter").SelectedItem = letter;
        Pump();
        Type("GroupClockNumbers", clocks);
        Get<ComboBox>("TimeZone").SelectedIndex = zone;
        Get<ComboBox>("Daylight").SelectedIndex = daylight;
        Type("TextDisplay", text);
        Type("BrightnessPercent", main);
        Type("LocationBrightnessPercent", "");
        Click("ApplyButton");
        Assert.StartsWith($"Applied group {letter}", Status);
    }

    /// <summary>Answers the manufacturing-mode password dialog.</summary>
    public void EnterPassword(string password)
    {
        var dialog = Dialog();
        dialog.FindControl<TextBox>("PasswordTextBox")!.Text = password;
        Answer(dialog, "OK");
    }

    /// <summary>The dialog the window has open (an info, confirm or password dialog).</summary>
    public Window Dialog(int timeoutMs = 8000)
    {
        WaitFor(() => Window.OwnedWindows.Count > 0, timeoutMs);
        return Window.OwnedWindows[^1];
    }

    public static string DialogText(Window dialog) =>
        string.Join("\n", dialog.GetLogicalDescendantsOfType<TextBlock>().Select(t => t.Text));

    /// <summary>Clicks the dialog's button with that content.</summary>
    public void Answer(Window dialog, string buttonContent)
    {
        var button = dialog.GetLogicalDescendantsOfType<Button>().First(b => Equals(b.Content, buttonContent));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        WaitFor(() => !Window.OwnedWindows.Contains(dialog));
    }

    /// <summary>Closes an info dialog with OK and returns its text.</summary>
    public string AcknowledgeInfo()
    {
        var dialog = Dialog();
        var text = dialog.GetLogicalDescendantsOfType<TextBlock>().First().Text ?? string.Empty;
        Answer(dialog, "OK");
        return text;
    }

    public void Dispose()
    {
        foreach (var owned in Window.OwnedWindows.ToList())
        {
            owned.Close();
        }

        Window.Close();
        Pump();
        Directory.Delete(ConfigHome, recursive: true);
    }
}

public static class LogicalTreeSearch
{
    public static IEnumerable<T> GetLogicalDescendantsOfType<T>(this Avalonia.LogicalTree.ILogical root) =>
        Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<T>();
}
