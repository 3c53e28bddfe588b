using System.Diagnostics;
using System.IO.Ports;

namespace GaldeRix.Tests.App;

/// <summary>
/// A pseudo-terminal pair made by socat: the program opens <see cref="ProgramEnd"/> as its COM
/// port, and the test reads what a clock would receive from the other end.
/// </summary>
public sealed class SerialPair : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galderix-pty-").FullName;
    private readonly Process _socat;
    private readonly SerialPort _clockEnd;
    private readonly List<byte> _received = new();

    public SerialPair()
    {
        ProgramEnd = Path.Combine(_dir, "com");
        var clockEnd = Path.Combine(_dir, "clock");
        _socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={ProgramEnd} pty,raw,echo=0,link={clockEnd}"))!;
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!(File.Exists(ProgramEnd) && File.Exists(clockEnd)) && DateTime.UtcNow < until)
        {
            Thread.Sleep(20);
        }

        _clockEnd = new SerialPort(clockEnd, 9600, Parity.None, 8, StopBits.One);
        _clockEnd.DataReceived += (_, _) =>
        {
            var buffer = new byte[4096];
            var read = _clockEnd.Read(buffer, 0, buffer.Length);
            lock (_received)
            {
                _received.AddRange(buffer.AsSpan(0, read).ToArray());
            }
        };
        _clockEnd.Open();
    }

    public string ProgramEnd { get; }

    public int Count
    {
        get
        {
            lock (_received)
            {
                return _received.Count;
            }
        }
    }

    /// <summary>Waits (pumping the UI) until <paramref name="count"/> bytes arrived, and takes them.</summary>
    public byte[] Take(int count, int timeoutMs = 8000)
    {
        WindowSession.WaitFor(() => Count >= count, timeoutMs);
        lock (_received)
        {
            var taken = _received.GetRange(0, count).ToArray();
            _received.RemoveRange(0, count);
            return taken;
        }
    }

    /// <summary>Takes whole 50-byte time blocks.</summary>
    public List<byte[]> TakeBlocks(int blocks) => Take(blocks * 50).Chunk(50).ToList();

    public void Dispose()
    {
        _clockEnd.Dispose();
        _socat.Kill();
        _socat.WaitForExit();
        Directory.Delete(_dir, recursive: true);
    }
}
