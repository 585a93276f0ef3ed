using AndroidVmController.Models;
using AndroidVmController.Services;
using DeviceProfiles;

namespace AndroidVmController;

internal static partial class Program
{
    /// <summary>
    /// The MuMu manager takes the LDPlayer console's place at LdConsolePath.
    /// </summary>
    private static async Task RunMuMuControlAsync(AppSettings settings, Dictionary<string, string?> options)
    {
        int index = int.Parse(options.GetValueOrDefault("index") ?? string.Empty);
        string action = options.GetValueOrDefault("action") ?? string.Empty;
        CommandResult result = await new CommandRunner().RunAsync(settings.LdConsolePath, $"control -v {index} {action}", CancellationToken.None);
        WriteJson(ToFrontendResult(result));
    }

    private static async Task ListAsync(IEmulatorController service, AppSettings settings)
    {
        List<FrontendEmulatorDevice> devices = (await service.ListDevices(CancellationToken.None))
            .Select(vm => new FrontendEmulatorDevice
            {
                Provider = Provider,
                Index = vm.Index,
                Name = vm.Name,
                Serial = $"emulator-{5554 + 2 * vm.Index}",
                Status = vm.Running ? "running" : "stopped",
                Running = vm.Running
            })
            .ToList();

        object? sync = settings.Database.Enabled
            ? ToFrontendResult(await new DeviceRepository(settings.Database).SyncDevicesAsync(devices, CancellationToken.None))
            : null;
        WriteJson(new { devices, sync });
    }

    /// <summary>
    /// Delete and import report one summary; launch reports one item per VM. With the database
    /// enabled the batch is recorded, and the record's result is printed beside it.
    /// </summary>
    private static async Task RunBatchCommandAsync(AppSettings settings, IEmulatorController service, Dictionary<string, string?> options)
    {
        string action = options.GetValueOrDefault("action") ?? string.Empty;
        List<BatchItemResult> items = new();
        object result;
        switch (action)
        {
            case "delete":
                result = await DeleteLdPlayerBatchAsync(options.GetValueOrDefault("index")!, settings);
                break;

            case "import":
                result = await ImportBackupAsync(new ApiEmulatorControlRequest { Path = options.GetValueOrDefault("path") ?? string.Empty }, settings);
                break;

            case "launch":
                foreach (int index in ParseIndices(options.GetValueOrDefault("index")))
                {
                    CommandResult launched = await service.LaunchByIndex(index, CancellationToken.None);
                    items.Add(new BatchItemResult
                    {
                        DeviceKey = ProxyRouting.BuildInstanceKey(Provider, index),
                        ExitCode = launched.ExitCode,
                        Stdout = launched.StandardOutput,
                        Stderr = launched.StandardError
                    });
                }

                result = items;
                break;

            default:
                throw new ArgumentException("未知批量操作：" + action);
        }

        object? record = settings.Database.Enabled
            ? ToFrontendResult(await new DeviceRepository(settings.Database).RecordBatchAsync(Guid.NewGuid(), action, result, items, CancellationToken.None))
            : null;
        WriteJson(new { result, record });
    }

    private static async Task RunDeviceCommandAsync(IEmulatorController service, AppSettings settings, Dictionary<string, string?> options)
    {
        if (options.GetValueOrDefault("index") is { } index)
        {
            CommandResult launched = await service.LaunchByIndex(int.Parse(index), CancellationToken.None);
            if (!launched.Success)
            {
                WriteJson(ToFrontendResult(launched));
                return;
            }
        }

        CommandResult result = await new AdbCommandService(settings, new CommandRunner())
            .ExecuteCommandLine(options.GetValueOrDefault("serial"), options.GetValueOrDefault("command") ?? string.Empty, CancellationToken.None);
        WriteJson(ToFrontendResult(result));
    }
}
