namespace AndroidVmController.Models;

public sealed class BatchActionSettings
{
    /// <summary>
    /// Keeps the VMs that still carry an emulator-given default name out of batch deletes.
    /// </summary>
    public bool LockGolden { get; set; } = true;
}
