using AndroidVmController.Models;
using AndroidVmController.Services;
using Data;
using DeviceProfiles;

namespace Backend.Tests.Library;

[Collection("adb stand-in")]
public sealed class AdbCommandServiceTests : IDisposable
{
    private readonly AdbStandIn _adb = new();
    private readonly AdbCommandService _service;

    public AdbCommandServiceTests()
    {
        _service = new AdbCommandService(_adb.Settings, new CommandRunner());
    }

    [Fact]
    public async Task DevicesConnectAndShellReachTheConnectedDevice()
    {
        var devices = await _service.ExecuteCommandLine(null, " " + Messages.DevicesCommand.ToLowerInvariant());
        var connect = await _service.ExecuteCommandLine(null, Messages.ConnectCommandPrefix + " 127.0.0.1:5556");
        var shell = await _service.ExecuteCommandLine("127.0.0.1:5556", Messages.ShellCommandPrefix + " echo hi > f; cat f");

        Assert.Contains($"emulator-5554{Messages.DeviceStateSeparator}online", devices.StandardOutput);
        Assert.Equal(Messages.ConnectedPrefix + "127.0.0.1:5556", connect.StandardOutput);
        Assert.Equal("hi" + Environment.NewLine, shell.StandardOutput);
        Assert.True(File.Exists(Path.Combine(_adb.Folder, "device", "f")));
    }

    [Fact]
    public async Task InstallAndPullCopyFilesEachWay()
    {
        string apk = Path.Combine(_adb.Folder, "my app.apk");
        File.WriteAllText(apk, "apk");
        Directory.CreateDirectory(Path.Combine(_adb.Folder, "device", "sdcard"));
        File.WriteAllText(Path.Combine(_adb.Folder, "device", "sdcard", "a.txt"), "remote");
        string local = Path.Combine(_adb.Folder, "out dir", "b.txt");

        var install = await _service.ExecuteCommandLine(null, $"{Messages.InstallCommandPrefix} \"{apk}\"");
        var pull = await _service.ExecuteCommandLine(null, $"{Messages.PullCommandPrefix} /sdcard/a.txt \"{local}\"");

        Assert.True(install.Success, install.StandardError);
        Assert.Equal("apk", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_adb.Folder, "device", "data", "app")))));
        Assert.True(pull.Success, pull.StandardError);
        Assert.Equal("remote", File.ReadAllText(local));
    }

    [Fact]
    public async Task ForwardIsListedUntilRemoved()
    {
        var forward = await _service.ExecuteCommandLine(null, $"{Messages.ForwardCommandPrefix} {Messages.ShortPortPrefix}5000 {Messages.ShortPortPrefix}6000");
        var listed = await _service.ExecuteCommandLine(null, Messages.ForwardListCommand);
        var removed = await _service.ExecuteCommandLine(null, Messages.RemoveForwardCommandPrefix + " 5000");
        var after = await _service.ExecuteCommandLine(null, Messages.ForwardListCommand);

        Assert.True(forward.Success, forward.StandardError);
        Assert.Equal("emulator-5554 => tcp:5000 => tcp:6000", listed.StandardOutput);
        Assert.True(removed.Success, removed.StandardError);
        Assert.Equal(0, after.ExitCode);
        Assert.Equal(string.Empty, after.StandardOutput);
    }

    [Fact]
    public async Task RootRequestsRestartOnTheDevice()
    {
        var result = await _service.ExecuteCommandLine(null, Messages.RootCommand);

        Assert.Equal(Messages.RootRestartRequestedPrefix + "emulator-5554" + Environment.NewLine, result.StandardOutput);
        Assert.True(File.Exists(Path.Combine(_adb.Folder, "root")));
    }

    [Fact]
    public async Task UnmatchedLinesGoToAdbAsTheyAre()
    {
        var raw = await _service.ExecuteCommandLine(null, " get-state ");
        var shortPull = await _service.ExecuteCommandLine(null, Messages.PullCommandPrefix + " /sdcard/a.txt");
        var empty = await _service.ExecuteCommandLine(null, "  ");

        Assert.Equal("device", raw.StandardOutput.Trim());
        Assert.Equal(1, shortPull.ExitCode);
        Assert.Equal(Messages.PullCommandPrefix + " /sdcard/a.txt", File.ReadLines(_adb.CallsLog).Last());
        Assert.Equal(Messages.EmptyCommandLine, empty.StandardError);
    }

    [Theory]
    [InlineData(0, 6000)]
    [InlineData(5000, 65536)]
    public async Task ForwardPortsOutOfRangeAreRefusedBeforeAdbRuns(int hostPort, int devicePort)
    {
        var result = await _service.ForwardPortAsync(null, hostPort, devicePort);

        Assert.Equal(Messages.PortsOutOfRange, result.StandardError);
        Assert.False(File.Exists(_adb.CallsLog));
    }

    [Fact]
    public async Task RunCommandsConnectsEachDistinctPartAndKeepsAFailure()
    {
        var result = await _service.RunCommandsAsync(["bad", "127.0.0.1:5557", " ", "127.0.0.1:5557"]);
        var none = await _service.RunCommandsAsync([]);

        Assert.Equal(-1, result.ExitCode);
        Assert.Equal(2, result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Single(File.ReadLines(_adb.CallsLog), line => line.StartsWith("connect"));
        Assert.Equal(Messages.DeviceCommandCompleted, none.StandardOutput);
    }

    [Fact]
    public async Task BridgeCallThatHangsEndsAtTheTimeout()
    {
        string adb = Path.Combine(_adb.Folder, "hanging-adb");
        File.WriteAllText(adb, $"#!/bin/sh\necho $$ > '{adb}.pid'\nexec sleep 20\n");
        File.SetUnixFileMode(adb, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var settings = new AppSettings { AdbPath = adb };
        settings.AdbBridge.CommandTimeoutMs = 1000;

        var result = await new AdbCommandService(settings, new CommandRunner()).ConnectAsync("127.0.0.1:5556").WaitAsync(TimeSpan.FromSeconds(30));
        System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(adb + ".pid"))).Kill();

        Assert.Equal((-1, Messages.CommandTimedOut), (result.ExitCode, result.StandardError));
    }

    [Fact]
    public async Task ListDevicesGivesNoneWhenAdbCannotStart()
    {
        var service = new AdbCommandService(new AppSettings { AdbPath = Path.Combine(_adb.Folder, "missing-adb") }, new CommandRunner());

        Assert.Empty(await service.ListDevicesAsync());
    }

    public void Dispose()
    {
        _adb.Dispose();
    }
}
