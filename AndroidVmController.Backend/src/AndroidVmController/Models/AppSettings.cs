namespace AndroidVmController.Models;

public sealed class AppSettings
{
    /// <summary>
    /// The file SettingsStore loads and saves; the --settings option points it elsewhere.
    /// </summary>
    public static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AndroidVmController",
        "settings.json");

    public string AdbPath { get; set; } = string.Empty;
    public string LdConsolePath { get; set; } = string.Empty;
    public string LdPlayerRoot { get; set; } = string.Empty;
    public string LdVmsRoot { get; set; } = string.Empty;
    public string LdVmsConfigDir { get; set; } = string.Empty;
    public string GoldenImageDir { get; set; } = string.Empty;
    public AdbBridgeSettings AdbBridge { get; set; } = new();
    public BatchActionSettings BatchActions { get; set; } = new();
    public DatabaseSettings Database { get; set; } = new();
    public List<ProxyProfile> Proxies { get; set; } = new();
}
