namespace AndroidVmController.Models;

/// <summary>
/// A device's stored spoof state; DeviceRepository reads it back from JSON as a whole.
/// </summary>
public sealed class SpoofStatus
{
}
