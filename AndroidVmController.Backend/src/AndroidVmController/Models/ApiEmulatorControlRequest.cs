namespace AndroidVmController.Models;

public sealed class ApiEmulatorControlRequest
{
    public string Path { get; set; } = string.Empty;
}
