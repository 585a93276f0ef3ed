using AndroidVmController.Models;

namespace AndroidVmController.Services;

public interface IEmulatorController
{
    Task<IReadOnlyList<DeviceSpoofProfile>> ListDevices(CancellationToken cancellationToken);

    Task<CommandResult> LaunchByIndex(int index, CancellationToken cancellationToken);
}
