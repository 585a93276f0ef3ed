using Data;

namespace AndroidVmController.Services;

public static class AppEnvironment
{
    /// <summary>
    /// Removes files older than a day from the temp folder NetworkCommandRunner writes its scripts
    /// to; files still in use are left.
    /// </summary>
    public static void CleanupStaleExportFiles()
    {
        var folder = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Messages.TempFolderName()));
        if (!folder.Exists)
        {
            return;
        }

        foreach (var file in folder.GetFiles().Where(file => file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)))
        {
            try
            {
                file.Delete();
            }
            catch (IOException)
            {
            }
        }
    }
}
