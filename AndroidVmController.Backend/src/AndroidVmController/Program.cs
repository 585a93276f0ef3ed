using System.Text;
using AndroidVmController.Models;
using AndroidVmController.Services;

namespace AndroidVmController;

internal static partial class Program
{
    private static async Task<int> Main(string[] args)
    {
        AppEnvironment.CleanupStaleExportFiles();

        if (args.Length == 0)
        {
            WriteJson(new { error = "用法：AndroidVmController.Backend 命令 [参数]" });
            return 1;
        }

        string command = args[0].ToLowerInvariant();
        Dictionary<string, string?> options = ParseOptions(args.Skip(1));

        try
        {
            if (command == "serve")
            {
                await ServeAsync(options);
                return 0;
            }

            if (command == "settings")
            {
                await HandleSettingsAsync(options);
                return 0;
            }

            if (command == "check-proxies")
            {
                await CheckProxiesAsync(options);
                return 0;
            }

            AppSettings settings = LoadSettings(options.GetValueOrDefault("settings"));
            IEmulatorController service = new EmulatorFactory().CreateEmulator(settings);

            switch (command)
            {
                case "mumu":
                    await RunMuMuControlAsync(settings, options);
                    break;

                case "list":
                    await ListAsync(service, settings);
                    break;

                case "batch":
                    await RunBatchCommandAsync(settings, service, options);
                    break;

                case var deviceCommand when deviceCommand == Data.Messages.fha():
                    await RunDeviceCommandAsync(service, settings, options);
                    break;

                case "db":
                    await RunDatabaseCommandAsync(settings, options);
                    break;

                case "generate":
                    GenerateProfiles(options, settings);
                    break;

                case "catalog":
                    WriteCatalog(options.GetValueOrDefault("catalog"));
                    break;

                default:
                    WriteJson(new { error = "未知命令：" + command });
                    return 1;
            }

            return 0;
        }
        catch (Exception exception)
        {
            WriteJson(new
            {
                error = exception.Message,
                type = exception.GetType().Name
            });
            return 1;
        }
    }

    private static async Task<object> DeleteLdPlayerBatchAsync(string indexList, AppSettings settings)
    {
        List<int> vmIndices = ParseIndices(indexList);

        if (vmIndices.Count == 0)
        {
            return ToFrontendResult(new CommandResult(-1, Data.Messages.eef(), Data.Messages.fft()));
        }

        StringBuilder logBuilder = new();
        LdPlayerConsole vmService = new(settings, new CommandRunner());
        SpoofStore profileFiles = new(settings);
        int successCount = 0;
        HashSet<int> goldenIds = new();

        if (settings.BatchActions.LockGolden)
        {
            foreach (DeviceSpoofProfile device in await vmService.ListDevices(CancellationToken.None))
            {
                if (LdPlayerConsole.IsDefaultName(device.Name))
                {
                    goldenIds.Add(device.Index);
                }
            }
        }

        int skippedCount = 0;
        foreach (int currentIndex in vmIndices)
        {
            if (goldenIds.Contains(currentIndex))
            {
                skippedCount++;
                logBuilder.AppendLine($"{Data.Messages.etm()}{currentIndex}{Data.Messages.ffu()}");
                continue;
            }

            await vmService.LaunchByIndex(currentIndex, CancellationToken.None);
            await vmService.IsRunningByIndex(currentIndex, CancellationToken.None);
            CommandResult result = await vmService.DeleteByIndex(currentIndex, CancellationToken.None);

            if (result.Success)
            {
                successCount++;
                logBuilder.AppendLine($"{Data.Messages.etm()}{currentIndex}{Data.Messages.ffv()}");
                string profilePath = profileFiles.GetDeviceProfilePath(currentIndex);
                try
                {
                    if (!string.IsNullOrWhiteSpace(profilePath) && File.Exists(profilePath))
                    {
                        File.Delete(profilePath);
                    }
                }
                catch
                {
                }

                continue;
            }

            logBuilder.AppendLine($"{Data.Messages.etm()}{currentIndex}{Data.Messages.ffw()}{result.StandardError}");
        }

        int targetCount = vmIndices.Count - skippedCount;
        if (targetCount == 0 && skippedCount > 0)
        {
            return ToFrontendResult(new CommandResult(-1, logBuilder.ToString().TrimEnd(), Data.Messages.ffx()));
        }

        bool allSucceeded = successCount == targetCount;
        return ToFrontendResult(new CommandResult(
            allSucceeded ? 0 : -1,
            logBuilder.ToString().TrimEnd(),
            allSucceeded
                ? Data.Messages.eef()
                : $"{Data.Messages.ffy()}{successCount}{Data.Messages.etr()}{targetCount}{Data.Messages.ffz()}"));
    }

    private static async Task<object> ImportBackupAsync(ApiEmulatorControlRequest request, AppSettings settings)
    {
        RenameRule rule = new();
        string sourcePath = request.Path;
        StringBuilder logBuilder = new();

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return ToFrontendResult(new CommandResult(-1, logBuilder.ToString(), Data.Messages.fgh()));
        }

        LdPlayerConsole vmService = new(settings, new CommandRunner());
        rule.BaseName = DeriveImportName(sourcePath);

        int nameCount = (await vmService.ListDevices(CancellationToken.None)).Count(rule.MatchesBaseName) + 1;
        rule.NewName = nameCount != 1
            ? $"{rule.BaseName}{Data.Messages.feg()}{nameCount}"
            : rule.BaseName;

        await vmService.CreateByName(rule.NewName, CancellationToken.None);

        IReadOnlyList<DeviceSpoofProfile> devices = await vmService.ListDevices(CancellationToken.None);
        DeviceSpoofProfile? matchedVm = devices.FirstOrDefault(rule.MatchesNewName);
        if (matchedVm == null)
        {
            return ToFrontendResult(new CommandResult(
                -1,
                logBuilder.ToString(),
                Data.Messages.fgi() + rule.NewName + Data.Messages.fgj()));
        }

        CommandResult restoreResult = await vmService.RestoreByIndex(matchedVm.Index, sourcePath, CancellationToken.None);
        logBuilder.AppendLine($"{Data.Messages.fgk()}{rule.NewName}{Data.Messages.fgl()}{matchedVm.Index}{Data.Messages.fgm()}{restoreResult.ExitCode}");
        if (!restoreResult.Success)
        {
            return ToFrontendResult(new CommandResult(
                restoreResult.ExitCode,
                logBuilder.ToString().TrimEnd(),
                restoreResult.StandardError));
        }

        CommandResult renameResult = await vmService.RenameByIndex(matchedVm.Index, rule.NewName, CancellationToken.None);
        logBuilder.AppendLine($"{Data.Messages.fgn()}{rule.NewName}{Data.Messages.fgo()}{renameResult.ExitCode}");

        return ToFrontendResult(new CommandResult(0, logBuilder.ToString().TrimEnd(), renameResult.StandardError));
    }
}
