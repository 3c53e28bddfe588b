/*
 * Starts the desktop app through Avalonia, picking the platform backend at runtime.
 */
using Avalonia;

namespace GaldeRix.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<Application>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
