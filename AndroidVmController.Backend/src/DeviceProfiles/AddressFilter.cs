using System.Net;
using System.Net.Sockets;

namespace DeviceProfiles;

public static class AddressFilter
{
    /// <summary>
    /// 10/8, 172.16/12 and 192.168/16.
    /// </summary>
    public static bool IsPrivateIPv4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        return bytes[0] == 10
               || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
               || (bytes[0] == 192 && bytes[1] == 168);
    }

    /// <summary>
    /// Any IPv4 address but loopback (127/8) and link-local (169.254/16).
    /// </summary>
    public static bool IsIpv4GatewayCandidate(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        return bytes[0] != 127 && !(bytes[0] == 169 && bytes[1] == 254);
    }
}
