using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AndroidVmController.Models;
using DeviceProfiles;

namespace Backend.Tests.Library;

public class ProxyListenerTests
{
    /// <summary>
    /// One echo server for the whole class, copying back whatever it reads.
    /// </summary>
    private static readonly int Echo = Loopback.Serve(s => s.CopyToAsync(s));

    /// <summary>
    /// A direct endpoint; with bound, one bound to 127.0.0.1 that tries IPv6 before IPv4.
    /// </summary>
    private static int OpenDirect(bool bound = false)
    {
        // ProxyListener is static and its listeners stay open unless stopped, so each test opens
        // its own free port.
        int port = Loopback.FreePort();
        ProxyListener.Open(port, bound ? ProxyEndpoint.FromAddress(IPAddress.Loopback) : ProxyEndpoint.CreateDirect());
        return port;
    }

    private static async Task<string> EchoAsync(Stream stream)
    {
        await stream.WriteAsync("ping"u8.ToArray());
        return Encoding.ASCII.GetString(await Loopback.ReadAsync(stream, 4));
    }

    /// <summary>
    /// Sends the no-auth greeting and a request for 127.0.0.1:targetPort; the reply's status is byte 3.
    /// </summary>
    private static async Task<(NetworkStream Stream, byte[] Reply)> Socks5Async(int port, byte command, int targetPort)
    {
        NetworkStream stream = await Loopback.ConnectAsync(port);
        await stream.WriteAsync(new byte[] { 5, 1, 0, 5, command, 0, 1, 127, 0, 0, 1, (byte)(targetPort >> 8), (byte)targetPort });
        // 12 bytes: the 2-byte method reply, then a 10-byte reply carrying an IPv4 bound address.
        return (stream, await Loopback.ReadAsync(stream, 12));
    }

    private static async Task<string> SendAsync(Stream stream, string request)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        return await Loopback.ReadHeadAsync(stream);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task HttpConnectTunnelsDirectlyToTheTarget(bool bound)
    {
        using NetworkStream stream = await Loopback.ConnectAsync(OpenDirect(bound));

        // A 200 reply means the tunnel is open, and the echo then has to pass through it.
        Assert.StartsWith("HTTP/1.1 200", await SendAsync(stream, $"CONNECT 127.0.0.1:{Echo} HTTP/1.1\r\n\r\n"));
        Assert.Equal("ping", await EchoAsync(stream));
    }

    [Fact]
    public async Task AbsoluteFormRequestReachesTheTargetInOriginForm()
    {
        var seen = new TaskCompletionSource<string>();
        // A keep-alive origin: it answers requests on the connection until one asks it to close.
        int web = Loopback.Serve(async s =>
        {
            string head;
            do
            {
                head = await Loopback.ReadHeadAsync(s);
                seen.TrySetResult(head);
                await s.WriteAsync("HTTP/1.1 204 No Content\r\n\r\n"u8.ToArray());
            }
            while (!head.Contains("Connection: close"));
        });
        using NetworkStream stream = await Loopback.ConnectAsync(OpenDirect());

        // The absolute-form URL with keep-alive must reach the origin rewritten to origin form,
        // with the connection forced to close.
        string answer = await SendAsync(stream, $"GET http://127.0.0.1:{web}/a?b=1 HTTP/1.1\r\nHost: x\r\nConnection: keep-alive\r\n\r\n");

        Assert.StartsWith("HTTP/1.1 204", answer);
        // An exact match, so the path alone, Connection: close, and its place before Host are all
        // fixed.
        Assert.Equal("GET /a?b=1 HTTP/1.1\r\nConnection: close\r\nHost: x\r\n\r\n", await seen.Task);
        // The connection ends with this request, so a later one cannot reach this origin on it.
        Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Socks5ConnectRunsThroughASocks5Upstream()
    {
        // The upstream is a second direct listener, so the request is chained through it; the
        // username is given without a password.
        int upstream = OpenDirect();
        int port = Loopback.FreePort();
        ProxyListener.Open(port, ProxyEndpoint.FromProfile(new ProxyProfile { Protocol = "socks5", Host = "127.0.0.1", Port = upstream, Username = "u" }));

        var (stream, reply) = await Socks5Async(port, 1, Echo);

        // Method reply 5,0 (no authentication), then request reply 5,0 (success).
        Assert.Equal(new byte[] { 5, 0, 5, 0 }, reply[..4]);
        Assert.Equal("ping", await EchoAsync(stream));
        stream.Dispose();
    }

    [Fact]
    public async Task HttpConnectUpstreamGetsTheCredentials()
    {
        var head = new TaskCompletionSource<string>();
        int upstream = Loopback.Serve(async s =>
        {
            head.TrySetResult(await Loopback.ReadHeadAsync(s));
            await s.WriteAsync("HTTP/1.1 200 OK\r\n\r\n"u8.ToArray());
            await s.CopyToAsync(s);
        });
        int port = Loopback.FreePort();
        ProxyListener.Open(port, ProxyEndpoint.FromProfile(new ProxyProfile { Protocol = "http", Host = "127.0.0.1", Port = upstream, Username = "u", Password = "p" }));

        var (stream, reply) = await Socks5Async(port, 1, 9);

        Assert.Equal(0, reply[3]);
        Assert.Equal("ping", await EchoAsync(stream));
        // The Basic value is the Base64 of the profile's u:p.
        Assert.Equal("CONNECT 127.0.0.1:9 HTTP/1.1\r\nHost: 127.0.0.1:9\r\nProxy-Authorization: Basic dTpw\r\n\r\n", await head.Task);
        stream.Dispose();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UdpAssociateRelaysDatagramsThroughTheEndpoint(bool bound)
    {
        using var target = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            UdpReceiveResult received = await target.ReceiveAsync();
            await target.SendAsync(received.Buffer, received.RemoteEndPoint);
        });
        int targetPort = ((IPEndPoint)target.Client.LocalEndPoint!).Port;
        // Command 3 asks for a UDP relay; bytes 10 and 11 of the reply hold the relay port, high
        // byte first.
        var (stream, reply) = await Socks5Async(OpenDirect(bound), 3, 0);
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // SOCKS5 UDP header: two reserved bytes, fragment 0, IPv4 type, then the target address
        // and port, followed by the payload.
        byte[] packet = [0, 0, 0, 1, 127, 0, 0, 1, (byte)(targetPort >> 8), (byte)targetPort, .. "ping"u8];

        await client.SendAsync(packet, new IPEndPoint(IPAddress.Loopback, reply[10] << 8 | reply[11]));
        UdpReceiveResult answer = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));

        // The relay wraps the echoed datagram in the same header, so the whole packet comes back
        // unchanged.
        Assert.Equal(packet, answer.Buffer);
        stream.Dispose();
    }

    [Fact]
    public async Task FailuresAnswerWithErrorReplies()
    {
        int port = OpenDirect();
        int closed = Loopback.FreePort();

        using (NetworkStream stream = await Loopback.ConnectAsync(port))
        {
            // A refused upstream connect is answered with HTTP 502.
            Assert.StartsWith("HTTP/1.1 502", await SendAsync(stream, $"CONNECT 127.0.0.1:{closed} HTTP/1.1\r\n\r\n"));
        }
        // SOCKS5 status 4 (host unreachable) for the closed port, and 7 (command not supported)
        // for command 2, BIND.
        Assert.Equal(4, (await Socks5Async(port, 1, closed)).Reply[3]);
        Assert.Equal(7, (await Socks5Async(port, 2, Echo)).Reply[3]);
        // The listener takes 127.0.0.1 alone, so no other address of the machine reaches it.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Parse("127.0.0.2"), port));
    }

    [Fact]
    public async Task StopExceptKeepsTheNamedPortsAndSnapshotListsThem()
    {
        int stopped = OpenDirect();
        int kept = OpenDirect();
        // Opening the port again with CreateDirect(false) leaves one entry for it, which the
        // snapshot shows as direct:local-dns.
        ProxyListener.Open(kept, ProxyEndpoint.CreateDirect(false));

        ProxyListener.StopExcept(new HashSet<int> { kept });
        string snapshot = JsonSerializer.Serialize(ProxyListener.Snapshot());
        ProxyListener.Stop(kept);

        // Only the kept port remains, serialized with camel-case names and an empty interface.
        Assert.Equal($"[{{\"port\":{kept},\"iface\":\"\",\"firewall\":\"direct:local-dns\"}}]", snapshot);
        Assert.Empty(ProxyListener.Snapshot());
        // The stopped port no longer accepts connections.
        await Assert.ThrowsAnyAsync<SocketException>(() => Loopback.ConnectAsync(stopped));
    }
}
