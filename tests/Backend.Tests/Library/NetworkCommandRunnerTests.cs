using System.Net;
using AndroidVmController.Services;
using Data;
using DeviceProfiles;

namespace Backend.Tests.Library;

public sealed class NetworkCommandRunnerTests
{
    private readonly NetworkCommandRunner _runner = new(new CommandRunner());

    [Fact]
    public async Task UnsafeInterfaceNameFailsEveryAddress()
    {
        IPAddress[] addresses = [IPAddress.IPv6Loopback, IPAddress.Parse("fd00::9")];

        // Names containing shell characters such as ; and | are refused, and the result still
        // holds one entry per address.
        var routed = await _runner.RunOnAddressesAsync("lo;reboot", addresses);
        var probed = await _runner.RunOnAddressesWithFallbackAsync("lo|x", addresses);

        Assert.Equal(2, routed.Count);
        Assert.Equal(2, probed.Count);
        // Every refused address carries the no-interface error rather than output from a command.
        Assert.All(routed.Values.Concat(probed.Values), result => Assert.Equal(Messages.NoInterfaceError(), result.StandardError));
    }

    [Fact]
    public async Task LoopbackAddressesNeedNoHelper()
    {
        // The upper-case LO still reaches the loopback case, and ::1 is reported as already routed
        // with exit code 0.
        var routed = await _runner.RunOnAddressAsync("LO", IPAddress.IPv6Loopback);
        // An IPv4 address that lo does not hold: one it holds reads PrefixOrigin, which Linux lacks.
        var probed = await _runner.RunOnAddressesWithFallbackAsync("lo", [IPAddress.Parse("127.0.0.2")]);

        Assert.Equal(0, routed.ExitCode);
        Assert.Equal(Messages.AlreadyRoutedPrefix() + "::1", routed.StandardOutput);
        Assert.Equal(Messages.NoIpv6AddressPrefix() + "127.0.0.2", probed["127.0.0.2"].StandardOutput);
    }

    [Fact]
    public void KnownFailureMarkersMatchEitherStreamIgnoringCase()
    {
        // Upper-casing the marker shows the match ignores case; the next two lines check standard
        // output and standard error.
        string marker = Messages.KnownFailureMarker3().ToUpperInvariant();

        Assert.True(NetworkCommandRunner.HasKnownFailure(new CommandResult(1, "x " + marker, "")));
        Assert.True(NetworkCommandRunner.HasKnownFailure(new CommandResult(1, "", marker + " y")));
        Assert.False(NetworkCommandRunner.HasKnownFailure(new CommandResult(1, "failed", "error")));
    }
}
