namespace OrbitVM.Player;

internal static class ProfileWriter
{
    private const string PropertiesFile = "build.prop";

    /// <summary>
    /// Writes the device profile as the property file that the device reads its identity from.
    /// </summary>
    public static void WriteProfileFiles(string folder, DeviceProfile profile)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, PropertiesFile),
            "ro.product.manufacturer=" + profile.Manufacturer + "\nro.product.model=" + profile.Model + "\n");
    }
}
