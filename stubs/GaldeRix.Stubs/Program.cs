// Stand-in entry point: "clock" plays the wall clocks and message boards on a serial line,
// "module" plays one NTP clock network module. Neither is the real device.
using GaldeRix.Stubs;

var options = StandInOptions.Parse(args.Skip(1));
switch (args.FirstOrDefault())
{
    case "clock":
        using (var line = new SerialClockLine(options.Get("port", "/tmp/galderix-clock"), Console.WriteLine))
        {
            line.Open();
            Console.WriteLine($"Serial clock stand-in listening on {options.Get("port", "/tmp/galderix-clock")} (9600 8N1). Ctrl+C stops.");
            await WaitForCancelAsync();
        }

        return 0;
    case "module":
        using (var module = new ClockModule(ClockModuleOptions.From(options), Console.WriteLine))
        {
            module.Start();
            await WaitForCancelAsync();
        }

        return 0;
    default:
        Console.Error.WriteLine("usage: clock [--port PATH] | module --ip 127.0.0.x [--http-port N] [--mac M] [--name N] [--publish-ip IP] [--publish-port N] [--interval S] [--ntp HOST] [--sync STATE]");
        return 2;
}

static async Task WaitForCancelAsync()
{
    var done = new TaskCompletionSource();
    Console.CancelKeyPress += (_, e) =>
    {
        e.Cancel = true;
        done.TrySetResult();
    };
    await done.Task;
}
