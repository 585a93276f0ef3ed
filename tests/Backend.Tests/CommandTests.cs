using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Backend.Tests;

public class CommandTests
{
    [Theory]
    [InlineData("")]
    [InlineData("no-such-command")]
    public void MissingOrUnknownCommandPrintsErrorAndExits1(string command)
    {
        using var backend = new BackendRun();

        var (exitCode, json) = backend.Run(command.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(1, exitCode);
        Assert.False(string.IsNullOrEmpty((string?)json["error"]));
    }

    [Fact]
    public void HandlerExceptionPrintsErrorWithTypeAndExits1()
    {
        using var backend = new BackendRun();

        var (exitCode, json) = backend.Run("mumu", "--index", "x", "--action", "launch");

        Assert.Equal(1, exitCode);
        Assert.Equal("FormatException", (string?)json["type"]);
    }

    [Fact]
    public void OptionsIgnoreCaseAndTakeBareFlags()
    {
        using var backend = new BackendRun();
        string target = Path.Combine(backend.Folder, "catalog.json");

        var (exitCode, _) = backend.Run("CATALOG", "--verbose", "--Catalog", target);

        Assert.Equal(0, exitCode);
        Assert.True(File.Exists(target));
    }

    [Fact]
    public void SettingsSaveStoresThenPrintsWithDefaults()
    {
        using var backend = new BackendRun();

        backend.Run("settings", "--save", """{"adbPath":"/opt/adb","batchActions":{"lockGolden":false}}""");
        var (exitCode, json) = backend.Run("settings");

        Assert.Equal(0, exitCode);
        Assert.Equal("/opt/adb", (string?)json["adbPath"]);
        Assert.False((bool)json["batchActions"]!["lockGolden"]!);
        Assert.False(string.IsNullOrEmpty((string?)json["ldConsolePath"]));
    }

    [Fact]
    public void CheckProxiesReportsEachProfile()
    {
        using var backend = new BackendRun();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var (_, json) = backend.Run("check-proxies", "--proxies", $$"""[{"id":"a","host":"127.0.0.1","port":{{port}}},{"id":"b","host":" ","port":80}]""");

        Assert.Equal("失效", (string?)json[0]!["checkStatus"]);
        Assert.Equal("请填写代理地址和端口", (string?)json[1]!["checkError"]);
    }

    [Fact]
    public void ServeListensForEachVmWithAProxyUntilInputCloses()
    {
        using var backend = new BackendRun(settings => settings["Proxies"] = JsonNode.Parse(
            """[{"Protocol":"socks5","Host":"127.0.0.1","Port":1,"AssignedDeviceKeys":["ldplayer:0"]}]"""));
        using var serve = backend.Start("serve");

        JsonNode listeners = JsonNode.Parse(serve.StandardOutput.ReadLine()!)!;
        using (var client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, 31080);
        }

        serve.StandardInput.Close();
        Assert.True(serve.WaitForExit(10000));
        Assert.Equal(31080, (int)listeners[0]!["port"]!);
        Assert.Equal(0, serve.ExitCode);
    }

    [Fact]
    public void MuMuRunsControlThroughTheManager()
    {
        using var backend = new BackendRun(settings => settings["LdConsolePath"] = BackendRun.StubPath("MuMuManager"));

        var (_, json) = backend.Run("mumu", "--index", "2", "--action", "launch");

        Assert.True((bool)json["success"]!);
        Assert.True(File.Exists(Path.Combine(backend.Folder, "mumu", "running", "2")));
    }

    [Fact]
    public void ListShowsTheConsoleVms()
    {
        using var backend = new BackendRun();

        var (_, json) = backend.Run("list");

        JsonNode vm = json["devices"]![0]!;
        Assert.Equal("LDPlayer", (string?)vm["name"]);
        Assert.Equal("emulator-5554", (string?)vm["serial"]);
        Assert.Null(json["sync"]);
    }

    [Fact]
    public void DeviceCommandLaunchesTheVmThenRunsTheLine()
    {
        using var backend = new BackendRun();

        var (_, json) = backend.Run("fha", "--command", "shell echo ready", "--index", "0");

        Assert.Equal("ready", ((string?)json["stdout"])?.Trim());
        Assert.True(File.Exists(backend.ConsoleState("running/0")));
    }

    [Fact]
    public void DbWhenDisabledOrUnreachable()
    {
        using var disabled = new BackendRun();
        using var unreachable = new BackendRun(settings => settings["Database"] = new JsonObject
        {
            ["Enabled"] = true,
            ["ConnectionString"] = "Host=127.0.0.1;Port=1;Username=postgres"
        });

        Assert.True((bool)disabled.Run("db", "--action", "init").Json["success"]!);
        Assert.True((bool)disabled.Run("db", "--action", "event", "--name", "e", "--payload", "{}").Json["success"]!);
        Assert.Equal(-1, (int)unreachable.Run("db", "--action", "init").Json["exitCode"]!);
        Assert.Equal(-1, (int)unreachable.Run("db", "--action", "event", "--name", "e", "--payload", "{}").Json["exitCode"]!);
        Assert.Empty(unreachable.Run("db", "--action", "kv").Json.AsObject());
    }

    [Fact]
    public void GenerateStoresOneCatalogProfilePerIndex()
    {
        using var backend = new BackendRun();
        JsonNode catalog = backend.Run("catalog").Json;

        var (_, json) = backend.Run("generate", "--index", "1,2");

        Assert.Equal(2, json.AsArray().Count);
        JsonNode stored = JsonNode.Parse(File.ReadAllText(Path.Combine(backend.ConfigDir, "spoof-2.json")))!;
        Assert.Equal((string?)catalog[2 % catalog.AsArray().Count]!["model"], (string?)stored["model"]);
        Assert.Equal(2, (int)stored["index"]!);
    }

    [Fact]
    public void CatalogWritesTheShippedFile()
    {
        using var backend = new BackendRun();
        string target = Path.Combine(backend.Folder, "out.json");

        backend.Run("catalog", "--catalog", target);

        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "device-catalog.json")), File.ReadAllText(target));
    }
}
