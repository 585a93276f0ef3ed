/*
 * Loads, saves and fills in application settings stored as indented JSON at
 * AppSettings.SettingsPath. Loading falls back to a fresh AppSettings when the file is missing or
 * cannot be read or parsed. Every loaded object passes through EnsureDefaults. EnsureDefaults
 * locates the adb and console executables from a list of known install paths and derives the
 * remaining emulator directories from the console path.
 */
using System.Text.Json;
using AndroidVmController.Models;
using Data;

namespace DeviceProfiles;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    public AppSettings LoadSettings()
    {
        if (!File.Exists(AppSettings.SettingsPath))
        {
            return EnsureDefaults(new AppSettings());
        }

        try
        {
            var json = File.ReadAllText(AppSettings.SettingsPath);
            // A JSON "null" document deserializes to null and is replaced with new settings.
            return EnsureDefaults(JsonSerializer.Deserialize<AppSettings>(json, SerializerOptions) ?? new AppSettings());
        }
        catch
        {
            return EnsureDefaults(new AppSettings());
        }
    }

    public void SaveSettings(AppSettings settings)
    {
        // The directory is created first because File.WriteAllText fails when the parent folder
        // does not exist.
        var directory = Path.GetDirectoryName(AppSettings.SettingsPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(settings, SerializerOptions);
        File.WriteAllText(AppSettings.SettingsPath, json);
    }

    public AppSettings WithDefaults(AppSettings settings)
    {
        return EnsureDefaults(settings);
    }

    /// <summary>
    /// Mutates and returns the same instance. Steps run in order because LdPlayerRoot comes from
    /// the resolved console path, and both VM folders come from LdPlayerRoot. Any field that is
    /// already set is left untouched.
    /// </summary>
    private static AppSettings EnsureDefaults(AppSettings settings)
    {
        settings.AdbPath = ResolveExecutable(settings.AdbPath, new[]
        {
            @"C:\LDPlayer\LDPlayer9\adb.exe",
            @"C:\LDPlayer\LDPlayer4.0\adb.exe",
            @"C:\LDPlayer\LDPlayer2c64c4df\adb.exe",
            @"C:\ChangZhi\dnplayer2\adb.exe",
            @"C:\Program Files\Netease\MuMu Player 12\shell\adb.exe",
            @"C:\Program Files\BlueStacks_nxt\HD-Adb.exe",
            @"C:\Program Files (x86)\Microvirt\MEmu\adb.exe"
        });

        settings.LdConsolePath = ResolveExecutable(settings.LdConsolePath, new[]
        {
            @"C:\LDPlayer\LDPlayer9\ldconsole.exe",
            @"C:\LDPlayer\LDPlayer4.0\ldconsole.exe",
            @"C:\LDPlayer\LDPlayer2c64c4df\ldconsole.exe",
            @"C:\ChangZhi\dnplayer2\ldconsole.exe",
            @"C:\Program Files (x86)\Microvirt\MEmu\MEmuConsole.exe",
            @"C:\Program Files\BlueStacks_nxt\HD-Player.exe",
            @"C:\Program Files\Netease\MuMu Player 12\shell\MuMuManager.exe",
            Messages.etf()
        });

        if (string.IsNullOrWhiteSpace(settings.LdPlayerRoot) && !string.IsNullOrWhiteSpace(settings.LdConsolePath))
        {
            settings.LdPlayerRoot = Path.GetDirectoryName(settings.LdConsolePath) ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(settings.LdVmsRoot) && !string.IsNullOrWhiteSpace(settings.LdPlayerRoot))
        {
            settings.LdVmsRoot = Path.Combine(settings.LdPlayerRoot, Messages.eof());
        }

        if (string.IsNullOrWhiteSpace(settings.LdVmsConfigDir) && !string.IsNullOrWhiteSpace(settings.LdPlayerRoot))
        {
            settings.LdVmsConfigDir = Path.Combine(settings.LdPlayerRoot, Messages.eof(), Messages.enb());
        }

        if (string.IsNullOrWhiteSpace(settings.GoldenImageDir))
        {
            settings.GoldenImageDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Messages.etg(), Messages.eth());
        }

        return settings;
    }

    /// <summary>
    /// A configured path is kept only if it is rooted and exists; otherwise the first existing
    /// rooted candidate replaces it. When nothing exists, a blank value becomes the first
    /// non-rooted candidate, or empty if there is none. A non-blank configured path is returned
    /// unchanged.
    /// </summary>
    private static string ResolveExecutable(string current, IEnumerable<string> candidates)
    {
        if (!string.IsNullOrWhiteSpace(current) && Path.IsPathRooted(current) && File.Exists(current))
        {
            return current;
        }

        var resolved = candidates.FirstOrDefault(path => Path.IsPathRooted(path) && File.Exists(path));
        if (!string.IsNullOrWhiteSpace(resolved))
        {
            return resolved;
        }

        if (string.IsNullOrWhiteSpace(current))
        {
            return candidates.FirstOrDefault(path => !Path.IsPathRooted(path)) ?? string.Empty;
        }

        return current;
    }
}
