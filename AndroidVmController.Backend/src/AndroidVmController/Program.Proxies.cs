using System.Text.Json;
using AndroidVmController.Models;
using AndroidVmController.Services;
using DeviceProfiles;

namespace AndroidVmController;

internal static partial class Program
{
    private static Task HandleSettingsAsync(Dictionary<string, string?> options)
    {
        AppSettings settings = LoadSettings(options.GetValueOrDefault("settings"));
        if (options.GetValueOrDefault("save") is { } json)
        {
            SettingsStore store = new();
            store.SaveSettings(JsonSerializer.Deserialize<AppSettings>(json, JsonOptions)!);
            settings = store.LoadSettings();
        }

        WriteJson(settings);
        return Task.CompletedTask;
    }

    private static async Task CheckProxiesAsync(Dictionary<string, string?> options)
    {
        List<ProxyProfile> proxies = JsonSerializer.Deserialize<List<ProxyProfile>>(options.GetValueOrDefault("proxies") ?? "[]", JsonOptions)!;
        ProxyChecker checker = new();
        WriteJson(await Task.WhenAll(proxies.Select(proxy => checker.CheckAsync(proxy))));
    }

    /// <summary>
    /// Opens one local listener per VM that has a proxy assigned, prints them, and keeps serving
    /// until standard input closes.
    /// </summary>
    private static async Task ServeAsync(Dictionary<string, string?> options)
    {
        AppSettings settings = LoadSettings(options.GetValueOrDefault("settings"));
        IEmulatorController service = new EmulatorFactory().CreateEmulator(settings);
        foreach (DeviceSpoofProfile vm in await service.ListDevices(CancellationToken.None))
        {
            EmulatorInstance instance = new() { Provider = Provider, Index = vm.Index };
            ProxyProfile? profile = ProxyRouting.FindProfileForInstance(settings.Proxies, instance);
            if (profile != null)
            {
                ProxyListener.Open(ProxyListener.ToListenPort(instance.Index), ProxyEndpoint.FromProfile(profile));
            }
        }

        WriteJson(ProxyListener.Snapshot());
        await Console.In.ReadToEndAsync();
    }
}
