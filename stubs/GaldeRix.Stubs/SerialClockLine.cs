/*
 * Listens on a 9600 8N1 serial port and prints what the clocks would get: each burst of received
 * bytes goes to a decoder that keeps unfinished input across calls, prints a summary per 50-byte
 * block that starts with byte 41 or per completed board command, and skips any other leading byte.
 * Board style, brightness and text are collected per address and printed when that address's D
 * command arrives.
 */
using System.IO.Ports;
using System.Text;

namespace GaldeRix.Stubs;

/// <summary>
/// Stand-in for the wall clocks and message boards on a 9600 8N1 serial line: opens its end of
/// the line and prints what each device would receive. It is not a clock.
/// </summary>
public sealed class SerialClockLine : IDisposable
{
    private readonly SerialPort _port;
    private readonly ClockLineDecoder _decoder;

    public SerialClockLine(string portName, Action<string> print)
    {
        _port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
        _decoder = new ClockLineDecoder(print);
    }

    public void Open()
    {
        _port.DataReceived += (_, _) =>
        {
            var buffer = new byte[_port.BytesToRead];
            var read = _port.Read(buffer, 0, buffer.Length);
            _decoder.Feed(buffer.AsSpan(0, read));
        };
        _port.Open();
    }

    public void Dispose() => _port.Dispose();
}

/// <summary>
/// Splits the byte stream into 50-byte time blocks (type byte 41) and message-board commands
/// (CR addr C style, CR addr B bb, CR addr A text, CR addr D) and prints one line per item.
/// </summary>
public sealed class ClockLineDecoder
{
    private const int BlockLength = 50;
    private readonly Action<string> _print;
    private readonly List<byte> _pending = new();
    private readonly Dictionary<string, (string Style, string Brightness, string Text)> _boards = new();

    public ClockLineDecoder(Action<string> print) => _print = print;

    public void Feed(ReadOnlySpan<byte> bytes)
    {
        _pending.AddRange(bytes.ToArray());
        while (_pending.Count > 0)
        {
            if (_pending[0] == 41)
            {
                if (_pending.Count < BlockLength)
                {
                    return;
                }

                _print(DescribeBlock(_pending.GetRange(0, BlockLength).ToArray()));
                _pending.RemoveRange(0, BlockLength);
            }
            else if (_pending[0] == '\r')
            {
                if (!TryTakeBoardCommand())
                {
                    return;
                }
            }
            else
            {
                _print($"skipped byte 0x{_pending[0]:X2}");
                _pending.RemoveAt(0);
            }
        }
    }

    /// <summary>One CR-led command; D has no terminator, the others end at the next CR.</summary>
    private bool TryTakeBoardCommand()
    {
        var digits = 1;
        while (digits < _pending.Count && char.IsAsciiDigit((char)_pending[digits]))
        {
            digits++;
        }

        if (digits >= _pending.Count)
        {
            return false;
        }

        var address = Encoding.ASCII.GetString(_pending.GetRange(1, digits - 1).ToArray());
        var command = (char)_pending[digits];
        var end = command == 'D' ? digits + 1 : _pending.IndexOf((byte)'\r', digits);
        if (end < 0)
        {
            return false;
        }

        var argument = command == 'D' ? string.Empty : Encoding.ASCII.GetString(_pending.GetRange(digits + 1, end - digits - 1).ToArray());
        _pending.RemoveRange(0, end);
        var board = _boards.GetValueOrDefault(address, (Style: "-", Brightness: "-", Text: string.Empty));
        switch (command)
        {
            case 'C':
                board.Style = argument;
                break;
            case 'B':
                board.Brightness = argument;
                break;
            case 'A':
                board.Text = argument;
                break;
            case 'D':
                _print($"board {address}: style {board.Style}, brightness {board.Brightness}, text \"{board.Text}\"");
                _boards.Remove(address);
                return true;
            default:
                _print($"board {address}: unknown command {command}{argument}");
                return true;
        }

        _boards[address] = board;
        return true;
    }

    public static string DescribeBlock(byte[] b)
    {
        if (b.Sum(x => x) % 256 != 0)
        {
            return $"block to address {b[9]}: checksum FAILED";
        }

        var text = Encoding.ASCII.GetString(b, 12, 20).Trim();
        var duration = b[32] | (b[33] << 8) | (b[34] << 16);
        var line = $"block to address {b[9]}: flags 0x{b[7]:X2}, zone {b[10]}, DST {b[11]}, " +
                   $"{1984 + b[6]:0000}-{b[5]:00}-{b[4]:00} {b[3]:00}:{b[2]:00}:{b[1]:00}, text \"{text}\", " +
                   $"duration {duration} s, key 0x{b[8]:X2}";
        return (b[7] & 0b0010_0000) != 0 ? line + $", brightness {b[47]}/{b[48]}" : line;
    }
}
