namespace SharpAdbClient;

public sealed class DeviceData
{
    public string Serial { get; init; } = "";
    public DeviceState State { get; init; }
}
