using AndroidVmController.Models;
using Data;
using DeviceProfiles;

namespace Backend.Tests.Library;

public class ProxyRoutingTests
{
    private static string Key(string provider, int index) => ProxyRouting.BuildInstanceKey(provider, index);

    [Fact]
    public void InstanceKeysNormalizeToProviderAndIndex()
    {
        // Provider names are normalized ignoring case, and a blank provider gets the same key as
        // Messages.eik().
        Assert.Equal(Key(Messages.eik(), 3), Key(Messages.eij().ToUpper(), 3));
        Assert.Equal(Key(Messages.eik(), 3), Key(" ", 3));
        // Parts are trimmed; a three-part key keeps the first and last parts and drops the middle
        // one.
        Assert.Equal(Key("ld", 3), ProxyRouting.NormalizeInstanceKey(" ld : x : 3 "));
        // A bare number is the index, and the number itself becomes the provider.
        Assert.Equal(Key("5", 5), ProxyRouting.NormalizeInstanceKey("5"));
        // Two parts with no numeric index are only trimmed.
        Assert.Equal("ld:x", ProxyRouting.NormalizeInstanceKey(" ld:x "));
        // Only separators and blanks give an empty key.
        Assert.Equal("", ProxyRouting.NormalizeInstanceKey(" : : "));
    }

    [Fact]
    public void FindProfileSkipsExcludedAndHostlessProfilesAndTakesTheFirstMatch()
    {
        ProxyProfile Profile(string status, string host) => new() { Status = status, Host = host, AssignedDeviceKeys = ["ld:1", "LD:x:3"] };
        ProxyProfile first = Profile("", "h");
        // An excluded status (matched ignoring case) and a blank host are skipped; among the rest,
        // the first match wins over the later duplicate.
        ProxyProfile[] proxies = [Profile(Messages.efb().ToUpper(), "h"), Profile("", " "), first, Profile("", "h")];

        Assert.Same(first, ProxyRouting.FindProfileForInstance(proxies, new EmulatorInstance { Provider = "ld", Index = 3 }));
        Assert.Null(ProxyRouting.FindProfileForInstance(proxies, new EmulatorInstance { Provider = "ld", Index = 4 }));
    }

    [Fact]
    public void DeduplicateKeepsEachKeyOnTheFirstProfileOnly()
    {
        var a = new ProxyProfile { AssignedDeviceKeys = ["ld:1", "LD:x:1", " ", "ld:2"] };
        var b = new ProxyProfile { AssignedDeviceKeys = ["ld:2", "ld:3"] };

        List<ProxyProfile> result = ProxyRouting.DeduplicateAssignedKeys([a, b]);

        Assert.Equal([a, b], result);
        // "ld:1" and "LD:x:1" normalize to the same key, so one copy is kept; the blank key is
        // dropped.
        Assert.Equal([Key("ld", 1), Key("ld", 2)], a.AssignedDeviceKeys);
        // "ld:2" stays with a, the first profile holding it.
        Assert.Equal([Key("ld", 3)], b.AssignedDeviceKeys);
    }

    [Fact]
    public void ResolveProxyHostKeepsRealHostsThenTriesGatewayBridgeLoopbackEmulator()
    {
        var bridge = new AdbBridgeSettings();
        string placeholder = $" [{Messages.end()}] ";
        string Resolve(string host, string gateway = "") => ProxyRouting.ResolveProxyHost(new ProxyProfile { Host = host }, bridge, gateway);

        // Bracketed IPv6 addresses and host names are kept, trimmed, whatever the gateway.
        Assert.Equal("[fe80::1]", Resolve(" [fe80::1] ", "gw"));
        Assert.Equal("proxy.lan", Resolve(" proxy.lan ", "gw"));
        // The placeholder resolves in order: the given gateway, then (with the router on) the
        // bridge gateway or else the emulator gateway, else 127.0.0.1.
        Assert.Equal("gw", Resolve(placeholder, " gw "));
        Assert.Equal("127.0.0.1", Resolve(placeholder));
        bridge.VirtualRouterEnabled = true;
        Assert.Equal(ProxyRouting.EmulatorGatewayAddress, Resolve(placeholder));
        bridge.VirtualRouterGateway = " bgw ";
        Assert.Equal("bgw", Resolve(placeholder));
        Assert.Equal("gw", Resolve(placeholder, "gw"));
    }
}
