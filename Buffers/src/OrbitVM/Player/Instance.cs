using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace OrbitVM.Player;

/// <summary>
/// One emulator instance of a host, stored as JSON in the host's instances folder.
/// </summary>
[DataContract]
internal sealed class Instance
{
    // The optional fields are set by the JSON serializer only.
#pragma warning disable CS0649
    [DataMember(Name = "executablePath")]
    private string? _executablePath;
    [DataMember(Name = "profileFolder")]
    private string? _profileFolder;
    [DataMember(Name = "profile")]
    private DeviceProfile? _profile;
#pragma warning restore CS0649

    [DataMember(Name = "name")]
    public string Name { get; set; } = "";

    [DataMember(Name = "port")]
    public int Port { get; set; } = 5555;

    [DataMember(Name = "width")]
    public int Width { get; set; }

    [DataMember(Name = "height")]
    public int Height { get; set; }

    public string Host { get; set; } = "";

    /// <summary>
    /// The file the instance was loaded from, where Save writes it back.
    /// </summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// The executable that drives the instance's device; the host's adb unless the file names one.
    /// </summary>
    public string ExecutablePath => _executablePath ?? Path.Combine(Host, "adb");

    public string ProfileFolder => _profileFolder ?? Path.Combine(PathLocator.GetInstancesFolder(Host), Name);

    public DeviceProfile GetProfile() => _profile ??= new DeviceProfile();

    public void Save()
    {
        using var stream = File.Create(FilePath ?? throw new InvalidOperationException("The instance was not loaded from a file."));
        new DataContractJsonSerializer(typeof(Instance)).WriteObject(stream, this);
    }
}
