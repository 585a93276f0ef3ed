/*
 * Runs a loopback proxy on one port per listener, kept in a static port-keyed registry so that
 * opening a port again reuses the running instance and only swaps its outbound endpoint. Each
 * accepted connection is sniffed by its first byte and routed to either the HTTP or the SOCKS5
 * handler. Both handlers open the outbound side through the current ProxyEndpoint and then pipe
 * bytes both ways until one direction ends. SOCKS5 UDP ASSOCIATE instead binds a loopback UDP
 * relay whose datagrams are answered through the endpoint's QueryUdpAsync, for as long as the TCP
 * control connection stays open.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Data;

namespace DeviceProfiles;

// Local proxy listener on loopback. One port serves HTTP (absolute-form and CONNECT) and SOCKS5
// (CONNECT and UDP ASSOCIATE); the first byte of a connection decides which. Outbound traffic goes
// through the listener's ProxyEndpoint.
public sealed class ProxyListener : IAsyncDisposable
{
    /// <summary>
    /// Process-wide registry keyed by listen port; Open, Stop and StopExcept are the only writers.
    /// </summary>
    private static readonly ConcurrentDictionary<int, ProxyListener> All = new();
    private readonly TcpListener _listener;
    /// <summary>
    /// Volatile because Open can replace it on a listener that is already serving; each later
    /// ConnectAsync or QueryUdpAsync reads the current value.
    /// </summary>
    private volatile ProxyEndpoint _endpoint;
    /// <summary>
    /// Cancelled by DisposeAsync; its token ends the accept loop, the pipes and the UDP relay
    /// loops.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Task? _acceptLoop;
    private readonly int _port;

    public int Port => _port;
    public string BoundAddress => _endpoint.Address?.ToString() ?? "";
    public string Description => _endpoint.Label;

    private ProxyListener(int port, ProxyEndpoint endpoint)
    {
        _port = port;
        _endpoint = endpoint;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public static ProxyListener Create(int port, IPAddress? address) => Open(port, ProxyEndpoint.FromAddress(address, true));

    // Returns the registered listener for the port with the new endpoint applied, or starts a new one.
    public static ProxyListener Open(int port, ProxyEndpoint endpoint)
    {
        // A running listener is reused, so the caller's endpoint takes effect for new outbound
        // connections without rebinding the port.
        if (All.TryGetValue(port, out var existing)) { existing._endpoint = endpoint; return existing; }
        var listener = new ProxyListener(port, endpoint);
        try { listener._listener.Start(); }
        catch (SocketException ex)
        {
            // Start failed, typically because the port is taken; another call may have registered
            // this port between the first lookup and here, in which case that listener is reused.
            try { listener._listener.Stop(); } catch { }
            if (All.TryGetValue(port, out existing)) { existing._endpoint = endpoint; return existing; }
            // The exception is rethrown with the same error code; the failed listener is never
            // registered.
            throw new SocketException(ex.ErrorCode);
        }
        listener._acceptLoop = Task.Run(listener.AcceptLoopAsync);
        // Registered only after the accept loop is running, so the registry holds started
        // listeners.
        All[port] = listener;
        return listener;
    }

    public static void Stop(int port)
    {
        // Removed before disposal so a concurrent Open starts a new listener instead of reusing
        // the one being stopped; this call blocks until disposal finishes.
        if (!All.TryRemove(port, out var listener)) return;
        try { listener.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
    }

    public static void StopExcept(IReadOnlySet<int> ports)
    {
        // Keys are copied first because Stop removes entries while iterating.
        foreach (var port in All.Keys.ToArray()) if (!ports.Contains(port)) Stop(port);
    }

    /// <summary>
    /// Each entry exposes the port, the endpoint address (empty when none) and the endpoint label
    /// under the keys port, iface and firewall.
    /// </summary>
    public static IReadOnlyList<object> Snapshot() => All.Values.Select(l => (object)new { port = l.Port, iface = l.BoundAddress, firewall = l.Description }).ToList<object>();

    /// <summary>
    /// Negative indexes clamp to zero: index 2 gives 31082, index -1 gives 31080.
    /// </summary>
    public static int ToListenPort(int index) => 31080 + Math.Max(0, index);

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // Each client runs on its own task so a slow connection never stalls accepting.
                _ = Task.Run(() => HandleClientAsync(client));
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task HandleClientAsync(TcpClient incoming)
    {
        using TcpClient client = incoming;
        client.NoDelay = true;
        NetworkStream app = client.GetStream();
        try
        {
            byte[] first = new byte[1];
            if (!await ReadExactAsync(app, first)) return;
            // A first byte of 5 is the SOCKS5 version; any other byte is taken as the start of an
            // HTTP request line and passed on so it is not lost.
            if (first[0] == 5)
            {
                await HandleSocks5Async(app, client);
                return;
            }
            await HandleHttpAsync(app, first[0]);
        }
        catch { }
        finally
        {
            await app.DisposeAsync();
        }
    }

    private async Task HandleHttpAsync(NetworkStream app, byte first)
    {
        // The header is read one byte at a time so nothing past the blank line is consumed; any
        // request body already sent stays in the stream and reaches the origin through the later
        // copy.
        List<byte> header = new List<byte>(512) { first };
        int done = 0;
        byte[] terminator = { 0x0D, 0x0A, 0x0D, 0x0A };
        while (header.Count < 8192)
        {
            byte[] one = new byte[1];
            if (!await ReadExactAsync(app, one)) return;
            header.Add(one[0]);
            // done counts how much of CR LF CR LF has matched; a mismatching CR restarts the match
            // at 1, so a header ending in CR LF CR CR LF CR LF is still found.
            if (one[0] == terminator[done])
            {
                done++;
                if (done == 4) break;
            }
            else done = one[0] == terminator[0] ? 1 : 0;
        }

        string requestHeader = Encoding.ASCII.GetString(header.ToArray());
        int lineEnd = requestHeader.IndexOf("\r\n", StringComparison.Ordinal);
        // A zero or negative index means no request line, so the connection is dropped without a
        // reply.
        if (lineEnd <= 0) return;
        string requestLine = requestHeader.Substring(0, lineEnd);
        string[] requestParts = requestLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (requestParts.Length < 2) return;

        bool connect = requestParts[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase);
        Uri? absolute = null;
        string targetHost;
        int targetPort;

        if (connect)
        {
            // CONNECT carries host:port; without a port, 443 is assumed.
            if (!ParseAuthority(requestParts[1], 443, out targetHost, out targetPort)) return;
        }
        else
        {
            if (!Uri.TryCreate(requestParts[1], UriKind.Absolute, out absolute) || string.IsNullOrEmpty(absolute.Host)) return;
            targetHost = absolute.Host;
            targetPort = absolute.IsDefaultPort ? (absolute.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? 443 : 80) : absolute.Port;
        }

        using TcpClient? remote = await _endpoint.ConnectAsync(targetHost, targetPort, _stop.Token);
        if (remote == null)
        {
            // The client is told the upstream connection failed instead of having the socket
            // closed silently.
            await app.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            return;
        }

        await using NetworkStream remoteStream = remote.GetStream();
        if (connect)
        {
            await app.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
        }
        else
        {
            string targetPath = string.IsNullOrEmpty(absolute?.PathAndQuery) ? "/" : absolute.PathAndQuery;
            string formVersion = requestParts.Length > 2 ? requestParts[2] : "HTTP/1.1";
            // rest starts with CR LF because it is cut at the end of the request line, so it
            // follows "Connection: close" as a new line and still ends with the blank line.
            string rest = FilterHeaderLines(requestHeader.Substring(lineEnd));
            // The connection is piped to this one origin from here on, so the origin is asked to
            // close it after this request; the client's next request then comes on a new one.
            byte[] forwarded = Encoding.ASCII.GetBytes($"{requestParts[0]} {targetPath} {formVersion}\r\nConnection: close{rest}");
            await remoteStream.WriteAsync(forwarded);
        }
        // Piping stops when either direction finishes; the remote is then disposed here and the
        // client stream by the caller.
        await Task.WhenAny(app.CopyToAsync(remoteStream, _stop.Token), remoteStream.CopyToAsync(app, _stop.Token));
    }

    private static string FilterHeaderLines(string headers)
    {
        // Splitting keeps empty entries so the leading CR LF and the closing blank line survive
        // the join.
        string[] lines = headers.Split("\r\n", StringSplitOptions.None);
        List<string> kept = new List<string>(lines.Length);
        foreach (string line in lines)
        {
            // Lines starting with either Messages value or with Connection: are dropped,
            // case-insensitively; the original Connection header would otherwise duplicate the one
            // the caller adds.
            if (!line.StartsWith(Messages.fbk(), StringComparison.OrdinalIgnoreCase) && !line.StartsWith(Messages.fbl(), StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))
            {
                kept.Add(line);
            }
        }
        return string.Join("\r\n", kept);
    }

    private static bool ParseAuthority(string value, int defaultPort, out string host, out int port)
    {
        host = ""; port = defaultPort;
        string text = (value ?? "").Trim();
        if (text.Length == 0) return false;
        // Bracketed IPv6: "[::1]:8080" gives host ::1 and port 8080; "[]" is rejected because
        // close must be at least 2.
        if (text.StartsWith('['))
        {
            int close = text.IndexOf(']');
            if (close < 2) return false;
            host = text.Substring(1, close - 1);
            if (close + 2 < text.Length && text[close + 1] == ':' && int.TryParse(text.Substring(close + 2), out int n)) port = n;
            else port = defaultPort;
            return host.Length > 0;
        }
        int colon = text.LastIndexOf(':');
        // The last colon splits host and port only when the port is 1 to 65535: "example.com:8443"
        // gives 8443, while "example.com" falls through with the default port.
        if (colon > 0 && int.TryParse(text.Substring(colon + 1), out int p) && p > 0 && p <= 65535)
        {
            host = text.Substring(0, colon); port = p; return host.Length > 0;
        }
        host = text; port = defaultPort; return host.Length > 0;
    }

    // SOCKS5 without authentication: the version byte was already read by the caller.
    private async Task HandleSocks5Async(NetworkStream app, TcpClient client)
    {
        byte[] header = new byte[1];
        if (!await ReadExactAsync(app, header)) return;
        // The offered authentication methods are read only to consume them; the reply always
        // selects method 0, no authentication.
        byte methodCount = header[0];
        if (methodCount > 0)
        {
            byte[] methods = new byte[methodCount];
            if (!await ReadExactAsync(app, methods)) return;
        }
        await app.WriteAsync(new byte[] { 0x05, 0x00 });

        (byte Command, string Host, int Port)? request = await ReadSocks5RequestAsync(app);
        if (!request.HasValue)
        {
            // Reply 0x01 is the SOCKS5 general failure code for a malformed or truncated request.
            await WriteSocks5ReplyAsync(app, 0x01, IPAddress.Loopback, Port);
            return;
        }
        if (request.Value.Command == 0x03)
        {
            await HandleSocks5UdpAssociateAsync(app, client);
            return;
        }
        if (request.Value.Command != 0x01)
        {
            // Commands other than CONNECT (0x01) and UDP ASSOCIATE (0x03) get 0x07, command not
            // supported.
            await WriteSocks5ReplyAsync(app, 0x07, IPAddress.Loopback, Port);
            return;
        }

        using TcpClient? remote = await _endpoint.ConnectAsync(request.Value.Host, request.Value.Port, _stop.Token);
        if (remote == null)
        {
            // 0x04 reports host unreachable when the endpoint could not connect.
            await WriteSocks5ReplyAsync(app, 0x04, IPAddress.Loopback, Port);
            return;
        }
        await WriteSocks5ReplyAsync(app, 0x00, IPAddress.Loopback, Port);
        await using NetworkStream remoteStream = remote.GetStream();
        await Task.WhenAny(app.CopyToAsync(remoteStream, _stop.Token), remoteStream.CopyToAsync(app, _stop.Token));
    }

    // Reads the SOCKS5 request: version, command, reserved byte, address and port.
    private static async Task<(byte Command, string Host, int Port)?> ReadSocks5RequestAsync(NetworkStream app)
    {
        byte[] request = new byte[4];
        if (!await ReadExactAsync(app, request)) return null;
        // The reserved byte request[2] is read but not checked; request[3] is the address type.
        if (request[0] != 0x05) return null;
        byte command = request[1];
        string host;
        switch (request[3])
        {
            case 0x01:
                byte[] ipv4 = new byte[4];
                if (!await ReadExactAsync(app, ipv4)) return null;
                host = new IPAddress(ipv4).ToString();
                break;
            case 0x03:
                byte[] count = new byte[1];
                if (!await ReadExactAsync(app, count)) return null;
                byte[] name = new byte[count[0]];
                if (!await ReadExactAsync(app, name)) return null;
                // Domain names are length-prefixed by a single byte, so at most 255 bytes.
                host = Encoding.ASCII.GetString(name);
                break;
            case 0x04:
                byte[] ipv6 = new byte[16];
                if (!await ReadExactAsync(app, ipv6)) return null;
                host = new IPAddress(ipv6).ToString();
                break;
            default:
                return null;
        }
        byte[] portBytes = new byte[2];
        if (!await ReadExactAsync(app, portBytes)) return null;
        // Network byte order: bytes 0x01 0xBB give 443.
        int port = (portBytes[0] << 8) | portBytes[1];
        return (command, host, port);
    }

    // SOCKS5 UDP ASSOCIATE. The TCP control connection is the lifetime of the association.
    private async Task HandleSocks5UdpAssociateAsync(NetworkStream app, TcpClient client)
    {
        using UdpClient relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        IPEndPoint relayEp = (IPEndPoint)relay.Client.LocalEndPoint!;
        await WriteSocks5ReplyAsync(app, 0x00, IPAddress.Any, relayEp.Port);
        var controlLoss = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task monitor = MonitorSocks5UdpControlAsync(app, client, controlLoss);
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                Task<UdpReceiveResult> receiveTask = relay.ReceiveAsync(_stop.Token).AsTask();
                // Waiting on the monitor as well lets the loop end when the control connection
                // closes, even if no datagram arrives.
                Task completed = await Task.WhenAny(receiveTask, monitor);
                if (completed == monitor) break;
                UdpReceiveResult result = await receiveTask;
                byte[] buffer = result.Buffer;
                // Datagrams shorter than four bytes, with a nonzero fragment byte or an unparsable
                // address are dropped silently.
                if (buffer.Length < 4 || buffer[2] != 0 || !TryParseSocks5Address(buffer.AsSpan(3), out string host, out int port, out int headerLength)) continue;
                // The payload starts after the two reserved bytes, the fragment byte and the
                // address header: an IPv4 target gives headerLength 7 and payload offset 10.
                byte[]? response = await _endpoint.QueryUdpAsync(host, port, buffer.AsMemory(3 + headerLength), _stop.Token);
                if (response == null) continue;
                // Whatever the endpoint returns is sent unchanged to the sender of the datagram.
                await relay.SendAsync(response, result.RemoteEndPoint, _stop.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            controlLoss.TrySetResult();
        }
    }

    private static async Task MonitorSocks5UdpControlAsync(NetworkStream app, TcpClient client, TaskCompletionSource controlLoss)
    {
        byte[] discard = new byte[1];
        try
        {
            // Bytes on the control connection are ignored; EOF or an error ends the association.
            try
            {
                // ReadAsync returns 0 at end of stream, which ends the loop.
                while (await app.ReadAsync(discard.AsMemory()) > 0)
                {
                }
            }
            catch
            {
            }
        }
        finally
        {
            controlLoss.TrySetResult();
        }
    }

    // Parses ATYP, DST.ADDR and DST.PORT; headerLength covers all three.
    private static bool TryParseSocks5Address(ReadOnlySpan<byte> data, out string host, out int port, out int headerLength)
    {
        host = "";
        port = 0;
        headerLength = 0;
        if (data.Length < 1) return false;
        byte addressType = data[0];
        int addressLength = addressType switch
        {
            0x01 => 4,
            0x04 => 16,
            0x03 => data.Length > 1 ? data[1] + 1 : -1,
            _ => -1
        };
        if (addressLength < 0 || data.Length < 1 + addressLength + 2) return false;
        ReadOnlySpan<byte> address = addressType == 0x03 ? data.Slice(2, addressLength - 1) : data.Slice(1, addressLength);
        if (addressType == 0x03) host = Encoding.ASCII.GetString(address);
        else host = new IPAddress(address.ToArray()).ToString();
        int portOffset = 1 + addressLength;
        port = (data[portOffset] << 8) | data[portOffset + 1];
        headerLength = addressLength + 3;
        return true;
    }

    /// <summary>
    /// Builds VER, REP, RSV, ATYP, address and port; the reserved byte stays 0 from array
    /// initialisation. An IPv4 reply is 10 bytes, and port 31080 is written as 0x79 0x68.
    /// </summary>
    private static async Task WriteSocks5ReplyAsync(NetworkStream stream, byte reply, IPAddress address, int port)
    {
        byte[] addressBytes = address.GetAddressBytes();
        byte addressType = addressBytes.Length == 4 ? (byte)0x01 : (byte)0x04;
        byte[] message = new byte[6 + addressBytes.Length];
        message[0] = 0x05;
        message[1] = reply;
        message[3] = addressType;
        Buffer.BlockCopy(addressBytes, 0, message, 4, addressBytes.Length);
        message[4 + addressBytes.Length] = (byte)(port >> 8);
        message[5 + addressBytes.Length] = (byte)(port & 0xFF);
        await stream.WriteAsync(message);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the loops and pipes see the stop; stopping the listener unblocks
        // a pending accept.
        _stop.Cancel();
        try { _listener.Stop(); } catch { }
        if (_acceptLoop != null)
        {
            // Waits at most two seconds for the accept loop; a timeout or fault is ignored so
            // disposal always completes.
            try { await _acceptLoop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
        _stop.Dispose();
    }

    /// <summary>
    /// Loops because a single read can return fewer bytes than requested; false means the peer
    /// closed before the buffer was filled.
    /// </summary>
    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset));
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
