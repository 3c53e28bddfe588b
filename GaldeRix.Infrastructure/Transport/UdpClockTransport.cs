/*
 * Sends each payload as a single UDP datagram to the host and port fixed at construction, with no
 * receive side.
 */
using System.Net.Sockets;
using System.Text;

namespace GaldeRix.Infrastructure.Transport;

/// <summary>
/// Optional demo transport that sends ASCII datagrams to a fixed UDP host and port.
/// </summary>
public sealed class UdpClockTransport : IClockTransport
{
    private readonly UdpClient _client;
    private readonly string _host;
    private readonly int _port;

    public UdpClockTransport(string host, int port)
    {
        _client = new UdpClient();
        _host = host;
        _port = port;
    }

    public async Task SendAsync(byte[] payload, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The token is checked only before sending; it is not passed to the send itself.
        await _client.SendAsync(payload, payload.Length, _host, _port);
    }

    public Task SendAsciiAsync(string ascii, CancellationToken cancellationToken = default)
    {
        // A null string sends an empty datagram, and characters outside ASCII are encoded as '?'.
        var payload = Encoding.ASCII.GetBytes(ascii ?? string.Empty);
        return SendAsync(payload, cancellationToken);
    }
}
