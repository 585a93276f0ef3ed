using AndroidVmController.Services;
using Data;
using SharpAdbClient;

namespace DeviceProfiles;

public sealed partial class AdbCommandService
{
    public Task<CommandResult> ForwardPortAsync(string? serial, int hostPort, int devicePort, CancellationToken cancellationToken = default)
    {
        // Ports are checked before the bridge server is started. Both must be within 1 to 65535.
        if (hostPort is < 1 or > 65535 || devicePort is < 1 or > 65535)
        {
            return Task.FromResult(new CommandResult(-1, string.Empty, Messages.PortsOutOfRange));
        }

        return ExecuteAsync(() =>
        {
            EnsureAdbServer();
            var adbClient = new AdbClient();
            var device = ResolveDevice(adbClient, serial);
            // allowRebind replaces any existing forward on the same host port instead of failing.
            adbClient.CreateForward(device, $"tcp:{hostPort}", $"tcp:{devicePort}", allowRebind: true);
            return new CommandResult(
                0,
                $"已创建转发: {device.Serial} {hostPort} -> {devicePort}{Environment.NewLine}",
                string.Empty);
        }, cancellationToken);
    }

    public Task<CommandResult> RemoveForwardAsync(string? serial, int hostPort, CancellationToken cancellationToken = default)
    {
        if (hostPort is < 1 or > 65535)
        {
            return Task.FromResult(new CommandResult(-1, string.Empty, Messages.PortsOutOfRange));
        }

        return ExecuteAsync(() =>
        {
            EnsureAdbServer();
            var adbClient = new AdbClient();
            var device = ResolveDevice(adbClient, serial);
            adbClient.RemoveForward(device, hostPort);
            return new CommandResult(0, $"已删除门: {hostPort} ({device.Serial}){Environment.NewLine}", string.Empty);
        }, cancellationToken);
    }

    public Task<CommandResult> RunShellAsync(string? serial, string command, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(async () =>
        {
            EnsureAdbServer();
            var adbClient = new AdbClient();
            var device = ResolveDevice(adbClient, serial);
            var receiver = new ShellOutputCollector();
            await adbClient.ExecuteRemoteCommandAsync(command, device, receiver, cancellationToken);
            return new CommandResult(0, receiver.GetOutput(), string.Empty);
        }, cancellationToken);
    }

    public async Task<CommandResult> InstallApkAsync(string? serial, string apkPath, CancellationToken cancellationToken = default)
    {
        // A blank serial gives no level query, so MaxClipSeconds is used even when an online device
        // would be resolved below.
        var apiLevel = await GetApiLevelAsync(serial, cancellationToken) ?? LdPlayerCli.MaxClipSeconds;
        var checkResult = await LdPlayerCli.CheckClipLengthAsync(_settings, _externalRunner, apkPath, apiLevel, cancellationToken);
        // A non-null result from the length check ends the install here, and the bridge install
        // is skipped.
        if (checkResult is not null)
        {
            return checkResult;
        }

        return await ExecuteAsync(() =>
        {
            EnsureAdbServer();
            var adbClient = new AdbClient();
            var device = ResolveDevice(adbClient, serial);
            using var stream = File.OpenRead(apkPath);
            // "-r" reinstalls over an existing package.
            adbClient.Install(device, stream, "-r");
            return new CommandResult(0, $"已安装 {Path.GetFileName(apkPath)} 到 {device.Serial}{Environment.NewLine}", string.Empty);
        }, cancellationToken);
    }

    public Task<CommandResult> PullFileAsync(string? serial, string remotePath, string localPath, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(() =>
        {
            EnsureAdbServer();
            var adbClient = new AdbClient();
            var device = ResolveDevice(adbClient, serial);
            // A root-level path has no directory name, so the current directory is used.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath)) ?? ".");
            using var syncService = new SyncService(adbClient, device);
            // The sync service must be opened before Pull.
            syncService.Open();
            // An existing local file is truncated.
            using var stream = File.Create(localPath);
            syncService.Pull(remotePath, stream, progress: null, cancellationToken: cancellationToken);
            return new CommandResult(0, $"已导出 {remotePath} -> {localPath}{Environment.NewLine}", string.Empty);
        }, cancellationToken);
    }

    public Task<CommandResult> RootDeviceAsync(string? serial, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(() =>
        {
            EnsureAdbServer();
            var adbClient = new AdbClient();
            var device = ResolveDevice(adbClient, serial);
            // The bridge daemon on the device restarts, so the reply reports the request rather
            // than a completed restart.
            adbClient.Root(device);
            return new CommandResult(0, Messages.RootRestartRequestedPrefix + device.Serial + Environment.NewLine, string.Empty);
        }, cancellationToken);
    }
}
