namespace OrbitVM.Player;

/// <summary>
/// The running instance's device, reached at 127.0.0.1 on the instance's port.
/// </summary>
internal sealed class InstanceSession
{
    private readonly Instance _instance;
    private readonly Action<string> _status;

    public InstanceSession(Instance instance, Action<string> status)
    {
        _instance = instance;
        _status = status;
    }

    public string? Title { get; set; }

    public bool Verbose { get; set; }

    /// <summary>
    /// Tells the emulator to shut down and waits for the answer at most <paramref name="timeoutMs"/>.
    /// </summary>
    public async Task ShutdownAsync(int timeoutMs)
    {
        var name = Title ?? _instance.Name;
        var arguments = new[] { "-s", "127.0.0.1:" + _instance.Port, "emu", "kill" };
        if (Verbose)
            _status(name + ": " + _instance.ExecutablePath + " " + string.Join(" ", arguments));
        var (exitCode, _, error) = await new ProcessRunner(_instance.ExecutablePath).RunAsync(arguments, timeoutMs, CancellationToken.None);
        _status(exitCode == 0 ? name + " shut down" : name + " shutdown failed: " + error.Trim());
    }
}
