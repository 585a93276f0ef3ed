using System.Diagnostics;
using AndroidVmController.Models;
using AndroidVmController.Services;
using DeviceProfiles;

namespace Backend.Tests.Library;

/// <summary>
/// Runs the length check through Debian's ffmpeg, linked as ffmpeg.exe in the LDPlayer folder.
/// </summary>
public sealed class LdPlayerCliTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ldcli-").FullName;

    [Theory]
    [InlineData(30, false)]
    [InlineData(27, true)]
    public async Task ClipLongerThanTheLimitIsRefused(int seconds, bool passes)
    {
        // The check looks for ffmpeg.exe under LdPlayerRoot, so a link to the system binary is
        // placed there.
        File.CreateSymbolicLink(Path.Combine(_dir, "ffmpeg.exe"), "/usr/bin/ffmpeg");
        string clip = Path.Combine(_dir, $"clip{seconds}.mp4");
        // lavfi testsrc at one frame per second gives a clip exactly `seconds` long; 32x32 keeps
        // it small.
        using (var ffmpeg = Process.Start("/usr/bin/ffmpeg", ["-v", "error", "-f", "lavfi", "-i", $"testsrc=size=32x32:rate=1:duration={seconds}", clip])!)
        {
            await ffmpeg.WaitForExitAsync();
        }

        // With a limit of 28, the 27-second clip passes with a null result and the 30-second one
        // fails.
        var result = await LdPlayerCli.CheckClipLengthAsync(new AppSettings { LdPlayerRoot = _dir }, new CommandRunner(), clip, 28);

        if (passes)
        {
            Assert.Null(result);
        }
        else
        {
            Assert.Equal(-1, result!.ExitCode);
            Assert.StartsWith($"clip30.mp4：長度 30 秒", result.StandardError);
        }
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }
}
