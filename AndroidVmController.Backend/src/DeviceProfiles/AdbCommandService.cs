using System.Net;
using System.Text;
using AndroidVmController.Models;
using AndroidVmController.Services;
using Data;
using SharpAdbClient;

namespace DeviceProfiles;

public sealed partial class AdbCommandService
{
    private readonly AppSettings _settings;
    private readonly CommandRunner _externalRunner;

    public AdbCommandService(AppSettings settings, CommandRunner externalRunner)
    {
        _settings = settings;
        _externalRunner = externalRunner;
    }

    /// <summary>
    /// Blank endpoints are rejected with exit code -1 before the bridge server is started.
    /// </summary>
    public Task<CommandResult> ConnectAsync(string endpoint, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return Task.FromResult(new CommandResult(-1, string.Empty, Messages.EnterEndpoint));
        }

        return ExecuteAsync(() =>
        {
            EnsureAdbServer();
            var adbClient = new AdbClient();
            adbClient.Connect(ParseEndPoint(endpoint));
            return new CommandResult(0, Messages.ConnectedPrefix + endpoint, string.Empty);
        }, cancellationToken);
    }

    /// <summary>
    /// Each part is passed to ConnectAsync as an endpoint. Blank parts and exact (case-sensitive)
    /// duplicates are skipped. The exit code is the code of the last failing part, so one failure
    /// is not reset by later successes; no parts gives exit code 0 and the completed message.
    /// </summary>
    public async Task<CommandResult> RunCommandsAsync(
        IEnumerable<string> commandParts,
        CancellationToken cancellationToken = default)
    {
        var combinedOutput = new StringBuilder();
        var exitCode = 0;

        foreach (var commandPart in commandParts.Where(part => !string.IsNullOrWhiteSpace(part)).Distinct())
        {
            var result = await ConnectAsync(commandPart, cancellationToken);
            combinedOutput.AppendLine($"{commandPart}{Messages.ResultSeparator}{(result.StandardOutput + result.StandardError).Trim()}");
            if (!result.Success)
            {
                exitCode = result.ExitCode;
            }
        }

        return combinedOutput.Length == 0
            ? new CommandResult(0, Messages.DeviceCommandCompleted, string.Empty)
            : new CommandResult(exitCode, combinedOutput.ToString(), string.Empty);
    }

    public Task<IReadOnlyList<DeviceData>> ListDevicesAsync(CancellationToken cancellationToken = default)
    {
        return ExecuteOrDefaultAsync<IReadOnlyList<DeviceData>>(ReadDevices, Array.Empty<DeviceData>(), cancellationToken);
    }

    /// <summary>
    /// Order matters: exact and prefix matches are tried first, and anything unmatched is passed
    /// unchanged to the bridge executable.
    /// </summary>
    public Task<CommandResult> ExecuteCommandLine(string? serial, string commandLine, CancellationToken cancellationToken = default)
    {
        var trimmed = commandLine.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return Task.FromResult(new CommandResult(-1, string.Empty, Messages.EmptyCommandLine));
        }

        if (trimmed.Equals(Messages.DevicesCommand, StringComparison.OrdinalIgnoreCase))
        {
            return FormatDevicesAsync(cancellationToken);
        }

        if (trimmed.StartsWith(Messages.ConnectCommandPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return ConnectAsync(trimmed[Messages.ConnectCommandPrefix.Length..].Trim(), cancellationToken);
        }

        if (trimmed.StartsWith(Messages.ShellCommandPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return RunShellAsync(serial, trimmed[Messages.ShellCommandPrefix.Length..], cancellationToken);
        }

        if (trimmed.StartsWith(Messages.InstallCommandPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var apkPath = ParseQuotedPayload(trimmed[Messages.InstallCommandPrefix.Length..]);
            return InstallApkAsync(serial, apkPath, cancellationToken);
        }

        if (trimmed.StartsWith(Messages.PullCommandPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var arguments = ParseAdbArguments(trimmed[Messages.PullCommandPrefix.Length..]);
            // With fewer than two arguments, the whole line is sent to the bridge executable.
            if (arguments.Count < 2)
            {
                return ExecuteAdbCommandAsync(serial, trimmed, cancellationToken);
            }

            return PullFileAsync(serial, arguments[0], arguments[1], cancellationToken);
        }

        if (trimmed.Equals(Messages.RootCommand, StringComparison.OrdinalIgnoreCase))
        {
            return RootDeviceAsync(serial, cancellationToken);
        }

        if (trimmed.Equals(Messages.ForwardListCommand, StringComparison.OrdinalIgnoreCase))
        {
            return ListAllForwardsAsync(cancellationToken);
        }

        // This runs before the general forward prefix. If the port is not an integer, the line
        // falls through to the later checks.
        if (trimmed.StartsWith(Messages.RemoveForwardCommandPrefix, StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(trimmed[Messages.RemoveForwardCommandPrefix.Length..].Trim(), out var localPort))
        {
            return RemoveForwardAsync(serial, localPort, cancellationToken);
        }

        if (trimmed.StartsWith(Messages.ForwardCommandPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var ports = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Both ports must carry the short port prefix. Otherwise this falls through to the raw
            // bridge command; the range is checked in ForwardPortAsync.
            if (ports.Length >= 3 && TryParsePort(ports[1], out var hostPort) && TryParsePort(ports[2], out var devicePort))
            {
                return ForwardPortAsync(serial, hostPort, devicePort, cancellationToken);
            }
        }

        return ExecuteAdbCommandAsync(serial, trimmed, cancellationToken);
    }

    /// <summary>
    /// Only online devices are queried. With no forwards, the output is empty and the exit code is
    /// still 0.
    /// </summary>
    public Task<CommandResult> ListAllForwardsAsync(CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(() =>
        {
            EnsureAdbServer();
            var adbClient = new AdbClient();
            var devices = adbClient.GetDevices().Where(device => device.State == DeviceState.Online);
            var forwards = devices.SelectMany(device => adbClient.ListForward(device)
                .Select(item => $"{device.Serial} => {item.Local} => {item.Remote}"));
            return new CommandResult(0, string.Join(Environment.NewLine, forwards), string.Empty);
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null for a blank serial, a failed query, non-numeric output, or a level of zero or
    /// below.
    /// </summary>
    private async Task<int?> GetApiLevelAsync(string? serial, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return null;
        }

        var result = await RunShellAsync(serial, Messages.ApiLevelQueryCommand, cancellationToken);
        return int.TryParse((result.StandardOutput ?? string.Empty).Trim(), out var apiLevel) && apiLevel > 0
            ? apiLevel
            : null;
    }

    private async Task<CommandResult> ExecuteAdbCommandAsync(string? serial, string command, CancellationToken cancellationToken)
    {
        // With no serial, no device option is sent and the bridge executable chooses the device.
        var serialArguments = string.IsNullOrWhiteSpace(serial)
            ? string.Empty
            : Messages.SerialOptionPrefix + serial + Messages.ArgumentSeparator();

        return await _externalRunner.RunAsync(_settings.AdbPath, serialArguments + command, cancellationToken);
    }

    /// <summary>
    /// With no devices, the output is only the header line.
    /// </summary>
    private async Task<CommandResult> FormatDevicesAsync(CancellationToken cancellationToken)
    {
        var devices = await ListDevicesAsync(cancellationToken);
        var output = new StringBuilder(Messages.DeviceListHeader);
        output.AppendLine();
        foreach (var device in devices)
        {
            output.AppendLine($"{device.Serial}{Messages.DeviceStateSeparator}{device.State.ToString().ToLowerInvariant()}");
        }

        return new CommandResult(0, output.ToString(), string.Empty);
    }

    /// <summary>
    /// Every exception becomes exit code -1 with its message. Any cancellation, including the
    /// caller's own, is reported as the timed-out message.
    /// </summary>
    private async Task<CommandResult> ExecuteAsync(
        Func<Task<CommandResult>> action,
        CancellationToken cancellationToken)
    {
        try
        {
            using var linkedCts = CreateTimeoutToken(cancellationToken);
            // The action runs on the thread pool and is waited for only until the timeout or the
            // caller's cancellation, so a bridge call that hangs still ends.
            return await Task.Run(action).WaitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            return new CommandResult(-1, string.Empty, Messages.CommandTimedOut);
        }
        catch (Exception exception)
        {
            return new CommandResult(-1, string.Empty, exception.Message);
        }
    }

    private Task<CommandResult> ExecuteAsync(Func<CommandResult> action, CancellationToken cancellationToken)
    {
        // action runs inside the lambda, so its exceptions are thrown within the try block above
        // and turned into results.
        return ExecuteAsync(() => Task.FromResult(action()), cancellationToken);
    }

    /// <summary>
    /// Like ExecuteAsync, but any failure gives the fallback value instead of a result.
    /// </summary>
    private static Task<T> ExecuteOrDefaultAsync<T>(Func<T> action, T fallback, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(action());
        }
        catch (Exception)
        {
            return Task.FromResult(fallback);
        }
    }

    /// <summary>
    /// The configured timeout is clamped to 1 s through 10 min. For example, 0 becomes 1000 and
    /// 900000 becomes 600000. The caller owns the returned source and must dispose it.
    /// </summary>
    private CancellationTokenSource CreateTimeoutToken(CancellationToken cancellationToken)
    {
        var timeoutMilliseconds = Math.Clamp(_settings.AdbBridge.CommandTimeoutMs, 1000, 600000);
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCts.CancelAfter(timeoutMilliseconds);
        return linkedCts;
    }

    private void EnsureAdbServer()
    {
        // With no path set, no server is started, and an already running server is assumed.
        if (string.IsNullOrWhiteSpace(_settings.AdbPath))
        {
            return;
        }

        // A running server is kept even if this executable is newer.
        AdbServer.Instance.StartServer(_settings.AdbPath, restartServerIfNewer: false);
    }

    /// <summary>
    /// Without a serial, the first online device is picked. A serial is matched case-insensitively,
    /// and the matched device must be online. Both failures throw, and ExecuteAsync reports them as
    /// -1.
    /// </summary>
    private DeviceData ResolveDevice(AdbClient adbClient, string? serial)
    {
        var devices = adbClient.GetDevices();
        var device = string.IsNullOrWhiteSpace(serial)
            ? devices.FirstOrDefault(item => item.State == DeviceState.Online)
            : devices.FirstOrDefault(item => item.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase));

        if (device is null)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(serial)
                ? Messages.NoOnlineAdbDevice
                : Messages.NoAdbDeviceMatchingSerial + serial);
        }

        if (device.State != DeviceState.Online)
        {
            throw new InvalidOperationException(
                $"{Messages.DeviceInvalidStatePrefix}{device.Serial}{Messages.DeviceInvalidStateMiddle}{device.State}{Messages.DeviceInvalidStateSuffix}");
        }

        return device;
    }

    private static DnsEndPoint ParseEndPoint(string endpoint)
    {
        var trimmed = endpoint.Trim();
        var separatorIndex = trimmed.LastIndexOf(':');
        if (separatorIndex > 0 && int.TryParse(trimmed[(separatorIndex + 1)..], out var port))
        {
            return new DnsEndPoint(trimmed[..separatorIndex], port);
        }

        throw new ArgumentException(Messages.InvalidNetworkEndpoint + endpoint);
    }

    private IReadOnlyList<DeviceData> ReadDevices()
    {
        EnsureAdbServer();
        return new AdbClient().GetDevices();
    }

    private sealed class ShellOutputCollector : IShellOutputReceiver
    {
        private readonly StringBuilder _buffer = new();

        /// <summary>
        /// Output is collected as plain text and not scanned for error messages.
        /// </summary>
        public bool ParsesErrors => false;

        public string GetOutput() => _buffer.ToString();

        public void AddOutput(string line) => _buffer.AppendLine(line);

        /// <summary>
        /// Lines are buffered in memory as they arrive, so there is nothing to flush.
        /// </summary>
        public void Flush()
        {
        }
    }
}
