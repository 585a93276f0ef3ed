/*
 * Works out which host a proxy profile should point at and builds the device keys that tie proxy
 * profiles to emulator instances. ResolveProxyHost picks a host from the profile, a detected
 * gateway or the bridge settings, and WithResolvedHost wraps the result in a profile. Assigned
 * keys are passed through NormalizeInstanceKey so they compare equal to the key built from an
 * instance's provider and index. FindProfileForInstance, MatchesInstanceKey and
 * DeduplicateAssignedKeys all match on that normalized form, ignoring case.
 */
using AndroidVmController.Models;
using Data;

namespace DeviceProfiles;

public static class ProxyRouting
{
    public const string PrimaryGatewayAddress = "192.168.250.1";
    public const string EmulatorGatewayAddress = "10.0.2.2";

    public static bool IsPlaceholderHost(string value)
    {
        var normalized = value.Trim().Trim('[', ']');
        return normalized == Messages.end() ||
               normalized == Messages.esl() ||
               normalized == Messages.esm() ||
               normalized == Messages.esn() ||
               normalized == Messages.eso();
    }

    /// <summary>
    /// Fallback order is a configured IPv6 literal, then any host that is not a placeholder, then
    /// the detected gateway, then the bridge's router gateway, then loopback when the virtual
    /// router is off, and otherwise the emulator gateway.
    /// </summary>
    public static string ResolveProxyHost(ProxyProfile profile, AdbBridgeSettings bridge, string detectedGateway)
    {
        var host = (profile.Host ?? string.Empty).Trim();
        var normalized = host.Trim('[', ']');

        // Respect IPv6 literal in configured profile
        if (normalized.IndexOf(':') >= 0 && !normalized.Contains('.'))
        {
            return host;
        }

        if (!IsPlaceholderHost(host))
        {
            return host;
        }

        if (!string.IsNullOrWhiteSpace(detectedGateway))
        {
            return detectedGateway.Trim();
        }

        if (!string.IsNullOrWhiteSpace(bridge.VirtualRouterGateway))
        {
            return bridge.VirtualRouterGateway.Trim();
        }

        // For NAT / IP Proxy cases, prefer 127.0.0.1
        if (!bridge.VirtualRouterEnabled)
        {
            return "127.0.0.1";
        }

        return EmulatorGatewayAddress;
    }

    /// <summary>
    /// Returns the same instance when the resolved host equals the current one ignoring case;
    /// otherwise it returns a new profile that takes every other property from the original.
    /// </summary>
    public static ProxyProfile WithResolvedHost(ProxyProfile profile, AdbBridgeSettings bridge, string detectedGateway)
    {
        var resolvedHost = ResolveProxyHost(profile, bridge, detectedGateway);
        if (string.Equals(resolvedHost, profile.Host, StringComparison.OrdinalIgnoreCase))
        {
            return profile;
        }

        return new ProxyProfile
        {
            Id = profile.Id,
            Name = profile.Name,
            Protocol = profile.Protocol,
            Host = resolvedHost,
            Port = profile.Port,
            Username = profile.Username,
            Password = profile.Password,
            Group = profile.Group,
            Status = profile.Status,
            MaxSharedDevices = profile.MaxSharedDevices,
            AssignedDeviceKeys = profile.AssignedDeviceKeys,
            Note = profile.Note,
            LastCheckedAt = profile.LastCheckedAt,
            CheckStatus = profile.CheckStatus,
            Ip = profile.Ip,
            Country = profile.Country,
            Region = profile.Region,
            City = profile.City,
            Isp = profile.Isp,
            LatencyMs = profile.LatencyMs,
            CheckError = profile.CheckError
        };
    }

    /// <summary>
    /// Key is the host part, then the Messages.efx() separator, then the index. The Messages.eij()
    /// provider and a blank provider both map to the Messages.eik() host part.
    /// </summary>
    public static string BuildInstanceKey(string provider, int index)
    {
        var host = string.Equals(provider, Messages.eij(), StringComparison.OrdinalIgnoreCase) ? Messages.eik() : provider;
        if (string.IsNullOrWhiteSpace(host))
        {
            host = Messages.eik();
        }

        return $"{host}{Messages.efx()}{index}";
    }

    /// <summary>
    /// Rebuilds a stored key from its first and last colon-separated parts, so "abc:3" becomes
    /// BuildInstanceKey("abc", 3) and "a:b:7" drops "b". A key whose last part is not an integer is
    /// only trimmed.
    /// </summary>
    public static string NormalizeInstanceKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        var parts = key.Split(':', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return string.Empty;
        }

        var last = parts[^1];
        if (!int.TryParse(last, out var index))
        {
            return key.Trim();
        }

        return BuildInstanceKey(parts[0], index);
    }

    public static string GetInstanceKey(EmulatorInstance instance)
    {
        return BuildInstanceKey(instance.Provider, instance.Index);
    }

    /// <summary>
    /// The first matching proxy in enumeration order wins. Proxies with the Messages.efb() status
    /// or a blank host are never returned.
    /// </summary>
    public static ProxyProfile? FindProfileForInstance(IEnumerable<ProxyProfile> proxies, EmulatorInstance instance)
    {
        var deviceKey = GetInstanceKey(instance);
        foreach (var proxy in proxies)
        {
            if (string.Equals(proxy.Status, Messages.efb(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(proxy.Host))
            {
                continue;
            }

            foreach (var assignedKey in proxy.AssignedDeviceKeys ?? new List<string>())
            {
                var normalizedAssigned = NormalizeInstanceKey(assignedKey);
                if (string.Equals(normalizedAssigned, deviceKey, StringComparison.OrdinalIgnoreCase))
                {
                    return proxy;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Mutates and returns the given profiles. Each key is normalized, blanks and repeats are
    /// dropped, and a key is kept only by the first proxy that claims it. For example, if two
    /// proxies both list "abc:1", only the earlier one keeps it.
    /// </summary>
    public static List<ProxyProfile> DeduplicateAssignedKeys(IEnumerable<ProxyProfile> proxies)
    {
        var seenDeviceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ProxyProfile>();

        foreach (var proxy in proxies)
        {
            // ToList runs per proxy, so seenDeviceKeys.Add records this proxy's keys before the
            // next proxy is filtered. Add returns false for a key already seen, which filters it
            // out.
            var normalizedKeys = (proxy.AssignedDeviceKeys ?? new List<string>())
                .Select(NormalizeInstanceKey)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(seenDeviceKeys.Add)
                .ToList();

            proxy.AssignedDeviceKeys = normalizedKeys;
            result.Add(proxy);
        }

        return result;
    }

    public static bool MatchesInstanceKey(string? assignedKey, EmulatorInstance instance, string? indexToken = null)
    {
        var normalizedAssigned = NormalizeInstanceKey(assignedKey);
        var normalizedInstance = GetInstanceKey(instance);
        return string.Equals(normalizedAssigned, normalizedInstance, StringComparison.OrdinalIgnoreCase);
    }
}
