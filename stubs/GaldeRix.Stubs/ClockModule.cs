using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GaldeRix.Stubs;

public sealed record ClockModuleOptions(
    string Ip,
    int HttpPort,
    string Mac,
    string Name,
    string PublishIp,
    int PublishPort,
    TimeSpan PublishInterval,
    string NtpServer,
    string Sync)
{
    public static ClockModuleOptions From(StandInOptions o)
    {
        var ip = o.Get("ip", "127.0.0.2");
        return new ClockModuleOptions(
            ip,
            int.Parse(o.Get("http-port", "80")),
            o.Get("mac", "02:00:00:00:00:" + ip.Split('.')[^1].PadLeft(2, '0')),
            o.Get("name", "NTP-" + ip.Split('.')[^1]),
            o.Get("publish-ip", "127.0.0.1"),
            int.Parse(o.Get("publish-port", "9100")),
            TimeSpan.FromSeconds(double.Parse(o.Get("interval", "5"), System.Globalization.CultureInfo.InvariantCulture)),
            o.Get("ntp", "pool.ntp.org"),
            o.Get("sync", "OK"));
    }
}

/// <summary>
/// Stand-in for one NTP clock network module: publishes itself over UDP to its controller and
/// answers the module's HTTP key=value API from the state its requests give it, with the module's
/// write rules (open service window until lock=1, then controller IP and token only). It keeps no
/// time and drives no clock; it prints what a module would do.
/// </summary>
public sealed class ClockModule : IDisposable
{
    private readonly object _gate = new();
    private readonly Action<string> _print;
    private readonly HttpListener _http = new();
    private readonly UdpClient _udp = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly ClockModuleOptions _options;
    private string _ipMode = "dhcp";
    private string _staticIp = string.Empty;
    private string _staticGateway = string.Empty;
    private string _staticNetmask = string.Empty;
    private string _ntpServer;
    private int _queryInterval = 60;
    private string _publishIp;
    private int _publishPort;
    private string _token = string.Empty;
    private bool _serviceWindowOpen = true;

    public ClockModule(ClockModuleOptions options, Action<string> print)
    {
        _options = options;
        _print = print;
        _ntpServer = options.NtpServer;
        _publishIp = options.PublishIp;
        _publishPort = options.PublishPort;
        _http.Prefixes.Add($"http://{options.Ip}:{options.HttpPort}/");
    }

    /// <summary>The address the module reports, with the HTTP port when it is not 80.</summary>
    public string Address => _options.HttpPort == 80 ? _options.Ip : $"{_options.Ip}:{_options.HttpPort}";

    public void Start()
    {
        _http.Start();
        _print($"Module {_options.Mac} ({_options.Name}) answering on http://{Address}/, publishing to {_publishIp}:{_publishPort}.");
        _ = Task.Run(ServeAsync);
        _ = Task.Run(PublishLoopAsync);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _http.Close();
        _udp.Dispose();
    }

    private async Task PublishLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            await PublishAsync();
            try
            {
                await Task.Delay(_options.PublishInterval, _stop.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task PublishAsync()
    {
        string packet;
        IPEndPoint target;
        lock (_gate)
        {
            if (!IPAddress.TryParse(_publishIp, out var ip) || ip.Equals(IPAddress.Any) || _publishPort <= 0)
            {
                return;
            }

            target = new IPEndPoint(ip, _publishPort);
            packet = $"DDSNTP1;mac={_options.Mac};ip={Address};ipmode={_ipMode};ver=9.0;mode=S;ntp={_ntpServer};" +
                     $"sync={_options.Sync};pp={_publishPort};name={_options.Name}";
        }

        try
        {
            var bytes = Encoding.ASCII.GetBytes(packet);
            await _udp.SendAsync(bytes, bytes.Length, target);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // No listener or shutting down: the next interval tries again.
        }
    }

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _http.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            var reply = Handle(context.Request);
            var body = Encoding.ASCII.GetBytes(string.Join("\n", reply.Select(kv => $"{kv.Key}={kv.Value}")) + "\n");
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    private List<KeyValuePair<string, string>> Handle(HttpListenerRequest request)
    {
        var query = request.QueryString;
        var path = request.Url?.AbsolutePath ?? "/";
        lock (_gate)
        {
            if (path == "/api/status")
            {
                return Status();
            }

            if (path == "/api/network" && query.Count == 0)
            {
                return Network();
            }

            if (path is not ("/api/network" or "/api/config" or "/api/mbkb" or "/api/zone" or "/api/brightness" or "/api/ui"))
            {
                return Fail("unknown_route");
            }

            var token = query["k"] ?? request.Headers["X-Write-Token"] ?? string.Empty;
            if (!_serviceWindowOpen &&
                (!string.Equals(request.RemoteEndPoint.Address.ToString(), _publishIp, StringComparison.Ordinal) ||
                 (_token.Length > 0 && token != _token)))
            {
                _print($"refused {path}{request.Url?.Query} from {request.RemoteEndPoint.Address}");
                var forbidden = Fail("forbidden");
                forbidden.Add(new("publish_ip", _publishIp));
                forbidden.Add(new("token_set", _token.Length > 0 ? "1" : "0"));
                if (_token.Length > 0)
                {
                    forbidden.Add(new("token_required", "1"));
                }

                return forbidden;
            }

            return path switch
            {
                "/api/network" => WriteNetwork(query),
                "/api/config" => WriteConfig(query),
                _ => Display(path, query),
            };
        }
    }

    private List<KeyValuePair<string, string>> Status() =>
    [
        new("ip", Address), new("ver", "9.0"), new("ntp", _ntpServer), new("query_interval", _queryInterval.ToString()),
        new("sync", _options.Sync), new("publish_ip", _publishIp), new("publish_port", _publishPort.ToString()),
        new("token_set", _token.Length > 0 ? "1" : "0"), new("remote_mgmt", IsControllerSet() ? "1" : "0"),
    ];

    private List<KeyValuePair<string, string>> Network() =>
    [
        new("current_ip", Address), new("current_gw", _options.Ip), new("current_mask", "255.0.0.0"),
        new("ip_mode", _ipMode), new("static_ip", _staticIp), new("static_gw", _staticGateway),
        new("static_mask", _staticNetmask), new("publish_ip", _publishIp), new("publish_port", _publishPort.ToString()),
    ];

    private bool IsControllerSet() => _publishIp.Length > 0 && _publishIp != "0.0.0.0";

    private static List<KeyValuePair<string, string>> Fail(string reason) => [new("ok", "0"), new("status", reason)];

    private static List<KeyValuePair<string, string>> Ok(List<KeyValuePair<string, string>> values)
    {
        values.Insert(0, new("ok", "1"));
        return values;
    }

    private List<KeyValuePair<string, string>> WriteNetwork(System.Collections.Specialized.NameValueCollection q)
    {
        var mode = q["mode"] ?? _ipMode;
        if (mode is not ("dhcp" or "static"))
        {
            return Fail("bad_mode");
        }

        foreach (var key in new[] { "ip", "gw", "mask", "pi" })
        {
            if (!string.IsNullOrEmpty(q[key]) && !IPAddress.TryParse(q[key], out _))
            {
                return Fail("bad_" + key);
            }
        }

        var port = _publishPort;
        if (q["pp"] is { } pp && (!int.TryParse(pp, out port) || port is < 1 or > 65535))
        {
            return Fail("bad_pp");
        }

        var staticIp = q["ip"] ?? _staticIp;
        if (mode == "static" && string.IsNullOrEmpty(staticIp))
        {
            return Fail("static_ip_required");
        }

        var rebootRequired = mode != _ipMode || staticIp != _staticIp;
        (_ipMode, _staticIp) = (mode, staticIp);
        _staticGateway = q["gw"] ?? _staticGateway;
        _staticNetmask = q["mask"] ?? _staticNetmask;
        _publishIp = q["pi"] ?? _publishIp;
        _publishPort = port;
        _print($"network: mode {_ipMode}, static {_staticIp}/{_staticGateway}/{_staticNetmask}, controller {_publishIp}:{_publishPort}");
        var reply = Ok(Network());
        reply.Add(new("reboot_required", rebootRequired ? "1" : "0"));
        return reply;
    }

    private List<KeyValuePair<string, string>> WriteConfig(System.Collections.Specialized.NameValueCollection q)
    {
        if (q["tok"] is { } newToken)
        {
            if (newToken.Length > 8 || !newToken.All(char.IsAsciiLetterOrDigit))
            {
                return Fail("bad_token");
            }

            _token = newToken;
            _print(newToken.Length > 0 ? "write token set" : "write token cleared");
        }

        if (q["ntp"] is { } ntp)
        {
            _ntpServer = ntp;
        }

        if (q["qi"] is { } qi)
        {
            if (!int.TryParse(qi, out var minutes) || minutes < 1)
            {
                return Fail("bad_qi");
            }

            _queryInterval = minutes;
        }

        if (q["ntp"] is not null || q["qi"] is not null)
        {
            _print($"config: NTP {_ntpServer}, query interval {_queryInterval} min");
        }

        if (q["lock"] == "1")
        {
            _serviceWindowOpen = false;
            _print("service window locked");
        }

        if (q["reboot"] == "1")
        {
            _print("reboot requested: restarting");
            _ = Task.Run(PublishAsync);
        }

        return Ok(Status());
    }

    private List<KeyValuePair<string, string>> Display(string path, System.Collections.Specialized.NameValueCollection q)
    {
        var (keys, numeric) = path switch
        {
            "/api/mbkb" => (new[] { "addr", "style", "bright", "text", "sync" }, new[] { "addr", "style", "bright" }),
            "/api/zone" => (new[] { "addr", "zone", "dst", "text", "dur" }, new[] { "addr", "zone", "dst", "dur" }),
            "/api/brightness" => (new[] { "addr", "main", "alpha" }, new[] { "addr", "main", "alpha" }),
            _ => (new[] { "text" }, Array.Empty<string>()),
        };
        foreach (var key in numeric)
        {
            if (q[key] is { } value && !int.TryParse(value, out _))
            {
                return Fail("bad_" + key);
            }
        }

        var shown = keys.Where(k => q[k] is not null).Select(k => new KeyValuePair<string, string>(k, q[k]!)).ToList();
        _print(path[5..] + ": " + string.Join(", ", shown.Select(kv => $"{kv.Key}={kv.Value}")));
        return Ok(shown);
    }
}
