namespace SharpAdbClient;

/// <summary>
/// Pulls files with "adb pull" into a temp file and copies that into the caller's stream.
/// </summary>
public sealed class SyncService : IDisposable
{
    private readonly DeviceData _device;

    public SyncService(AdbClient client, DeviceData device)
    {
        _device = device;
    }

    /// <summary>
    /// adb opens its own sync session on every call, so there is nothing to open here.
    /// </summary>
    public void Open()
    {
    }

    public void Pull(string remotePath, Stream stream, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var local = Path.GetTempFileName();
        try
        {
            AdbClient.Run("-s", _device.Serial, "pull", remotePath, local);
            using var file = File.OpenRead(local);
            file.CopyTo(stream);
        }
        finally
        {
            File.Delete(local);
        }
    }

    public void Dispose()
    {
    }
}
