using AndroidVmController.Services;
using Data;
using DeviceProfiles;

namespace Backend.Tests.Library;

/// <summary>
/// AdbStandIn sets a process-wide variable, so the classes using it share one collection and never
/// run in parallel.
/// </summary>
[Collection("adb stand-in")]
public sealed class TunnelControllerTests : IDisposable
{
    private readonly AdbStandIn _adb = new();
    private readonly TunnelController _controller;

    public TunnelControllerTests()
    {
        _controller = new TunnelController(_adb.Settings, new CommandRunner());
    }

    [Theory]
    [InlineData("emulator-5554;reboot", "127.0.0.1", true)]
    [InlineData("emulator-5554", "127.0.0.1 x", false)]
    public async Task UnsafeSerialOrHostIsRefusedBeforeAdbRuns(string serial, string host, bool serialRefused)
    {
        string result = await _controller.StartTunnelAsync(serial, host, 1080, "", "");

        Assert.Equal(serialRefused ? Messages.fpv() : Messages.fpw(), result);
        // No call log means adb never ran, so the check comes before any adb call.
        Assert.False(File.Exists(_adb.CallsLog));
    }

    [Fact]
    public async Task MissingTun2SocksStopsBeforeAnyPush()
    {
        string result = await _controller.StartTunnelAsync("emulator-5554", "127.0.0.1", 1080, "", "");

        Assert.Equal(Messages.fpx(), result);
        // adb may run for earlier steps, but no logged call contains Messages.fca().
        Assert.DoesNotContain(File.ReadLines(_adb.CallsLog), line => line.Contains(Messages.fca()));
    }

    public void Dispose()
    {
        _adb.Dispose();
    }
}
