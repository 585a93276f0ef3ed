using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Backend.Tests.Library;

/// <summary>
/// Servers and free ports on 127.0.0.1 for the proxy tests.
/// </summary>
internal static class Loopback
{
    /// <summary>
    /// Runs the handler on each accepted connection and closes the connection after it.
    /// </summary>
    public static int Serve(Func<NetworkStream, Task> handle)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await handle(client.GetStream()); } catch { }
                    }
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<NetworkStream> ConnectAsync(int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        return client.GetStream();
    }

    public static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return buffer;
    }

    /// <summary>
    /// Reads up to and including the blank line that ends an HTTP header.
    /// </summary>
    public static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            head.Append((char)(await ReadAsync(stream, 1))[0]);
        }
        return head.ToString();
    }
}
