namespace OrbitVM.Player;

/// <summary>
/// Pushes the written profile files to the device.
/// </summary>
internal sealed class ProfileUploader
{
    private const string RemoteFolder = "/data/local/tmp/";
    private readonly ProcessRunner _client;
    private readonly DeviceProfile _profile;
    private readonly string _folder;
    private readonly Action<string> _status;

    public ProfileUploader(ProcessRunner client, DeviceProfile profile, string folder, Action<string> status)
    {
        _client = client;
        _profile = profile;
        _folder = folder;
        _status = status;
    }

    /// <summary>
    /// Pushes every file of the profile folder; the first failed push throws with its error.
    /// </summary>
    public async Task SyncAsync(CancellationToken cancellationToken)
    {
        foreach (var file in Directory.GetFiles(_folder))
        {
            _status("Uploading " + Path.GetFileName(file));
            var (exitCode, _, error) = await _client.RunAsync(new[] { "push", file, RemoteFolder + Path.GetFileName(file) }, 60000, cancellationToken);
            if (exitCode != 0)
                throw new InvalidOperationException(error.Trim());
        }
        _status("Profile uploaded: " + _profile.GetDisplayName());
    }
}
