using System.Runtime.Serialization.Json;

namespace OrbitVM.Player;

internal sealed class InstanceManager
{
    private readonly string _host;
    private readonly string _folder;

    /// <summary>
    /// Instances are read from <paramref name="folder"/>, or from the host's instances folder when it is null.
    /// </summary>
    public InstanceManager(string host, string? folder)
    {
        _host = host;
        _folder = folder ?? PathLocator.GetInstancesFolder(host);
    }

    /// <summary>
    /// Reads NAME.json from the instances folder; the instance keeps the file for Save.
    /// </summary>
    public Instance Load(string name)
    {
        var filePath = Path.Combine(_folder, name + ".json");
        using var stream = File.OpenRead(filePath);
        var instance = (Instance)new DataContractJsonSerializer(typeof(Instance)).ReadObject(stream);
        instance.Name = name;
        instance.Host = _host;
        instance.FilePath = filePath;
        return instance;
    }
}
