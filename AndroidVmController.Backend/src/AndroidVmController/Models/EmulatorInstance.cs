namespace AndroidVmController.Models;

public sealed class EmulatorInstance
{
    public string Provider { get; set; } = string.Empty;
    public int Index { get; set; }
}
