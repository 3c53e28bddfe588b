namespace GaldeRix.Infrastructure.Transport;

/// <summary>
/// Low-level ASCII transport for clock lines (serial or UDP).
/// </summary>
public interface IClockTransport
{
    /// <summary>
    /// Bytes are sent exactly as given, with no framing or terminator added.
    /// </summary>
    Task SendAsync(byte[] payload, CancellationToken cancellationToken = default);

    Task SendAsciiAsync(string ascii, CancellationToken cancellationToken = default);
}
