using Data;

namespace AndroidVmController.Models;

/// <summary>
/// Names an imported VM: the base name, numbered after the VMs that already carry it.
/// </summary>
public sealed class RenameRule
{
    public string BaseName { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;

    /// <summary>
    /// True for the base name itself and for the numbered names this rule gives (base, separator, number).
    /// </summary>
    public bool MatchesBaseName(DeviceSpoofProfile device)
    {
        var label = device.Name;
        if (string.Equals(label, BaseName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var prefix = BaseName + Messages.feg();
        return label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(label[prefix.Length..], out _);
    }

    public bool MatchesNewName(DeviceSpoofProfile device)
    {
        return string.Equals(device.Name, NewName, StringComparison.OrdinalIgnoreCase);
    }
}
