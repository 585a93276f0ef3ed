using System.ComponentModel;
using System.Diagnostics;

namespace AndroidVmController.Services;

public class CommandRunner
{
    /// <summary>
    /// Runs the file with the argument line and collects both streams. A file that cannot be started
    /// gives exit code -1 with the reason; cancelling kills the process.
    /// </summary>
    public async Task<CommandResult> RunAsync(string fileName, string arguments, CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        Process process;
        try
        {
            process = Process.Start(startInfo)!;
        }
        catch (Win32Exception exception)
        {
            return new CommandResult(-1, string.Empty, exception.Message);
        }

        using (process)
        {
            var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                process.Kill(true);
                throw;
            }

            return new CommandResult(process.ExitCode, await output, await error);
        }
    }
}
