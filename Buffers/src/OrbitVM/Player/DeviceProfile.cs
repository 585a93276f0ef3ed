using System.Runtime.Serialization;

namespace OrbitVM.Player;

[DataContract]
internal sealed class DeviceProfile
{
    [DataMember(Name = "manufacturer")]
    public string Manufacturer { get; set; } = "";

    [DataMember(Name = "model")]
    public string Model { get; set; } = "";

    /// <summary>
    /// Trim drops the joining space when either part is empty.
    /// </summary>
    public string GetDisplayName() => (Manufacturer + " " + Model).Trim();
}
