namespace AndroidVmController.Models;

/// <summary>
/// One VM as the emulator console lists it, and the device identity that generate gives it.
/// </summary>
public sealed class DeviceSpoofProfile
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Running { get; set; }
    public string Brand { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Device { get; set; } = string.Empty;
}
