namespace AndroidVmController.Models;

public sealed class FrontendEmulatorDevice
{
    public string Provider { get; set; } = string.Empty;
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool Running { get; set; }
    public string Group { get; set; } = string.Empty;
}
