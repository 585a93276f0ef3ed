using System.Text.RegularExpressions;
using AndroidVmController.Models;

namespace AndroidVmController.Services;

/// <summary>
/// Drives the LDPlayer console (settings.LdConsolePath) one subcommand per call.
/// </summary>
public sealed class LdPlayerConsole : IEmulatorController
{
    private static readonly Regex DefaultNamePattern = new(@"^LDPlayer(-\d+)?$", RegexOptions.CultureInvariant);

    private readonly AppSettings _settings;
    private readonly CommandRunner _runner;

    public LdPlayerConsole(AppSettings settings, CommandRunner runner)
    {
        _settings = settings;
        _runner = runner;
    }

    /// <summary>
    /// True for the names LDPlayer gives new VMs: "LDPlayer" and "LDPlayer-N".
    /// </summary>
    public static bool IsDefaultName(string name) => DefaultNamePattern.IsMatch(name);

    /// <summary>
    /// Reads "list2": one line per VM, "index,title,top window,bound window,android started,pid,vbox pid".
    /// </summary>
    public async Task<IReadOnlyList<DeviceSpoofProfile>> ListDevices(CancellationToken cancellationToken)
    {
        var result = await RunAsync("list2", cancellationToken);
        if (!result.Success)
        {
            throw new InvalidOperationException(result.StandardError);
        }

        return result.StandardOutput
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(','))
            .Where(fields => fields.Length >= 5 && int.TryParse(fields[0], out _))
            .Select(fields => new DeviceSpoofProfile
            {
                Index = int.Parse(fields[0]),
                Name = fields[1],
                Running = fields[4] == "1"
            })
            .ToList();
    }

    public Task<CommandResult> LaunchByIndex(int index, CancellationToken cancellationToken)
        => RunAsync($"launch --index {index}", cancellationToken);

    /// <summary>
    /// Makes a new VM with the given name ("add --name").
    /// </summary>
    public Task<CommandResult> CreateByName(string name, CancellationToken cancellationToken)
        => RunAsync($"add --name \"{name}\"", cancellationToken);

    public async Task<bool> IsRunningByIndex(int index, CancellationToken cancellationToken)
        => (await RunAsync($"isrunning --index {index}", cancellationToken)).StandardOutput.Trim() == "running";

    public Task<CommandResult> DeleteByIndex(int index, CancellationToken cancellationToken)
        => RunAsync($"remove --index {index}", cancellationToken);

    /// <summary>
    /// Restores a backup file into the VM ("restore").
    /// </summary>
    public Task<CommandResult> RestoreByIndex(int index, string file, CancellationToken cancellationToken)
        => RunAsync($"restore --index {index} --file \"{file}\"", cancellationToken);

    /// <summary>
    /// Renames the VM ("rename --title").
    /// </summary>
    public Task<CommandResult> RenameByIndex(int index, string title, CancellationToken cancellationToken)
        => RunAsync($"rename --index {index} --title \"{title}\"", cancellationToken);

    private Task<CommandResult> RunAsync(string arguments, CancellationToken cancellationToken)
        => _runner.RunAsync(_settings.LdConsolePath, arguments, cancellationToken);
}
