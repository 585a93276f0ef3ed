using System.Diagnostics;

namespace OrbitVM.Player;

/// <summary>
/// Runs the command that drives the device, one process per call.
/// </summary>
internal sealed class ProcessRunner
{
    private const int DefaultTimeout = 30000;
    private readonly string _command;

    public ProcessRunner(string command)
    {
        _command = command;
    }

    public string Command() => _command;

    public Task<(int ExitCode, string Output, string Error)> RunAsync(string arguments, CancellationToken cancellationToken)
        => RunAsync(arguments, DefaultTimeout, cancellationToken);

    public Task<(int ExitCode, string Output, string Error)> RunAsync(string[] arguments, int timeoutMs, CancellationToken cancellationToken)
        => RunAsync(string.Join(" ", arguments.Select(Quote)), timeoutMs, cancellationToken);

    /// <summary>
    /// Runs the command with the arguments; past the timeout the process is ended and the result is
    /// exit code -1. Cancelling ends the process and throws OperationCanceledException.
    /// </summary>
    public async Task<(int ExitCode, string Output, string Error)> RunAsync(string arguments, int timeoutMs, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(_command, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        process.Start();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using (cancellationToken.Register(() => Kill(process)))
        {
            var exited = await Task.Run(() => process.WaitForExit(timeoutMs));
            cancellationToken.ThrowIfCancellationRequested();
            if (!exited)
            {
                Kill(process);
                return (-1, "", "Timed out after " + timeoutMs + " ms: " + _command + " " + arguments);
            }
            return (process.ExitCode, await output, await error);
        }
    }

    public async Task<string> ReadOutputAsync(string arguments, CancellationToken cancellationToken)
    {
        var (_, output, _) = await RunAsync(arguments, cancellationToken);
        return output.Trim();
    }

    /// <summary>
    /// Asks for the device state until it answers "device" or the time runs out.
    /// </summary>
    public async Task<bool> WaitUntilReadyAsync(int timeoutMs, Action<string> status, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        for (var attempt = 1; ; attempt++)
        {
            var (exitCode, output, _) = await RunAsync("get-state", 10000, cancellationToken);
            if (exitCode == 0 && output.Trim() == "device")
                return true;
            if (watch.ElapsedMilliseconds >= timeoutMs)
                return false;
            status("Waiting for the device (attempt " + attempt + ")");
            await Task.Delay(1000, cancellationToken);
        }
    }

    private static string Quote(string argument)
        => argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '"', '\t' }) < 0
            ? argument
            : "\"" + argument.Replace("\"", "\\\"") + "\"";

    private static void Kill(Process process)
    {
        try
        {
            process.Kill();
        }
        catch (InvalidOperationException)
        {
        }
    }
}
