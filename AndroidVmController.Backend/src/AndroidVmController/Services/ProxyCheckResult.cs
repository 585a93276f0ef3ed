using Data;
namespace AndroidVmController.Services;

/// <summary>
/// Result of one proxy check. Every string defaults to empty rather than null, and LatencyMs stays
/// null when no latency was measured.
/// </summary>
public sealed class ProxyCheckResult
{
    public string Id { get; set; } = string.Empty;
    public string CheckStatus { get; set; } = Messages.esk();
    public string Ip { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string District { get; set; } = string.Empty;
    public string Isp { get; set; } = string.Empty;
    public string TimeZone { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int? LatencyMs { get; set; }
    public string CheckError { get; set; } = string.Empty;
    public string LastCheckedAt { get; set; } = string.Empty;

    public const string TaipeiTimeZone = "Asia/Taipei";

    /// <summary>
    /// Sets only the id, status, error and timestamp. Location, ISP and coordinates keep their
    /// defaults, and LatencyMs stays null.
    /// </summary>
    public static ProxyCheckResult Offline(string id, string lastCheckedAt, string error) => new()
    {
        Id = id,
        CheckStatus = Messages.esk(),
        CheckError = error,
        LastCheckedAt = lastCheckedAt
    };
}
