/*
 * Opens outbound TCP connections and one-shot UDP exchanges toward a target host, either straight
 * from this machine or through an upstream proxy described by a ProxyEndpoint. The factory methods
 * build an endpoint from a bound local address, a plain outbound route or a ProxyProfile.
 * ConnectAsync and QueryUdpAsync dispatch on Kind to family-specific direct helpers or to the HTTP
 * CONNECT and SOCKS5 handshakes. Every path reports failure by returning null rather than
 * throwing, and disposes any half-open socket first. The fallback variants retry with the other
 * address family when the preferred one yields nothing. BuildUdpPacket wraps UDP replies in a
 * SOCKS5-style header for the caller.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AndroidVmController.Models;
using Data;

namespace DeviceProfiles;

public sealed class ProxyEndpoint
{
    /// <summary>
    /// The numeric values are explicit, so reordering members does not change them. ConnectAsync
    /// and Describe select behaviour by these values.
    /// </summary>
    public enum ProxyKind { Direct = 0, Tunnel = 1, Http = 2, Socks5 = 3 }

    public ProxyKind Kind { get; init; }
    /// <summary>
    /// Local source address to bind to before connecting. It is set only by FromAddress and read
    /// only on the IPv6 direct paths.
    /// </summary>
    public IPAddress? Address { get; init; }
    public string? Host { get; init; }
    public int Port { get; init; }
    /// <summary>
    /// Empty means no credentials. The proxy handshakes then skip authentication.
    /// </summary>
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// When true, the direct kinds retry with the other address family after the preferred one
    /// fails.
    /// </summary>
    public bool AllowFallback { get; init; } = true;

    /// <summary>
    /// Produces a Direct endpoint. ConnectAsync then connects over IPv6 first, binding to this
    /// address when possible. The label suffix reflects whether fallback is allowed.
    /// </summary>
    public static ProxyEndpoint FromAddress(IPAddress address, bool allowFallback = true)
    {
        return new ProxyEndpoint
        {
            Kind = ProxyKind.Direct,
            Address = address,
            AllowFallback = allowFallback,
            Label = allowFallback
                ? $"{address}{Messages.BoundFallbackLabelSuffix()}"
                : $"{address}{Messages.BoundLabelSuffix()}",
        };
    }

    /// <summary>
    /// Produces a Tunnel endpoint with no bound address, which connects over IPv4 first.
    /// </summary>
    public static ProxyEndpoint CreateDirect(bool allowFallback = true)
    {
        return new ProxyEndpoint
        {
            Kind = ProxyKind.Tunnel,
            AllowFallback = allowFallback,
            Label = allowFallback ? "direct" : "direct:local-dns",
        };
    }

    public static ProxyEndpoint FromProfile(ProxyProfile p, bool allowFallback = true)
    {
        // A profile in the "_default_route" group whose Ip parses as a private IPv4 address
        // becomes a bound Direct endpoint. Any other profile, including one whose Ip fails to
        // parse, is handled as an upstream proxy below.
        if (string.Equals(p.Group, "_default_route", StringComparison.OrdinalIgnoreCase)
            && IPAddress.TryParse(p.Ip, out var defaultRouteIp)
            && AddressFilter.IsPrivateIPv4(defaultRouteIp))
            return FromAddress(defaultRouteIp, allowFallback);

        var protocol = (p.Protocol ?? "").Trim();
        var host = (p.Host ?? "").Trim();
        // Bracketed IPv6 hosts such as "[::1]" become "::1", so they can later be parsed and used
        // as a connect target.
        if (host.StartsWith('[') && host.EndsWith(']'))
            host = host[1..^1];
        // http and https profiles get Kind Socks5, which ConnectAsync routes to ConnectHttpAsync.
        // The label keeps the profile's own protocol text.
        if (protocol.Equals("http", StringComparison.OrdinalIgnoreCase) || protocol.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            return new ProxyEndpoint
            {
                Kind  = ProxyKind.Socks5,
                Host  = host,
                Port  = p.Port,
                Username = p.Username ?? "",
                Password = p.Password ?? "",
                AllowFallback = allowFallback,
                Label = allowFallback
                    ? $"{protocol}://{host}:{p.Port}{Messages.ProxyFallbackLabelSuffix()}"
                    : $"{protocol}://{host}:{p.Port}",
            };
        }
        // Any other protocol string, including empty, gets Kind Http, which ConnectAsync routes to
        // the SOCKS5 handshake.
        return new ProxyEndpoint
        {
            Kind = ProxyKind.Http,
            Host = host,
            Port = p.Port,
            Username = p.Username ?? "",
            Password = p.Password ?? "",
            AllowFallback = allowFallback,
            Label = allowFallback
                ? $"{protocol}://{host}:{p.Port}{Messages.ProxyFallbackLabelSuffix()}"
                : $"{protocol}://{host}:{p.Port}",
        };
    }

    // ── TCP connect ──────────────────────────────────────────────────────

    public async Task<TcpClient?> ConnectAsync(string host, int port, CancellationToken ct)
    {
        // Returns an open client positioned at the start of the tunnelled stream, or null when no
        // attempt succeeded.
        switch (Kind)
        {
            case ProxyKind.Direct:
                return AllowFallback
                    ? await ConnectWithFallbackAsync(host, port, AddressFamily.InterNetworkV6, ct)
                    : await ConnectIpv6Async(host, port, ct);

            case ProxyKind.Tunnel:
                return AllowFallback
                    ? await ConnectWithFallbackAsync(host, port, AddressFamily.InterNetwork, ct)
                    : await ConnectIpv4Async(host, port, ct);

            // Kind Http is served by the SOCKS5 handshake, and Kind Socks5 by HTTP CONNECT. This
            // matches how FromProfile assigns the kinds.
            case ProxyKind.Http:
                return await ConnectSocks5Async(host, port, ct);

            case ProxyKind.Socks5:
                return await ConnectHttpAsync(host, port, ct);

            default:
                return null;
        }
    }

    /// <summary>
    /// UDP is only supported on the two direct kinds. Proxied kinds always return null.
    /// </summary>
    public async Task<byte[]?> QueryUdpAsync(string host, int port, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        switch (Kind)
        {
            case ProxyKind.Direct:
                return AllowFallback
                    ? await QueryUdpWithFallbackAsync(host, port, payload, AddressFamily.InterNetworkV6, ct)
                    : await QueryUdpIpv6Async(host, port, payload, ct);
            case ProxyKind.Tunnel:
                return AllowFallback
                    ? await QueryUdpWithFallbackAsync(host, port, payload, AddressFamily.InterNetwork, ct)
                    : await QueryUdpIpv4Async(host, port, payload, ct);
            default:
                return null;
        }
    }

    /// <summary>
    /// Tries each resolved IPv6 address in order and returns the first client that connects. Any
    /// exception, including cancellation, only disposes that attempt and moves on to the next
    /// address. An empty resolution returns null at once.
    /// </summary>
    private async Task<TcpClient?> ConnectIpv6Async(string host, int port, CancellationToken ct)
    {
        var targetAddrs = await ResolveAddressesAsync(host, AddressFamily.InterNetworkV6, ct);

        foreach (var target in targetAddrs)
        {
            TcpClient? client = null;
            try
            {
                client = new TcpClient(AddressFamily.InterNetworkV6);
                if (Address is not null)
                {
                    // A failed bind is ignored. The connect then proceeds from whatever source
                    // address the OS picks.
                    try
                    {
                        client.Client.Bind(new IPEndPoint(Address, 0));
                    }
                    catch
                    {
                    }
                }
                await client.ConnectAsync(target, port, ct);
                return client;
            }
            catch { client?.Dispose(); }
        }

        return null;
    }

    /// <summary>
    /// Same loop as the IPv6 variant, but it never binds to Address.
    /// </summary>
    private static async Task<TcpClient?> ConnectIpv4Async(string host, int port, CancellationToken ct)
    {
        var targetAddrs = await ResolveAddressesAsync(host, AddressFamily.InterNetwork, ct);

        foreach (var target in targetAddrs)
        {
            TcpClient? client = null;
            try
            {
                client = new TcpClient(AddressFamily.InterNetwork);
                await client.ConnectAsync(target, port, ct);
                return client;
            }
            catch { client?.Dispose(); }
        }

        return null;
    }

    /// <summary>
    /// Example: with family InterNetworkV6, when IPv6 resolution is empty or every IPv6 connect
    /// fails, the method returns the result of the IPv4 attempt, which may itself be null.
    /// </summary>
    private async Task<TcpClient?> ConnectWithFallbackAsync(string host, int port, AddressFamily family, CancellationToken ct)
    {
        var client = family == AddressFamily.InterNetworkV6
            ? await ConnectIpv6Async(host, port, ct)
            : await ConnectIpv4Async(host, port, ct);
        if (client is not null)
            return client;

        return family == AddressFamily.InterNetworkV6
            ? await ConnectIpv4Async(host, port, ct)
            : await ConnectIpv6Async(host, port, ct);
    }

    /// <summary>
    /// Sends the payload once to the first IPv6 address only, and waits for a single reply
    /// datagram.
    /// </summary>
    private async Task<byte[]?> QueryUdpIpv6Async(string host, int port, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var targetAddrs = await ResolveAddressesAsync(host, AddressFamily.InterNetworkV6, ct);

        var target = targetAddrs.FirstOrDefault();
        if (target is null)
            return null;

        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetworkV6);
            if (Address is not null)
            {
                try
                {
                    udp.Client.Bind(new IPEndPoint(Address, 0));
                }
                catch
                {
                }
            }

            // The linked source caps the exchange at 5 seconds while still honouring the caller's
            // token. A timeout lands in the catch and yields null.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));

            var endpoint = new IPEndPoint(target, port);
            await udp.SendAsync(payload.ToArray(), endpoint, cts.Token);
            var received = await udp.ReceiveAsync(cts.Token);
            // The header uses the resolved target and requested port, not the sender of the
            // received datagram.
            return BuildUdpPacket(target, endpoint.Port, received.Buffer);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// IPv4 counterpart without a local bind. It uses the same single-address, single-reply and
    /// 5-second rules.
    /// </summary>
    private static async Task<byte[]?> QueryUdpIpv4Async(string host, int port, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var targetAddrs = await ResolveAddressesAsync(host, AddressFamily.InterNetwork, ct);

        var target = targetAddrs.FirstOrDefault();
        if (target is null)
            return null;

        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));

            var endpoint = new IPEndPoint(target, port);
            await udp.SendAsync(payload.ToArray(), endpoint, cts.Token);
            var received = await udp.ReceiveAsync(cts.Token);
            return BuildUdpPacket(target, endpoint.Port, received.Buffer);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same preferred-then-other-family order as ConnectWithFallbackAsync, applied to a UDP
    /// exchange.
    /// </summary>
    private async Task<byte[]?> QueryUdpWithFallbackAsync(string host, int port, ReadOnlyMemory<byte> payload, AddressFamily family, CancellationToken ct)
    {
        var response = family == AddressFamily.InterNetworkV6
            ? await QueryUdpIpv6Async(host, port, payload, ct)
            : await QueryUdpIpv4Async(host, port, payload, ct);
        if (response is not null)
            return response;

        return family == AddressFamily.InterNetworkV6
            ? await QueryUdpIpv4Async(host, port, payload, ct)
            : await QueryUdpIpv6Async(host, port, payload, ct);
    }

    private async Task<TcpClient?> ConnectHttpAsync(string host, int port, CancellationToken ct)
    {
        // The proxy's own Host and Port must be usable. The host and port arguments are the tunnel
        // destination.
        if (string.IsNullOrWhiteSpace(Host) || Port is < 1 or > 65535)
            return null;

        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(Host, Port, ct);
            var stream = client.GetStream();

            // Basic credentials are base64 of "user:password" in UTF-8. They are sent only when
            // Username is non-empty.
            var auth = string.IsNullOrEmpty(Username) ? "" :
                "Proxy-Authorization: Basic " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Username}:{Password}")) + "\r\n";

            var connectStr = $"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n{auth}\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(connectStr), ct);

            // The reply is read one byte at a time, so nothing past the blank line that ends the
            // headers is consumed. Those later bytes belong to the tunnel. Reading stops at 8192
            // bytes even without the terminator.
            var resp = new List<byte>(256);
            var scratch = new byte[1];
            var endMarker = "\r\n\r\n"u8.ToArray();
            var matched = 0;
            while (resp.Count < 8192)
            {
                if (await stream.ReadAsync(scratch.AsMemory(0, 1), ct) <= 0)
                {
                    client.Dispose();
                    return null;
                }
                resp.Add(scratch[0]);
                // matched counts how many bytes of CRLFCRLF have been seen in a row. On a
                // mismatch, a stray CR restarts the count at 1 instead of 0.
                if (scratch[0] == endMarker[matched]) { if (++matched == 4) break; }
                else           matched = scratch[0] == endMarker[0] ? 1 : 0;
            }
            var text = Encoding.ASCII.GetString(resp.ToArray());
            var lineEnd = text.IndexOf("\r\n", StringComparison.Ordinal);
            // Only the status line is checked, and it passes if it contains "200" anywhere. With
            // no CRLF, or with CRLF at position 0, the whole text is checked.
            var line1 = lineEnd > 0 ? text[..lineEnd] : text;
            if (!line1.Contains("200", StringComparison.Ordinal))
            {
                client.Dispose();
                return null;
            }
            return client;
        }
        catch
        {
            client.Dispose();
            return null;
        }
    }

    private async Task<TcpClient?> ConnectSocks5Async(string host, int port, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Host) || Port is < 1 or > 65535)
            return null;

        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(Host, Port, ct);
            var s = client.GetStream();

            var username = Username ?? "";
            var password = Password ?? "";
            // SOCKS5 greeting: version 5, then the number of offered methods. No-auth is always
            // offered, and username/password is offered as well when a username exists.
            var methods = !string.IsNullOrEmpty(username)
                ? new byte[] { 0x05, 0x02, 0x00, 0x02 }
                : new byte[] { 0x05, 0x01, 0x00 };
            await s.WriteAsync(methods, ct);

            var resp = new byte[2];
            if (!await ReadExactAsync(s, resp, ct) || resp[0] != 0x05) { client.Dispose(); return null; }

            // The server picked username/password. The sub-negotiation is version 1, then a
            // length-prefixed username and a length-prefixed password. A reply whose second byte
            // is nonzero is treated as failure.
            if (resp[1] == 0x02)
            {
                var u = Encoding.UTF8.GetBytes(username);
                var p = Encoding.UTF8.GetBytes(password);
                var auth = new byte[3 + u.Length + p.Length];
                auth[0] = 0x01; auth[1] = (byte)u.Length;
                Buffer.BlockCopy(u, 0, auth, 2, u.Length);
                auth[2 + u.Length] = (byte)p.Length;
                Buffer.BlockCopy(p, 0, auth, 3 + u.Length, p.Length);
                await s.WriteAsync(auth, ct);
                var authResp = new byte[2];
                if (!await ReadExactAsync(s, authResp, ct) || authResp[1] != 0x00) { client.Dispose(); return null; }
            }
            else if (resp[1] != 0x00) { client.Dispose(); return null; }

            var addr = BuildSocks5Addr(host, port);
            await s.WriteAsync(addr, ct);
            var header = new byte[4];
            // The first four reply bytes are version, status, reserved and address type. A nonzero
            // status is a refused request.
            if (!await ReadExactAsync(s, header, ct) || header[1] != 0x00) { client.Dispose(); return null; }
            var atyp = header[3];
            // The bound address and port that follow are discarded. IPv4 is 4+2 bytes and IPv6 is
            // 16+2. A domain is consumed entirely by SkipDomainAddressAsync, which returns 0. Any
            // other type yields -1 and aborts.
            var skip = atyp switch { 0x01 => 6, 0x04 => 18, 0x03 => await SkipDomainAddressAsync(s, ct), _ => -1 };
            if (skip < 0) { client.Dispose(); return null; }
            // Domain replies were already read in full, so a second read would swallow tunnel
            // data.
            if (atyp != 0x03)
            {
                var skipBuf = new byte[skip];
                if (!await ReadExactAsync(s, skipBuf, ct)) { client.Dispose(); return null; }
            }
            return client;
        }
        catch
        {
            client.Dispose();
            return null;
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    public static byte[] BuildUdpPacket(IPAddress address, int port, byte[] payload)
    {
        // The layout is two reserved bytes, a fragment byte of zero, the address type, the raw
        // address, a big-endian port, and then the payload. Example: IPv4, port 53 and a 10-byte
        // payload give 4+4+2+10 = 20 bytes, with the port stored as 0x00,0x35.
        var ipBytes = address.GetAddressBytes();
        var atyp = ipBytes.Length == 4 ? (byte)0x01 : (byte)0x04;
        var response = new byte[4 + ipBytes.Length + 2 + payload.Length];
        response[3] = atyp;
        Buffer.BlockCopy(ipBytes, 0, response, 4, ipBytes.Length);
        var portOffset = 4 + ipBytes.Length;
        response[portOffset] = (byte)(port >> 8);
        response[portOffset + 1] = (byte)(port & 0xFF);
        Buffer.BlockCopy(payload, 0, response, portOffset + 2, payload.Length);
        return response;
    }

    /// <summary>
    /// Kind Socks5 and any unlisted kind are described with the Socks5 and Http prefixes
    /// respectively. The password is never included.
    /// </summary>
    public string Describe()
    {
        switch (Kind)
        {
            case ProxyKind.Direct:
                return $"{Messages.DescribeDirectPrefix()}{Address}{Messages.DescribeFallbackField()}{AllowFallback}";
            case ProxyKind.Tunnel:
                return $"{Messages.DescribeTunnelPrefix()}{AllowFallback}";
            case ProxyKind.Socks5:
                return $"{Messages.DescribeSocks5Prefix()}{Host}:{Port}:{Username}{Messages.DescribeFallbackField()}{AllowFallback}";
            default:
                return $"{Messages.DescribeHttpPrefix()}{Host}:{Port}:{Username}{Messages.DescribeFallbackField()}{AllowFallback}";
        }
    }

    private static async Task<IPAddress[]> ResolveAddressesAsync(string host, AddressFamily family, CancellationToken ct)
    {
        // A literal address never goes to DNS. A literal of the other family yields an empty
        // array, which is what lets the fallback helpers switch families.
        if (IPAddress.TryParse(host, out var literal))
            return literal.AddressFamily == family ? new[] { literal } : Array.Empty<IPAddress>();

        try
        {
            return (await Dns.GetHostAddressesAsync(host, ct))
                .Where(a => a.AddressFamily == family)
                .ToArray();
        }
        catch
        {
            return Array.Empty<IPAddress>();
        }
    }

    /// <summary>
    /// Builds a SOCKS5 CONNECT request: version 5, command 1, a reserved zero, the address type,
    /// the address, then a big-endian port. Parseable hosts are sent as raw IPv4 or IPv6 bytes.
    /// </summary>
    private static byte[] BuildSocks5Addr(string host, int port)
    {
        if (IPAddress.TryParse(host, out var ip))
        {
            var a = ip.GetAddressBytes();
            var atyp = (byte)(a.Length == 4 ? 0x01 : 0x04);
            var buf = new byte[4 + a.Length + 2];
            buf[0] = 0x05; buf[1] = 0x01; buf[3] = atyp;
            Buffer.BlockCopy(a, 0, buf, 4, a.Length);
            buf[4 + a.Length] = (byte)(port >> 8);
            buf[5 + a.Length] = (byte)(port & 0xFF);
            return buf;
        }
        // Other hosts go as a length-prefixed ASCII domain. Example: "example.com":443 gives
        // 4+1+11+2 = 18 bytes, ending 0x01,0xBB.
        var h = Encoding.ASCII.GetBytes(host);
        var buf2 = new byte[4 + 1 + h.Length + 2];
        buf2[0] = 0x05; buf2[1] = 0x01; buf2[3] = 0x03; buf2[4] = (byte)h.Length;
        Buffer.BlockCopy(h, 0, buf2, 5, h.Length);
        buf2[5 + h.Length] = (byte)(port >> 8);
        buf2[6 + h.Length] = (byte)(port & 0xFF);
        return buf2;
    }

    /// <summary>
    /// Reads the one-byte domain length, then that many bytes plus the two port bytes. It returns 0
    /// on success, so the caller reads nothing more, and -1 on EOF.
    /// </summary>
    private static async Task<int> SkipDomainAddressAsync(NetworkStream s, CancellationToken ct)
    {
        var buf = new byte[1];
        if (!await ReadExactAsync(s, buf, ct)) return -1;
        var rest = new byte[buf[0] + 2];
        if (!await ReadExactAsync(s, rest, ct)) return -1;
        return 0;
    }

    /// <summary>
    /// Keeps reading until the buffer is full, because a single ReadAsync may return fewer bytes
    /// than requested. It returns false if the stream ends first.
    /// </summary>
    private static async Task<bool> ReadExactAsync(NetworkStream s, byte[] buf, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(offset), ct);
            if (n == 0) return false;
            offset += n;
        }
        return true;
    }
}
