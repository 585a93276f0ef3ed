using System.Text.Json;
using System.Text.Json.Nodes;
using AndroidVmController.Models;
using AndroidVmController.Services;
using DeviceProfiles;

namespace AndroidVmController;

internal static partial class Program
{
    private static readonly string CatalogPath = Path.Combine(AppContext.BaseDirectory, "device-catalog.json");

    private static async Task RunDatabaseCommandAsync(AppSettings settings, Dictionary<string, string?> options)
    {
        DeviceRepository repository = new(settings.Database);
        string action = options.GetValueOrDefault("action") ?? string.Empty;
        switch (action)
        {
            case "init":
                WriteJson(ToFrontendResult(await repository.InitializeDatabaseAsync(CancellationToken.None)));
                break;

            case "count":
                WriteJson(ToFrontendResult(await repository.QueryCountAsync(CancellationToken.None)));
                break;

            case "kv":
                WriteJson(await repository.LoadJsonKvAsync(CancellationToken.None));
                break;

            case "event":
                JsonElement payload = JsonSerializer.Deserialize<JsonElement>(options.GetValueOrDefault("payload") ?? "{}");
                WriteJson(ToFrontendResult(await repository.RecordEventAsync(options.GetValueOrDefault("name") ?? string.Empty, payload, CancellationToken.None)));
                break;

            default:
                throw new ArgumentException("未知数据库操作：" + action);
        }
    }

    /// <summary>
    /// Gives VM N the catalog's entry N (wrapping round) and stores it as that VM's profile.
    /// </summary>
    private static void GenerateProfiles(Dictionary<string, string?> options, AppSettings settings)
    {
        string catalog = File.ReadAllText(CatalogPath);
        SpoofStore store = new(settings);
        List<DeviceSpoofProfile> profiles = new();
        foreach (int index in ParseIndices(options.GetValueOrDefault("index")))
        {
            List<DeviceSpoofProfile> entries = JsonSerializer.Deserialize<List<DeviceSpoofProfile>>(catalog, JsonOptions)!;
            DeviceSpoofProfile profile = entries[index % entries.Count];
            profile.Index = index;
            string path = store.GetDeviceProfilePath(index);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(profile, JsonOptions));
            profiles.Add(profile);
        }

        WriteJson(profiles);
    }

    private static void WriteCatalog(string? path)
    {
        string catalog = File.ReadAllText(CatalogPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            WriteJson(JsonNode.Parse(catalog)!);
            return;
        }

        File.WriteAllText(path, catalog);
        WriteJson(new { path = Path.GetFullPath(path) });
    }
}
