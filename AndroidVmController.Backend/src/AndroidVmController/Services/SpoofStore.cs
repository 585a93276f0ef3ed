using AndroidVmController.Models;

namespace AndroidVmController.Services;

/// <summary>
/// Keeps each VM's generated device profile as JSON in the VM config folder.
/// </summary>
public sealed class SpoofStore
{
    private readonly AppSettings _settings;

    public SpoofStore(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Empty when no config folder is set.
    /// </summary>
    public string GetDeviceProfilePath(int index)
    {
        return string.IsNullOrWhiteSpace(_settings.LdVmsConfigDir)
            ? string.Empty
            : Path.Combine(_settings.LdVmsConfigDir, $"spoof-{index}.json");
    }
}
