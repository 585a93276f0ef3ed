namespace OrbitVM.Player;

internal static class PathLocator
{
    /// <summary>
    /// The host folder used when no --host is given: it holds the instances and the bundled files.
    /// </summary>
    public static string GetDefaultHost()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrbitVM");

    public static string GetInstancesFolder(string host) => Path.Combine(host, "instances");
}
