using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Backend.Tests;

/// <summary>
/// Runs the built back end as a process against the stand-ins in stubs/; each instance has its own
/// temp folder for the stand-ins' state, the settings file and the VM config folder.
/// </summary>
public sealed class BackendRun : IDisposable
{
    private static readonly string Stubs = FindStubs();

    public BackendRun(Action<JsonObject>? edit = null)
    {
        var settings = new JsonObject
        {
            ["AdbPath"] = Path.Combine(Stubs, "adb"),
            ["LdConsolePath"] = Path.Combine(Stubs, "ldconsole"),
            ["LdVmsConfigDir"] = ConfigDir
        };
        edit?.Invoke(settings);
        File.WriteAllText(SettingsPath, settings.ToJsonString());
    }

    public static string StubPath(string name) => Path.Combine(Stubs, name);

    public string Folder { get; } = Directory.CreateTempSubdirectory("backend-").FullName;
    public string SettingsPath => Path.Combine(Folder, "settings.json");
    public string ConfigDir => Path.Combine(Folder, "config");

    /// <summary>
    /// A file of the ldconsole stand-in's state, e.g. "vms/1" (a VM's title) or "running/0".
    /// </summary>
    public string ConsoleState(string path) => Path.Combine(Folder, "ld", path);

    /// <summary>
    /// Runs one command with this run's settings (none when there are no arguments) and parses its
    /// standard output.
    /// </summary>
    public (int ExitCode, JsonNode Json) Run(params string[] args)
    {
        using Process process = Start(args);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, JsonNode.Parse(output)!);
    }

    public Process Start(params string[] args)
    {
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AndroidVmController.Backend.dll"));
        foreach (string arg in args.Length == 0 ? args : args.Append("--settings").Append(SettingsPath))
        {
            startInfo.ArgumentList.Add(arg);
        }

        startInfo.Environment["LDCONSOLE_STUB_DIR"] = Path.Combine(Folder, "ld");
        startInfo.Environment["ADB_STUB_DIR"] = Path.Combine(Folder, "adb");
        startInfo.Environment["MUMU_STUB_DIR"] = Path.Combine(Folder, "mumu");
        return Process.Start(startInfo)!;
    }

    public void Dispose()
    {
        Directory.Delete(Folder, true);
    }

    private static string FindStubs()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", "ldconsole")))
        {
            folder = folder.Parent!;
        }

        return Path.Combine(folder.FullName, "stubs");
    }
}
