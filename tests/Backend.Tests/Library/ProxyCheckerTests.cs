using System.Net;
using System.Text;
using AndroidVmController.Models;
using AndroidVmController.Services;
using Data;
using DeviceProfiles;

namespace Backend.Tests.Library;

public sealed class ProxyCheckerTests : IDisposable
{
    /// <summary>
    /// HttpClient.DefaultProxy is process-wide. It is saved here and restored in Dispose so other
    /// tests are not redirected.
    /// </summary>
    private readonly IWebProxy _defaultProxy = HttpClient.DefaultProxy;

    // The geo lookup names an outside host: the default proxy sends it to this loopback stand-in instead.
    public ProxyCheckerTests()
    {
        int geo = Loopback.Serve(async s =>
        {
            await Loopback.ReadHeadAsync(s);
            // No Content-Length is sent, so Connection: close makes the end of the body the
            // closing of the socket.
            await s.WriteAsync("HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n{\"status\":\"success\",\"countryCode\":\"TW\",\"query\":\"127.0.0.9\"}"u8.ToArray());
        });
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{geo}");
    }

    public void Dispose() => HttpClient.DefaultProxy = _defaultProxy;

    [Fact]
    public async Task ReachablePortIsUpWithItsGeoAndClosedPortFails()
    {
        var checker = new ProxyChecker();

        ProxyCheckResult up = await checker.CheckAsync(new ProxyProfile { Host = "127.0.0.1", Port = Loopback.Serve(_ => Task.CompletedTask) });
        // FreePort leaves no listener on the port, so the connect is refused.
        ProxyCheckResult down = await checker.CheckAsync(new ProxyProfile { Host = "127.0.0.1", Port = Loopback.FreePort() });

        Assert.Equal(("正常", "127.0.0.9", ProxyCheckResult.TaipeiTimeZone), (up.CheckStatus, up.Ip, up.TimeZone));
        Assert.Equal("失效", down.CheckStatus);
        Assert.NotEmpty(down.CheckError);
    }

    [Fact]
    public async Task BadPortIsOfflineWithAnId()
    {
        // 70000 is above 65535, so it is refused before any connect. The profile still gets an Id,
        // and the result carries the same Id.
        var proxy = new ProxyProfile { Host = "127.0.0.1", Port = 70000 };

        ProxyCheckResult result = await new ProxyChecker().CheckAsync(proxy);

        Assert.Equal((Messages.esk(), "请填写代理地址和端口"), (result.CheckStatus, result.CheckError));
        Assert.NotEmpty(proxy.Id);
        Assert.Equal(proxy.Id, result.Id);
    }

    [Fact]
    public async Task HttpsGroupReadsTheExitAddressThroughSocks5()
    {
        var request = new TaskCompletionSource<string>();
        int socks = Loopback.Serve(async s =>
        {
            // Greeting: version 5, one method, no authentication. The 5,0 reply accepts it.
            await Loopback.ReadAsync(s, 3);
            await s.WriteAsync(new byte[] { 5, 0 });
            // 20 bytes: version, connect, reserved, domain type, length 13, the 13 name bytes,
            // then port 80 as 0 and 'P'.
            request.TrySetResult(Encoding.ASCII.GetString(await Loopback.ReadAsync(s, 20)));
            await s.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 80 });
            await Loopback.ReadHeadAsync(s);
            await s.WriteAsync("HTTP/1.1 200 OK\r\n\r\n127.0.0.8"u8.ToArray());
        });
        var proxy = new ProxyProfile { Host = "127.0.0.1", Port = socks, Group = "https", City = "c", Latitude = 1, Longitude = 2 };

        ProxyCheckResult result = await new ProxyChecker().CheckAsync(proxy);

        Assert.Equal(("正常", "127.0.0.8", "c", 1.0), (result.CheckStatus, result.Ip, result.City, result.Latitude));
        Assert.Equal("\u0005\u0001\0\u0003\u000Dapi.ipify.org\0P", await request.Task);
    }

    [Fact]
    public async Task HttpsGroupProxyThatNeverAnswersFails()
    {
        // The server accepts but never replies. The 30-second WaitAsync keeps the test bounded if
        // the checker does not give up by itself.
        int silent = Loopback.Serve(_ => Task.Delay(Timeout.Infinite));

        ProxyCheckResult result = await new ProxyChecker().CheckAsync(new ProxyProfile { Host = "127.0.0.1", Port = silent, Group = "HTTPS" })
            .WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal("失效", result.CheckStatus);
    }
}
