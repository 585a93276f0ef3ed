namespace SharpAdbClient;

public enum DeviceState
{
    Unknown,
    Offline,
    Online,
    Unauthorized
}
