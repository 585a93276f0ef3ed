using AndroidVmController.Models;

namespace AndroidVmController.Services;

public sealed class EmulatorFactory
{
    public IEmulatorController CreateEmulator(AppSettings settings)
    {
        return new LdPlayerConsole(settings, new CommandRunner());
    }
}
