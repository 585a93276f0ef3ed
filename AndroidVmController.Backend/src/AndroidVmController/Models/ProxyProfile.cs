namespace AndroidVmController.Models;

public sealed class ProxyProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int MaxSharedDevices { get; set; }
    public List<string> AssignedDeviceKeys { get; set; } = new();
    public string Note { get; set; } = string.Empty;
    public string LastCheckedAt { get; set; } = string.Empty;
    public string CheckStatus { get; set; } = string.Empty;
    public string Ip { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string District { get; set; } = string.Empty;
    public string Isp { get; set; } = string.Empty;
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public int? LatencyMs { get; set; }
    public string CheckError { get; set; } = string.Empty;
}
