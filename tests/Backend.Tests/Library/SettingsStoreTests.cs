using AndroidVmController.Models;
using Data;
using DeviceProfiles;

namespace Backend.Tests.Library;

public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// SettingsPath is static. It is saved here and restored in Dispose so other tests keep their
    /// path.
    /// </summary>
    private readonly string _savedPath = AppSettings.SettingsPath;
    private readonly string _folder = Directory.CreateTempSubdirectory("settings-").FullName;

    /// <summary>
    /// The "sub" folder does not exist, so loading covers a missing folder and saving has to create
    /// it.
    /// </summary>
    public SettingsStoreTests() => AppSettings.SettingsPath = Path.Combine(_folder, "sub", "settings.json");

    public void Dispose()
    {
        AppSettings.SettingsPath = _savedPath;
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void MissingOrBrokenFileLoadsDefaults()
    {
        var store = new SettingsStore();
        string golden = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Messages.etg(), Messages.eth());

        AppSettings missing = store.LoadSettings();
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.SettingsPath)!);
        // Invalid JSON loads the defaults instead of throwing.
        File.WriteAllText(AppSettings.SettingsPath, "{ broken");
        AppSettings broken = store.LoadSettings();

        Assert.Equal((golden, golden), (missing.GoldenImageDir, broken.GoldenImageDir));
        Assert.NotEmpty(missing.AdbPath);
        Assert.NotEmpty(broken.LdConsolePath);
    }

    [Fact]
    public void SavedSettingsLoadBackWithFoldersDerivedFromTheConsole()
    {
        string console = Path.Combine(_folder, "ldconsole");
        // The console file exists on load. LdPlayerRoot is its folder, and the VM folders are
        // derived below that folder.
        File.WriteAllText(console, "");
        var store = new SettingsStore();

        store.SaveSettings(new AppSettings { LdConsolePath = console, GoldenImageDir = "g", Proxies = [new ProxyProfile { Host = "h" }] });
        AppSettings loaded = store.LoadSettings();

        Assert.Equal((console, _folder, Path.Combine(_folder, Messages.eof())), (loaded.LdConsolePath, loaded.LdPlayerRoot, loaded.LdVmsRoot));
        Assert.Equal((Path.Combine(_folder, Messages.eof(), Messages.enb()), "g", "h"), (loaded.LdVmsConfigDir, loaded.GoldenImageDir, loaded.Proxies[0].Host));
    }
}
