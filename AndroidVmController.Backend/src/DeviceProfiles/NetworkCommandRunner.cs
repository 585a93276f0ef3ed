using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using AndroidVmController.Services;
using Data;

namespace DeviceProfiles;

/// <summary>
/// Applies or probes addresses on a named interface through a helper tool. Addresses that fail with
/// a recognised error are batched into one elevated script run. Results are keyed by address text.
/// </summary>
public sealed class NetworkCommandRunner
{
    private readonly CommandRunner commandRunner;

    public NetworkCommandRunner(CommandRunner commandRunner)
    {
        this.commandRunner = commandRunner;
    }

    public async Task<IReadOnlyDictionary<string, CommandResult>> RunOnAddressesAsync(
        string interfaceName,
        IReadOnlyList<IPAddress> addresses,
        CancellationToken cancellationToken = default)
    {
        // Keys are the address text. Together with Distinct below, a duplicate address is
        // processed once and yields a single entry.
        var results = new Dictionary<string, CommandResult>(StringComparer.OrdinalIgnoreCase);

        // The interface name is interpolated into helper arguments and script lines. Names
        // containing quotes, backtick, $, ;, &, | or line breaks are refused, and every requested
        // address gets the same -1 error.
        if (string.IsNullOrWhiteSpace(interfaceName) || !IsSafeInterfaceName(interfaceName))
        {
            foreach (var ip in addresses)
            {
                results[ip.ToString()] = new CommandResult(-1, Messages.NoOutput(), Messages.NoInterfaceError());
            }

            return results;
        }

        var fallbackCandidates = new List<IPAddress>();
        foreach (var ip in addresses.Distinct())
        {
            var address = ip.ToString();
            if (HasIpv6Address(interfaceName, ip))
            {
                results[address] = new CommandResult(0, Messages.AlreadyRoutedPrefix() + address, Messages.NoOutput());
                continue;
            }

            var result = await RunHelperOnAddressAsync(interfaceName, ip, cancellationToken);
            // The helper can fail while the address still ends up on the interface, or it can
            // report that the address was already applied. Both cases count as success, with exit
            // code 0 and a synthesized message in place of the helper's result.
            if (result.Success
                || HasAlreadyAppliedMarker(result)
                || HasIpv6Address(interfaceName, ip))
            {
                results[address] = result.Success
                    ? result
                    : new CommandResult(0, Messages.AlreadyRoutedPrefix() + address, Messages.NoOutput());
                continue;
            }

            // Only recognised failure texts are retried in the elevated batch. Any other failure
            // is returned as is.
            if (HasKnownFailure(result))
            {
                fallbackCandidates.Add(ip);
                continue;
            }

            results[address] = result;
        }

        if (fallbackCandidates.Count == 0)
        {
            return results;
        }

        var fallbackResult = await RunElevatedScriptAsync(interfaceName, fallbackCandidates, cancellationToken);

        foreach (var ip in fallbackCandidates)
        {
            var address = ip.ToString();
            // All fallback addresses shared one elevated run, so a declined prompt fails each of
            // them.
            if (fallbackResult.Declined)
            {
                results[address] = new CommandResult(-1, Messages.NoOutput(), Messages.ElevationCancelledError());
            }
            // The script's output is shared by the whole batch, so its already-applied marker
            // speaks for an address only when that address ran alone.
            else if (HasIpv6Address(interfaceName, ip) || (fallbackCandidates.Count == 1 && HasAlreadyAppliedMarker(fallbackResult.Result)))
            {
                results[address] = new CommandResult(0, Messages.AlreadyRoutedIpv6Prefix() + address, Messages.NoOutput());
            }
            else
            {
                // A successful script run still counts as an error when the address did not appear
                // on the interface. A failed run is passed through unchanged.
                results[address] = !fallbackResult.Result.Success
                    ? fallbackResult.Result
                    : new CommandResult(
                        -1,
                        fallbackResult.Result.StandardOutput,
                        $"{Messages.FallbackErrorStart()}{address}{Messages.FallbackErrorMiddle()}{interfaceName}{Messages.FallbackErrorEnd()}");
            }
        }

        return results;
    }

    /// <summary>
    /// Cancelling the token can cancel the continuation itself, so the returned task may end
    /// cancelled instead of with a result. A faulted batch is rethrown by task.Result, wrapped in
    /// an AggregateException.
    /// </summary>
    public Task<CommandResult> RunOnAddressAsync(
        string interfaceName,
        IPAddress ip,
        CancellationToken cancellationToken = default)
        => RunOnAddressesAsync(interfaceName, [ip], cancellationToken).ContinueWith(task =>
        {
            var key = ip.ToString();
            // A missing key yields exit code -1 with an unknown-result error instead of an
            // exception.
            if (task.Result.TryGetValue(key, out var result))
            {
                return result;
            }

            return new CommandResult(-1, Messages.NoOutput(), Messages.UnknownResultError());
        }, cancellationToken);

    public async Task<IReadOnlyDictionary<string, CommandResult>> RunOnAddressesWithFallbackAsync(
        string interfaceName,
        IReadOnlyList<IPAddress> addresses,
        CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<string, CommandResult>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(interfaceName) || !IsSafeInterfaceName(interfaceName))
        {
            foreach (var ip in addresses)
            {
                results[ip.ToString()] = new CommandResult(-1, Messages.NoOutput(), Messages.NoInterfaceError());
            }

            return results;
        }

        var fallback = new List<IPAddress>();
        foreach (var ip in addresses.Distinct())
        {
            var address = ip.ToString();
            // Router-advertised addresses are reported with exit code 0 and left untouched.
            if (IsRouterAdvertised(interfaceName, ip))
            {
                results[address] = new CommandResult(0, Messages.RouterAdvertisedPrefix() + address, Messages.NoOutput());
                continue;
            }

            // IPv4 addresses always end up here, because HasIpv6Address matches only IPv6 entries.
            if (!HasIpv6Address(interfaceName, ip))
            {
                results[address] = new CommandResult(0, Messages.NoIpv6AddressPrefix() + address, Messages.NoOutput());
                continue;
            }

            var result = await RunFallbackHelperOnAddressAsync(interfaceName, ip, cancellationToken);
            // The address no longer being present counts as done, even when the helper reported
            // failure.
            if (result.Success || !HasIpv6Address(interfaceName, ip))
            {
                results[address] = result.Success ? result : new CommandResult(0, Messages.AlreadyConfiguredPrefix() + address, Messages.NoOutput());
            }
            else if (HasKnownFailure(result))
            {
                fallback.Add(ip);
            }
            else
            {
                results[address] = result;
            }
        }

        if (fallback.Count == 0)
        {
            return results;
        }

        var batch = await RunElevatedProbeAsync(interfaceName, fallback, cancellationToken);
        foreach (var ip in fallback)
        {
            var address = ip.ToString();
            if (batch.Declined)
            {
                results[address] = new CommandResult(-1, Messages.NoOutput(), Messages.ElevationCancelledError());
            }
            else
            {
                // Here success means the address is gone. If it is still present, a failed run is
                // passed through and a successful run becomes an error that keeps the script
                // output. If it has vanished, the address is reported as configured with exit code
                // 0.
                results[address] = HasIpv6Address(interfaceName, ip)
                    ? !batch.Result.Success
                        ? batch.Result
                        : new CommandResult(-1, batch.Result.StandardOutput, $"{Messages.FallbackErrorStart()}{address}{Messages.FallbackProbeErrorMiddle()}{interfaceName}{Messages.FallbackErrorEnd()}")
                    : new CommandResult(0, Messages.AlreadyConfiguredPrefix() + address, Messages.NoOutput());
            }
        }

        return results;
    }

    private async Task<CommandResult> RunHelperOnAddressAsync(string interfaceName, IPAddress ip, CancellationToken cancellationToken)
    {
        var address = ip.ToString();
        return await commandRunner.RunAsync(
            Messages.HelperExecutable(),
            $"{Messages.HelperRouteArgumentsStart()}{interfaceName}{Messages.ArgumentSeparator()}{address}{Messages.HelperRouteArgumentsEnd()}",
            cancellationToken);
    }

    private async Task<CommandResult> RunFallbackHelperOnAddressAsync(string interfaceName, IPAddress ip, CancellationToken cancellationToken)
    {
        var address = ip.ToString();
        return await commandRunner.RunAsync(
            Messages.HelperExecutable(),
            $"{Messages.HelperProbeArgumentsStart()}{interfaceName}{Messages.ArgumentSeparator()}{address}{Messages.HelperProbeArgumentsEnd()}",
            cancellationToken);
    }

    private static async Task<(CommandResult Result, bool Declined)> RunElevatedScriptAsync(string interfaceName, IReadOnlyList<IPAddress> addresses, CancellationToken cancellationToken)
    {
        // Fresh GUID file names keep concurrent runs in the shared temp folder apart. The finally
        // block removes both files whether or not the launch succeeded.
        var tempDirectory = Path.Combine(Path.GetTempPath(), Messages.TempFolderName());
        Directory.CreateDirectory(tempDirectory);
        var scriptPath = Path.Combine(tempDirectory, $"{Messages.ScriptFilePrefix()}{Guid.NewGuid().ToString(Messages.GuidFormat())}{Messages.ScriptExtension()}");
        var outputPath = Path.Combine(tempDirectory, $"{Messages.ScriptFilePrefix()}{Guid.NewGuid().ToString(Messages.GuidFormat())}{Messages.OutputExtension()}");

        var lines = new List<string>
        {
            Messages.ScriptHeaderLine1(),
            Messages.ScriptHeaderLine2(),
            Messages.ScriptHeaderLine3()
        };

        foreach (var ip in addresses)
        {
            // The output path is written into every script line because a shell-launched elevated
            // process cannot have its streams redirected, so this file is the script's only way to
            // return output.
            lines.Add($"{Messages.RouteScriptLineStart()}{interfaceName}{Messages.ArgumentSeparator()}{ip}{Messages.RouteScriptLineMiddle()}{outputPath}{Messages.ScriptLineEnd()}");
        }

        lines.Add(Messages.ScriptFooterLine());

        // The script is written without a byte order mark, so the first header line reaches the
        // shell unchanged.
        await File.WriteAllLinesAsync(scriptPath, lines, new UTF8Encoding(false), cancellationToken);

        try
        {
            // The shell comes from an environment variable when it is set, otherwise from a
            // default. The elevation verb requires UseShellExecute.
            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.GetEnvironmentVariable(Messages.ShellVariableName()) ?? Messages.DefaultShell(),
                Arguments = Messages.ShellArgumentsPrefix() + scriptPath + Messages.ShellArgumentsSuffix(),
                UseShellExecute = true,
                Verb = Messages.ElevationVerb(),
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return (new CommandResult(-1, Messages.NoOutput(), Messages.LaunchFailedError()), false);
            }

            // The output file is read only after exit. If the file is absent, the result carries
            // the no-output text together with the process exit code.
            await process.WaitForExitAsync(cancellationToken);
            var output = File.Exists(outputPath)
                ? await File.ReadAllTextAsync(outputPath, cancellationToken)
                : Messages.NoOutput();

            return (new CommandResult(process.ExitCode, output, Messages.NoOutput()), false);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The code treats native error 1223 as the user declining elevation. The true flag
            // makes callers mark every batched address as cancelled instead of passing on a
            // generic failure.
            return (new CommandResult(-1, Messages.NoOutput(), Messages.ElevationCancelledError()), true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other launch or I/O failure becomes exit code -1 with the exception message, and
            // it is never reported as a cancellation; the caller's cancellation is passed on.
            return (new CommandResult(-1, Messages.NoOutput(), ex.Message), false);
        }
        finally
        {
            TryDelete(scriptPath);
            TryDelete(outputPath);
        }
    }

    private static async Task<(CommandResult Result, bool Declined)> RunElevatedProbeAsync(string interfaceName, IReadOnlyList<IPAddress> addresses, CancellationToken cancellationToken)
    {
        var tempDirectory = Path.Combine(Path.GetTempPath(), Messages.TempFolderName());
        Directory.CreateDirectory(tempDirectory);
        var scriptPath = Path.Combine(tempDirectory, $"{Messages.ProbeScriptFilePrefix()}{Guid.NewGuid().ToString(Messages.GuidFormat())}{Messages.ScriptExtension()}");
        var outputPath = Path.Combine(tempDirectory, $"{Messages.ProbeScriptFilePrefix()}{Guid.NewGuid().ToString(Messages.GuidFormat())}{Messages.OutputExtension()}");

        var lines = new List<string>
        {
            Messages.ScriptHeaderLine1(),
            Messages.ScriptHeaderLine2(),
            Messages.ScriptHeaderLine3()
        };

        foreach (var ip in addresses)
        {
            // As in the route script, each probe line writes to the shared output file, which is
            // read back as the elevated run's standard output.
            lines.Add($"{Messages.ProbeScriptLineStart()}{interfaceName}{Messages.ArgumentSeparator()}{ip}{Messages.ProbeScriptLineMiddle()}{outputPath}{Messages.ScriptLineEnd()}");
        }

        lines.Add(Messages.ScriptFooterLine());

        await File.WriteAllLinesAsync(scriptPath, lines, new UTF8Encoding(false), cancellationToken);

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.GetEnvironmentVariable(Messages.ShellVariableName()) ?? Messages.DefaultShell(),
                Arguments = Messages.ShellArgumentsPrefix() + scriptPath + Messages.ShellArgumentsSuffix(),
                UseShellExecute = true,
                Verb = Messages.ElevationVerb(),
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return (new CommandResult(-1, Messages.NoOutput(), Messages.LaunchFailedError()), false);
            }

            await process.WaitForExitAsync(cancellationToken);
            var output = File.Exists(outputPath)
                ? await File.ReadAllTextAsync(outputPath, cancellationToken)
                : Messages.NoOutput();

            return (new CommandResult(process.ExitCode, output, Messages.NoOutput()), false);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return (new CommandResult(-1, Messages.NoOutput(), Messages.ElevationCancelledError()), true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (new CommandResult(-1, Messages.NoOutput(), ex.Message), false);
        }
        finally
        {
            TryDelete(scriptPath);
            TryDelete(outputPath);
        }
    }

    public static bool IsRouterAdvertised(string interfaceName, IPAddress ip)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!nic.Name.Equals(interfaceName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.Equals(ip))
                {
                    // The first matching entry decides. An unknown interface or address gives
                    // false.
                    return unicast.PrefixOrigin == PrefixOrigin.RouterAdvertisement;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first interface that holds the address in either family, or null when none does.
    /// </summary>
    public static string? FindInterfaceName(IPAddress ip)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.Equals(ip))
                {
                    return nic.Name;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only interfaces that are up and are neither loopback nor tunnel are scanned. One interface
    /// can contribute several manually assigned addresses that pass AddressFilter.
    /// </summary>
    public static IReadOnlyList<(string Interface, IPAddress Gateway)> GetManualUpAddresses()
    {
        var candidates = new List<(string Interface, IPAddress Gateway)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            var type = nic.NetworkInterfaceType;
            if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.PrefixOrigin == PrefixOrigin.Manual && AddressFilter.IsIpv4GatewayCandidate(unicast.Address))
                {
                    candidates.Add((nic.Name, unicast.Address));
                }
            }
        }

        return candidates;
    }

    /// <summary>
    /// Interface names compare case-insensitively. An IPv4 address never matches.
    /// </summary>
    public static bool HasIpv6Address(string interfaceName, IPAddress ip)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!nic.Name.Equals(interfaceName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetworkV6 && unicast.Address.Equals(ip))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Markers match case-insensitively anywhere in the stdout and stderr text joined together.
    /// </summary>
    public static bool HasKnownFailure(CommandResult result)
    {
        var text = result.StandardOutput + Messages.OutputSeparator() + result.StandardError;
        return text.Contains(Messages.KnownFailureMarker1(), StringComparison.OrdinalIgnoreCase)
               || text.Contains(Messages.KnownFailureMarker2(), StringComparison.OrdinalIgnoreCase)
               || text.Contains(Messages.KnownFailureMarker3(), StringComparison.OrdinalIgnoreCase)
               || text.Contains(Messages.KnownFailureMarker4(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasAlreadyAppliedMarker(CommandResult result)
    {
        var text = result.StandardOutput + Messages.OutputSeparator() + result.StandardError;
        return text.Contains(Messages.AlreadyAppliedMarker1(), StringComparison.OrdinalIgnoreCase)
               || text.Contains(Messages.AlreadyAppliedMarker2(), StringComparison.OrdinalIgnoreCase)
               || text.Contains(Messages.AlreadyAppliedMarker3(), StringComparison.OrdinalIgnoreCase)
               || text.Contains(Messages.AlreadyAppliedMarker4(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSafeInterfaceName(string interfaceName)
        => interfaceName.IndexOfAny(new[] { '\'', '"', '`', '$', ';', '&', '|', '\r', '\n' }) < 0;

    /// <summary>
    /// Errors are swallowed, so cleanup in a finally block cannot replace the result being
    /// returned.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort only.
        }
    }
}
