namespace SharpAdbClient;

/// <summary>
/// Stands in for the SharpAdbClient package's AdbServer: remembers which adb executable to run and
/// starts its server. Without a path, "adb" is taken from PATH.
/// </summary>
public sealed class AdbServer
{
    public static AdbServer Instance { get; } = new();

    internal string AdbPath { get; private set; } = "adb";

    public void StartServer(string adbPath, bool restartServerIfNewer)
    {
        AdbPath = adbPath;
        AdbClient.Run("start-server");
    }
}
