/*
 * Drives an Android device over adb to start and diagnose a tun2socks tunnel. Each public entry
 * point first checks the serial (and proxy host) against a character pattern, then settles whether
 * adb's shell already runs as root. It then pushes a local binary plus generated config and script
 * text, runs cleanup, start and check commands, and returns a message string instead of throwing
 * on ordinary failures. Generated text travels through uniquely named local temp files that are
 * deleted after each push. PrepareRootAsync must run before any RunRootShellAsync call because it
 * sets the shared _rootShell flag that decides how commands are wrapped.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using AndroidVmController.Models;
using AndroidVmController.Services;
using Data;

namespace DeviceProfiles;

/// <summary>
/// 隧道控制：通过 adb 向 Android 设备推送 tun2socks、配置与启动脚本，并启动 / 诊断隧道。
/// </summary>
public sealed class TunnelController
{
    private readonly AppSettings _settings;
    private readonly CommandRunner _runner;

    /// <summary>
    /// Written in decimal with invariant culture into the generated config and start script; its
    /// text is passed through as is.
    /// </summary>
    public const int FilePermissions = 438;
    /// <summary>
    /// Appended after each route line and at several points of the start and diagnostic scripts.
    /// </summary>
    public const int TunSubnetOctet = 198;
    public const int ProxyPort = 8990;
    public const int DnsPort = 9000;
    public const int ControlPort = 9001;

    private const string Tun2SocksPath = "/data/local/tmp/orbit_tun2socks";
    private const string ConfigPath = "/data/local/tmp/orbit_tun.yml";
    private const string ScriptPath = "/data/local/tmp/orbit_tun.sh";
    private const string PidPath = "/data/local/tmp/orbit_tun.pid";
    private const string LogPath = "/data/local/tmp/orbit_tun.log";

    // 只允许可安全拼入 adb 参数与 shell 脚本的字符
    private static readonly Regex SafeArgumentPattern = new(@"^[A-Za-z0-9._:/\-]+$", RegexOptions.Compiled);

    /// <summary>
    /// Set only by PrepareRootAsync and read by RunRootShellAsync, so it reflects the most recent
    /// check on this instance, whichever serial that was.
    /// </summary>
    private bool _rootShell; // 记录 adb shell 是否已是 root 身份

    public TunnelController(AppSettings settings, CommandRunner runner)
    {
        _settings = settings;
        _runner = runner;
    }

    /// <summary>
    /// 启动隧道。
    /// </summary>
    public async Task<string> StartTunnelAsync(
        string serial,
        string host,
        int port,
        string dnsServers,
        string bypassHosts,
        CancellationToken cancellationToken = default)
    {
        // The serial may hold only letters, digits and . _ : / - characters, so "emulator-5554"
        // passes while "a b" or an empty string returns the same error message.
        if (string.IsNullOrWhiteSpace(serial) || !SafeArgumentPattern.IsMatch(serial)) return Messages.fpv();
        // Port must lie in 1..65535, and the host must match the same pattern, which admits IPv4
        // literals and host names.
        if (string.IsNullOrWhiteSpace(host) || port < 1 || port > 65535 || !SafeArgumentPattern.IsMatch(host))
            return Messages.fpw();

        // 0) 检测 root
        await PrepareRootAsync(serial, cancellationToken);

        // 1) 推送 tun2socks
        var binPath = ResolveTun2SocksPath();
        // Stops before touching the device when none of the candidate paths exists locally.
        if (binPath is null) return Messages.fpx();

        // The adb arguments are assembled from message pieces around the serial and the local
        // binary path; a failed push returns the message plus adb's stderr.
        var pushResult = await _runner.RunAsync(
            _settings.AdbPath,
            $"{Messages.emb()}{serial}{Messages.fca()}{binPath}{Messages.fcb()}{Messages.eli()}{Messages.enm()}",
            cancellationToken);
        if (!pushResult.Success) return Messages.fpy() + pushResult.StandardError;

        // 2) 写入配置
        var config = BuildConfig(host, port);
        // The config and script are pushed through temp files; each failure returns its own
        // message plus stderr, so later steps never run on a partial upload.
        var configResult = await PushContentAsync(serial, config, Messages.elk(), cancellationToken);
        if (!configResult.Success) return Messages.fpz() + configResult.StandardError;

        // 3) 写入启动脚本
        var script = BuildStartScript(host, dnsServers, bypassHosts);
        var scriptResult = await PushContentAsync(serial, script, Messages.fqa(), cancellationToken);
        if (!scriptResult.Success) return Messages.fqb() + scriptResult.StandardError;

        // Runs once both files are on the device; its result is not checked.
        await RunRootShellAsync(serial, Messages.fqc(), cancellationToken);

        // 4) 清理旧状态后启动
        await CleanupAsync(serial, cancellationToken);
        // Cleanup results are ignored, while the start result is kept so its output can be
        // included if the check fails.
        var startResult = await RunRootShellAsync(serial, Messages.fqd(), cancellationToken);

        // 5) 校验是否运行
        var checkResult = await RunRootShellAsync(serial, Messages.fqe(), cancellationToken);
        // Success needs both a successful check command and a marker string in its output;
        // otherwise the device log is read and combined with the start output, then trimmed.
        if (checkResult.Success && checkResult.StandardOutput.Contains(Messages.fqf(), StringComparison.Ordinal))
            return Messages.fqi();

        var logResult = await RunRootShellAsync(serial, Messages.fqg(), cancellationToken);
        return (Messages.fqh() + startResult.StandardError + startResult.StandardOutput + Messages.elg()
            + logResult.StandardOutput + Messages.egw()).Trim();
    }

    /// <summary>在设备上执行诊断。</summary>
    public async Task<string> DiagnoseAsync(string serial, CancellationToken cancellationToken = default)
    {
        // Same serial rule as StartTunnelAsync.
        if (string.IsNullOrWhiteSpace(serial) || !SafeArgumentPattern.IsMatch(serial)) return Messages.fpv();

        await PrepareRootAsync(serial, cancellationToken);

        var script = BuildDiagnosticScript();
        var pushResult = await PushContentAsync(serial, script, Messages.fqj(), cancellationToken);
        // If the script cannot be pushed, an inline command built from the same ports and octet
        // runs instead, so diagnostics still happen.
        if (pushResult.Success)
            await RunRootShellAsync(serial, Messages.fqk(), cancellationToken);
        else
            await RunRootShellAsync(serial, BuildInlineDiagnosticCommand(), cancellationToken);

        // The returned message is fixed and does not depend on any command's outcome.
        await RunRootShellAsync(serial, Messages.fql(), cancellationToken);
        return Messages.fqm();
    }

    // =======================================================================
    //  内部工具
    // =======================================================================

    /// <summary>清理设备上的旧隧道状态。</summary>
    private async Task CleanupAsync(string serial, CancellationToken cancellationToken)
    {
        await RunRootShellAsync(serial, Messages.fpq(), cancellationToken);
        await RunRootShellAsync(serial, Messages.fpr(), cancellationToken);
        await RunRootShellAsync(serial, Messages.fps(), cancellationToken);
    }

    /// <summary>解析本地 tun2socks 可执行文件。</summary>
    private static string? ResolveTun2SocksPath()
    {
        // Checked in order: two file names under the application base directory, then the first
        // name under the current directory; the first existing file wins.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, Messages.eki(), Messages.ekj()),
            Path.Combine(AppContext.BaseDirectory, Messages.eki(), Messages.ekk()),
            Path.Combine(Directory.GetCurrentDirectory(), Messages.eki(), Messages.ekj()),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>生成 tun2socks 配置。</summary>
    private static string BuildConfig(string host, int port)
    {
        // Invariant culture keeps the digits independent of the process's current culture.
        return Messages.ekl() + port.ToString(CultureInfo.InvariantCulture)
            + Messages.ekm() + host
            + Messages.ekn() + FilePermissions.ToString(CultureInfo.InvariantCulture)
            + Messages.eko() + Messages.ekp()
            + Messages.ekq() + Messages.ekr()
            + Messages.eks();
    }

    /// <summary>生成启动脚本。</summary>
    private static string BuildStartScript(string host, string dnsServers, string bypassHosts)
    {
        // Ordinal set with four fixed entries, so a user entry equal to one of them, or repeated,
        // yields only one route line.
        var hosts = new HashSet<string>(StringComparer.Ordinal)
        {
            Messages.ekt(), Messages.eku(), Messages.ekv(), Messages.ekw()
        };
        // Either value may list several entries separated by commas or spaces; each entry must
        // match the pattern on its own, and one that does not is dropped.
        foreach (var entry in $"{dnsServers},{bypassHosts}".Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (SafeArgumentPattern.IsMatch(entry))
                hosts.Add(entry);

        var routes = new StringBuilder();
        foreach (var entry in hosts)
        {
            // One route line per entry, combining the entry, the proxy host and the subnet octet.
            routes.AppendLine($"{Messages.ekx()}{entry}{Messages.eky()}{host}{Messages.ekz()}{TunSubnetOctet}");
        }

        var subnet = Messages.ela();
        if (TryGetIpv4Bytes(host, out var bytes) && bytes.Length == 4)
        {
            subnet = $"{bytes[0]}{Messages.eer()}{bytes[1]}{Messages.eer()}{bytes[2]}{Messages.elb()}";
        }

        // Ports, octet, subnet and routes are spliced between fixed message fragments in a fixed
        // order, so the fragments and values must stay aligned.
        return Messages.elc() + ProxyPort
            + Messages.eld() + DnsPort
            + Messages.eld() + ControlPort
            + Messages.ele() + TunSubnetOctet
            + Messages.elf() + Messages.ekp()
            + Messages.elg() + Messages.ekr()
            + Messages.elh() + Messages.eli()
            + Messages.elj() + Messages.eli()
            + Messages.elg() + Messages.elk()
            + Messages.ell() + subnet
            + Messages.ekz() + TunSubnetOctet
            + Messages.elm() + routes
            + Messages.eln() + TunSubnetOctet
            + Messages.elo() + subnet
            + Messages.elp() + ProxyPort
            + Messages.elq() + FilePermissions
            + Messages.elp() + DnsPort
            + Messages.elr() + TunSubnetOctet
            + Messages.els() + ControlPort
            + Messages.elt();
    }

    /// <summary>生成诊断脚本。</summary>
    private static string BuildDiagnosticScript()
    {
        return Messages.elu() + ControlPort
            + Messages.eld() + DnsPort
            + Messages.eld() + ProxyPort
            + Messages.ele() + TunSubnetOctet
            + Messages.elv() + Messages.ekr()
            + Messages.elw();
    }

    /// <summary>脚本推送失败时使用的内联诊断命令。</summary>
    private static string BuildInlineDiagnosticCommand()
    {
        return Messages.elx() + ControlPort
            + Messages.ely() + DnsPort
            + Messages.ely() + ProxyPort
            + Messages.elz() + TunSubnetOctet
            + Messages.ema();
    }

    /// <summary>
    /// Returns false with an empty array for unparsable text and for non-IPv4 addresses such as
    /// "::1".
    /// </summary>
    private static bool TryGetIpv4Bytes(string address, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (!IPAddress.TryParse(address, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return false;
        bytes = ip.GetAddressBytes();
        return true;
    }

    /// <summary>检测 shell 身份，必要时发出一次提权请求，等待后重新检测并缓存结果。</summary>
    private async Task PrepareRootAsync(string serial, CancellationToken cancellationToken)
    {
        // The identity output is searched for a marker string; a match means commands can run
        // without the root wrapper.
        var identity = await RunShellAsync(serial, Messages.fpn(), cancellationToken);
        if (identity.StandardOutput.Contains(Messages.fdi(), StringComparison.Ordinal))
        {
            _rootShell = true;
            return;
        }

        // One elevation request is sent, followed by an 800 ms wait and a second adb command,
        // before the identity is checked again; cancelling during the delay throws.
        await _runner.RunAsync(_settings.AdbPath, Messages.emb() + serial + Messages.fpo(), cancellationToken);
        await Task.Delay(800, cancellationToken);
        await _runner.RunAsync(_settings.AdbPath, Messages.emb() + serial + Messages.fpp(), cancellationToken);

        identity = await RunShellAsync(serial, Messages.fpn(), cancellationToken);
        // Stays false when the marker is still absent, which makes RunRootShellAsync wrap every
        // later command.
        _rootShell = identity.StandardOutput.Contains(Messages.fdi(), StringComparison.Ordinal);
    }

    /// <summary>执行 adb shell 命令。</summary>
    private Task<CommandResult> RunShellAsync(string serial, string command, CancellationToken cancellationToken)
    {
        // Every plain shell call goes through here, with the command appended after the serial and
        // a message separator.
        return _runner.RunAsync(_settings.AdbPath, Messages.emb() + serial + Messages.emc() + command, cancellationToken);
    }

    /// <summary>以 root 身份执行 shell 命令。</summary>
    private Task<CommandResult> RunRootShellAsync(string serial, string command, CancellationToken cancellationToken)
    {
        // Without root, the command is placed between two message fragments instead of being sent
        // directly.
        if (_rootShell)
            return RunShellAsync(serial, command, cancellationToken);
        return _runner.RunAsync(
            _settings.AdbPath,
            $"{Messages.emb()}{serial}{Messages.emd()}{command}{Messages.eme()}",
            cancellationToken);
    }

    /// <summary>将内容写入本地临时文件（UTF-8 无 BOM）后推送到设备。</summary>
    private async Task<CommandResult> PushContentAsync(
        string serial,
        string content,
        string remotePath,
        CancellationToken cancellationToken)
    {
        // A fresh GUID in the file name keeps concurrent pushes from sharing a temp file.
        var tempLocal = Path.Combine(
            Path.GetTempPath(),
            $"{Messages.fpt()}{Guid.NewGuid().ToString(Messages.een())}{Messages.fpu()}");
        // Every occurrence of one message sequence is replaced with another before writing, so the
        // device receives the adjusted text.
        var normalized = content.Replace(Messages.ere(), Messages.elj());

        // UTF8Encoding(false) writes no byte order mark, so the file starts directly with its
        // content.
        await File.WriteAllTextAsync(tempLocal, normalized, new UTF8Encoding(false), cancellationToken);
        try
        {
            return await _runner.RunAsync(
                _settings.AdbPath,
                $"{Messages.emb()}{serial}{Messages.fca()}{tempLocal}{Messages.fcb()}{remotePath}{Messages.enm()}",
                cancellationToken);
        }
        finally
        {
            // Deletion runs whether the push returns or throws, and any delete error is swallowed
            // so it cannot replace the push result.
            try { File.Delete(tempLocal); } catch { /* 忽略清理异常 */ }
        }
    }
}
