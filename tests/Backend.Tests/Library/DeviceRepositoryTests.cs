using AndroidVmController.Models;
using AndroidVmController.Services;
using Data;
using DeviceProfiles;
using Npgsql;

namespace Backend.Tests.Library;

/// <summary>
/// Runs against the throwaway PostgreSQL that run-tests.sh starts. The probe's pause is static, so
/// every test that starts it waits it out before it ends.
/// </summary>
public sealed class DeviceRepositoryTests
{
    /// <summary>
    /// Nothing is expected to listen on port 1 of loopback, so every call against this string fails
    /// to connect.
    /// </summary>
    private const string Down = "Host=127.0.0.1;Port=1;Username=postgres";

    private static readonly FrontendEmulatorDevice Device = new() { Provider = "ldplayer", Index = 0 };

    private static string Live => Environment.GetEnvironmentVariable("BACKEND_TEST_PG")
        ?? throw new InvalidOperationException("BACKEND_TEST_PG is not set: run ./run-tests.sh, which starts PostgreSQL and sets it.");

    [Fact]
    public async Task UnreachableServerFailsEveryCallThenPausesTheProbe()
    {
        var repository = Repository(Down);
        var results = await RunEachCommand(repository);
        await repository.DeleteByIdAsync(Guid.NewGuid());
        await repository.UpdateDeviceAsync(Device, "label", "group", "status");

        // A failed call reports exit code -1 with the repository's message on standard error
        // instead of throwing.
        Assert.All(results, result => Assert.Equal((-1, Messages.fvm()), (result.ExitCode, result.StandardError)));
        await AssertNothingLoaded(repository);
        // The pause holds for any server, even one that is up.
        Assert.False(await DeviceRepository.CanConnectAsync(Settings(Live)));
        // The pause must end within 10.5 seconds for the next assertion to hold. Waiting it out
        // also keeps the static pause from reaching later tests.
        await Task.Delay(TimeSpan.FromSeconds(10.5));
        Assert.True(await DeviceRepository.CanConnectAsync(Settings(Live)));
    }

    [Fact]
    public async Task DisabledDatabaseSkipsTheProbeAndTheServer()
    {
        var repository = Repository(Down, enabled: false);

        var results = await RunEachCommand(repository);
        await repository.DeleteByIdAsync(Guid.NewGuid());
        await repository.UpdateDeviceAsync(Device, "label", "group", "status");

        // When disabled, every command reports exit code 0 with its message on standard output,
        // without contacting a server.
        Assert.All(results, result => Assert.Equal((0, Messages.fvl()), (result.ExitCode, result.StandardOutput)));
        await AssertNothingLoaded(repository);
        // A disabled setting reports no connection even when the server is up.
        Assert.False(await DeviceRepository.CanConnectAsync(Settings(Live, enabled: false)));
        // No failed probe was made, so no pause started.
        Assert.True(await DeviceRepository.CanConnectAsync(Settings(Live)));
    }

    [Fact]
    public async Task MissingDatabaseIsCreatedOnlyOnce()
    {
        // A fresh name on every run keeps the count of one from being affected by earlier runs.
        string name = "repo_" + Guid.NewGuid().ToString("N");
        var repository = Repository(Live + ";Database=" + name);

        var first = await repository.InitializeDatabaseAsync();
        var second = await repository.InitializeDatabaseAsync();

        // The name is matched inside the created one, as the quoting around it is a hidden text.
        await using var connection = new NpgsqlConnection(Live);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname LIKE '%' || @name || '%'", connection);
        command.Parameters.AddWithValue("name", name);
        Assert.Equal(1L, await command.ExecuteScalarAsync());
        // The second call must report exactly what the first did, so an existing database is not
        // treated as an error.
        Assert.Equal((first.ExitCode, first.StandardError), (second.ExitCode, second.StandardError));
    }

    [Fact]
    public async Task ServerErrorsInLoadsAndDeleteAreSwallowed()
    {
        // Even against the live server, the delete of an unknown id and the loads must neither
        // throw nor return rows.
        var repository = Repository(Live);

        await repository.DeleteByIdAsync(Guid.NewGuid());

        await AssertNothingLoaded(repository);
    }

    /// <summary>
    /// The commands run one after another, so each one meets the state the previous one left,
    /// including a pause begun by an earlier failure.
    /// </summary>
    private static async Task<CommandResult[]> RunEachCommand(DeviceRepository repository) => new[]
    {
        await repository.InitializeDatabaseAsync(),
        await repository.RecordEventAsync("started", new { }),
        await repository.QueryCountAsync(CancellationToken.None),
        await repository.RecordBatchAsync(Guid.NewGuid(), "launch", new { }, [], CancellationToken.None),
        await repository.SyncDevicesAsync([Device], CancellationToken.None)
    };

    private static async Task AssertNothingLoaded(DeviceRepository repository)
    {
        Assert.Empty(await repository.LoadJsonKvAsync());
        Assert.Empty(await repository.LoadCloudJsonKvOnlyAsync());
        Assert.Empty(await repository.LoadSpoofStatusesAsync());
    }

    private static DatabaseSettings Settings(string connectionString, bool enabled = true) =>
        new() { Enabled = enabled, ConnectionString = connectionString };

    private static DeviceRepository Repository(string connectionString, bool enabled = true) =>
        new(Settings(connectionString, enabled));
}
