using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using AndroidVmController.Models;
using AndroidVmController.Services;

namespace DeviceProfiles;

public static class LdPlayerCli
{
    public const int MaxClipSeconds = 28;

    /// <summary>ffmpeg 尋找順序：LdPlayer 資料夾 → LdConsole 所在目錄 → 常見安裝路徑。</summary>
    public static string? ResolveFfmpegPath(AppSettings settings)
    {
        var ldRoot = settings.LdPlayerRoot ?? string.Empty;
        var consoleDir = !string.IsNullOrWhiteSpace(settings.LdConsolePath)
            ? Path.GetDirectoryName(settings.LdConsolePath) ?? string.Empty
            : string.Empty;
        // The first existing candidate wins. An empty root or console directory yields a bare
        // relative "ffmpeg.exe", which is checked against the working directory.
        return new[]
            {
                Path.Combine(ldRoot, "ffmpeg.exe"),
                Path.Combine(consoleDir, "ffmpeg.exe"),
                @"C:\ffmpeg\bin\ffmpeg.exe",
                @"C:\Program Files\ffmpeg\bin\ffmpeg.exe",
                @"C:\Program Files (x86)\ffmpeg\bin\ffmpeg.exe",
                @"C:\tools\ffmpeg\bin\ffmpeg.exe"
            }
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));
    }

    public static async Task<CommandResult?> CheckClipLengthAsync(
        AppSettings settings,
        CommandRunner runner,
        string localFilePath,
        int maxSeconds,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            return new CommandResult(-1, string.Empty, "找不到媒體檔：" + localFilePath);

        var media = await ProbeAsync(settings, runner, localFilePath, cancellationToken);
        // A clip passes when its length is unknown or at most maxSeconds. For example, with
        // maxSeconds 28, a 28-second clip passes and a 29-second clip is rejected.
        if (media.Seconds is int seconds && seconds > maxSeconds)
        {
            var name = Path.GetFileName(localFilePath);
            var shown = string.IsNullOrWhiteSpace(media.Label) ? name : media.Label!;
            var rangeText = string.IsNullOrWhiteSpace(media.TimeRange) ? string.Empty : " " + media.TimeRange;
            return new CommandResult(-1, string.Empty,
                $"{shown}{rangeText}：長度 {seconds} 秒（{seconds}s）超過上限，需 ≤ {maxSeconds}s。"
                + "LDPlayer／多數 ADB 影片端點只接受 28 秒以內的片段，請到來源（例如 Photoshop 影格動畫）或剪輯軟體「另存新檔／匯出」成 28 秒以內的短片再載入。");
        }
        // Null means the clip may be loaded.
        return null;
    }

    public static async Task<DeviceInfo> ProbeAsync(
        AppSettings settings,
        CommandRunner runner,
        string localFilePath,
        CancellationToken cancellationToken = default)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(localFilePath);
        }
        catch
        {
            // An unusable path gives all-null info, which CheckClipLengthAsync treats as no objection.
            return default;
        }

        var resolvedFull = info.FullName;
        // A cached result is reused only while both the file size and the last write time still
        // match. Any change causes a fresh probe whose result replaces the entry. Keys ignore
        // case, so paths that differ only in case share one entry.
        if (MediaProbeCache.TryGetValue(resolvedFull, out var cached)
            && cached.Length == info.Length
            && cached.LastWriteUtc == info.LastWriteTimeUtc)
        {
            return cached.Info;
        }

        var ffmpeg = ResolveFfmpegPath(settings);
        // Without ffmpeg nothing is cached, so later calls search for it again.
        if (string.IsNullOrWhiteSpace(ffmpeg))
            return default;

        var probe = await runner.RunAsync(
                ffmpeg,
                "-hide_banner -i \"" + localFilePath + "\"",
                cancellationToken);

        // ffmpeg prints input details to standard error, so both streams are joined before
        // matching.
        var output = probe.StandardOutput + "\n" + probe.StandardError;
        int? totalSeconds = null;
        var durationMatch = DurationRegex.Match(output);
        // The length is hours, minutes and seconds summed; a fraction of a second is dropped.
        if (durationMatch.Success)
            totalSeconds = int.Parse(durationMatch.Groups[1].Value) * 3600 + int.Parse(durationMatch.Groups[2].Value) * 60
                + (int)double.Parse(durationMatch.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);

        var nameMatch = FileNameRegex.Match(output);
        string? label = nameMatch.Success ? nameMatch.Groups[1].Value : null;

        var rangeMatch = TimeRangeRegex.Match(output);
        var result = new DeviceInfo(totalSeconds, label, rangeMatch.Success ? rangeMatch.Groups[1].Value : null);
        MediaProbeCache[resolvedFull] = new CacheEntry(info.Length, info.LastWriteTimeUtc, result);
        return result;
    }

    private static readonly ConcurrentDictionary<string, CacheEntry> MediaProbeCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly Regex DurationRegex = new(
        @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)",
        RegexOptions.CultureInvariant);

    private static readonly Regex FileNameRegex = new(
        @"^.+?/([^/]+):\s*$",
        RegexOptions.CultureInvariant);

    private static readonly Regex TimeRangeRegex = new(
        @"(\d+):(\d+):(\d+(?:\.\d+)?)-(\d+):(\d+):(\d+(?:\.\d+)?)",
        RegexOptions.CultureInvariant);

    public readonly record struct DeviceInfo(
        int? Seconds,
        string? Label,
        string? TimeRange);

    private readonly record struct CacheEntry(
        long Length,
        DateTime LastWriteUtc,
        DeviceInfo Info);
}
