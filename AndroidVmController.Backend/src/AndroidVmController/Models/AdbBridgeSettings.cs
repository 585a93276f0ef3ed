namespace AndroidVmController.Models;

public sealed class AdbBridgeSettings
{
    public int CommandTimeoutMs { get; set; } = 30000;
    public bool VirtualRouterEnabled { get; set; }
    public string VirtualRouterGateway { get; set; } = string.Empty;
}
