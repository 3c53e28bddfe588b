using System.IO.Ports;
using System.Text;

namespace GaldeRix.Infrastructure.Transport;

/// <summary>
/// Serial transport: passive COM port enumeration and non-blocking receive
/// via <see cref="SerialPort.DataReceived"/> when a connection is active.
/// </summary>
public sealed class SerialClockTransport : IClockTransport, IDisposable
{
    public const int DefaultBaudRate = 9600;

    private SerialPort? _serialPort;
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

    public event EventHandler<string>? AsciiReceived;

    /// <summary>
    /// <c>true</c> when a <see cref="SerialPort"/> is wired and open; independent of clock-level logical connect.
    /// </summary>
    public bool IsConnected => _serialPort?.IsOpen == true;

    /// <summary>Currently open port name, or null.</summary>
    public string? CurrentPortName => _serialPort?.PortName;

    /// <summary>Lists COM ports (does not close an already open <see cref="SerialPort"/>).</summary>
    public static IReadOnlyList<string> ListAvailablePorts() => SerialPort.GetPortNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Opens the specified COM port for duplex ASCII traffic.
    /// </summary>
    /// <param name="portName">e.g. <c>COM3</c></param>
    /// <param name="baudRate">Defaults to 9600, 8N1.</param>
    public void Connect(string portName, int baudRate = DefaultBaudRate)
    {
        if (string.IsNullOrWhiteSpace(portName))
        {
            throw new ArgumentException("Port name is required.", nameof(portName));
        }

        // Closing any earlier port first means a reconnect never leaves a second open port or a
        // stale handler attached. This also applies when the same port name is opened again.
        Disconnect();

        _serialPort = new SerialPort(portName, baudRate, Parity.None, dataBits: 8, stopBits: StopBits.One)
        {
            DtrEnable = false,
            RtsEnable = false,
        };

        // The handler is attached before Open, so bytes that arrive right after opening are still
        // raised.
        _serialPort.DataReceived += SerialPort_DataReceived;

        _serialPort.Open();
    }

    /// <summary>
    /// This runs on a SerialPort worker thread, not the caller's thread. Each chunk is whatever was
    /// buffered, so one reply can arrive split across events, or several replies can arrive in one.
    /// Subscribers must buffer the chunks themselves.
    /// </summary>
    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (sender is not SerialPort p)
        {
            return;
        }

        try
        {
            var chunk = p.ReadExisting();
            if (!string.IsNullOrEmpty(chunk))
            {
                AsciiReceived?.Invoke(this, chunk);
            }
        }
        catch (InvalidOperationException)
        {
            // ReadExisting can fail while the port is being closed; that race is ignored.
        }
    }

    public void Disconnect()
    {
        if (_serialPort is null)
        {
            return;
        }

        try
        {
            if (_serialPort.IsOpen)
            {
                // The handler is detached before Close, so no further receive callbacks reach this
                // instance.
                _serialPort.DataReceived -= SerialPort_DataReceived;
                _serialPort.Close();
            }
        }
        finally
        {
            // Runs even if Close throws, so IsConnected becomes false and the next Connect starts
            // from a fresh port.
            _serialPort.Dispose();
            _serialPort = null;
        }
    }

    public async Task SendAsync(byte[] payload, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (_serialPort is null || !_serialPort.IsOpen)
        {
            throw new InvalidOperationException("Serial port is not connected.");
        }

        // One send at a time, so concurrent callers never interleave their bytes on the line.
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            // Write blocks until bytes are queued to the driver — offload from UI/event thread.
            await Task.Run(() => _serialPort.Write(payload, 0, payload.Length), cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task SendAsciiAsync(string ascii, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (_serialPort is null || !_serialPort.IsOpen)
        {
            throw new InvalidOperationException("Serial port is not connected.");
        }

        // A null string sends an empty payload. Encoding.ASCII writes '?' for characters outside
        // ASCII.
        var payload = Encoding.ASCII.GetBytes(ascii ?? string.Empty);

        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await Task.Run(() => _serialPort.Write(payload, 0, payload.Length), cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose()
    {
        Disconnect();
    }
}
