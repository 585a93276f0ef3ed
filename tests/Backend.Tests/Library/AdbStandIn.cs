using AndroidVmController.Models;

namespace Backend.Tests.Library;

/// <summary>
/// A fresh state folder for the adb stand-in, named for the whole process (the library calls adb
/// in-process), so the test classes that use it share the "adb stand-in" collection.
/// </summary>
public sealed class AdbStandIn : IDisposable
{
    public AdbStandIn()
    {
        Environment.SetEnvironmentVariable("ADB_STUB_DIR", Folder);
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("adb-").FullName;
    public string CallsLog => Path.Combine(Folder, "calls.log");
    public AppSettings Settings => new() { AdbPath = BackendRun.StubPath("adb") };

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ADB_STUB_DIR", null);
        Directory.Delete(Folder, true);
    }
}
