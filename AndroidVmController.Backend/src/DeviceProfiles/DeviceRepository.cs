using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using AndroidVmController.Models;
using Data;
using Npgsql;

namespace DeviceProfiles;

public sealed partial class DeviceRepository
{
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private static DateTime lastFailedProbe = DateTime.MinValue;
    private static readonly TimeSpan probeCooldown = TimeSpan.FromSeconds(10);

    private readonly DatabaseSettings settings;

    public DeviceRepository(DatabaseSettings settings)
    {
        this.settings = settings;
    }

    public static async Task<bool> CanConnectAsync(DatabaseSettings settings, CancellationToken cancellationToken = default)
    {
        if (!settings.Enabled)
        {
            return false;
        }

        // While less than 10 seconds have passed since a failed probe, this reports unreachable
        // without trying. The timestamp is static, so every instance shares the pause.
        if (DateTime.UtcNow - lastFailedProbe < probeCooldown)
        {
            return false;
        }

        try
        {
            var builder = new NpgsqlConnectionStringBuilder(settings.ConnectionString);
            using var tcpClient = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // This caps the attempt at 500 ms, and the caller's token can still cancel sooner.
            cts.CancelAfter(TimeSpan.FromMilliseconds(500));
            // This is only a TCP connect, so credentials and the database itself go unchecked.
            await tcpClient.ConnectAsync(builder.Host ?? "127.0.0.1", builder.Port, cts.Token);
            lastFailedProbe = DateTime.MinValue;
            return true;
        }
        catch
        {
            // Any failure, including cancellation by the caller, starts the pause.
            lastFailedProbe = DateTime.UtcNow;
            return false;
        }
    }

    private static string MergeJson(string baseJson, string overlayJson)
    {
        try
        {
            var target = !string.IsNullOrWhiteSpace(baseJson)
                ? JsonNode.Parse(baseJson) as JsonObject ?? new JsonObject()
                : new JsonObject();
            if (JsonNode.Parse(overlayJson) is not JsonObject overlay)
            {
                return target.ToJsonString();
            }

            // Shallow merge: top-level overlay keys replace whole values, so {"a":1,"b":{"x":1}}
            // plus {"b":{"y":2}} gives {"a":1,"b":{"y":2}}. Nodes are cloned because a node can
            // belong to only one parent.
            foreach (var pair in overlay.ToList())
            {
                target[pair.Key] = pair.Value?.DeepClone();
            }

            return target.ToJsonString();
        }
        catch
        {
            // If parsing fails, the overlay text is returned unchanged.
            return overlayJson;
        }
    }

    private async Task EnsureDatabaseExistsAsync(CancellationToken cancellationToken)
    {
        var workingBuilder = new NpgsqlConnectionStringBuilder(settings.ConnectionString);
        var targetDatabase = string.IsNullOrWhiteSpace(workingBuilder.Database) ? "querytest1" : workingBuilder.Database;
        // This connects to "postgres" because the target database may not exist yet.
        var maintenanceBuilder = new NpgsqlConnectionStringBuilder(workingBuilder.ConnectionString)
        {
            Database = "postgres"
        };

        await using var connection = new NpgsqlConnection(maintenanceBuilder.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        await using var existsCommand = connection.CreateCommand();
        existsCommand.CommandText = "SELECT 1 FROM pg_database WHERE datname = @db_name LIMIT 1;";
        existsCommand.Parameters.AddWithValue("db_name", targetDatabase);
        var existing = await existsCommand.ExecuteScalarAsync(cancellationToken);
        if (existing is not null)
        {
            return;
        }

        await using var createCommand = connection.CreateCommand();
        createCommand.CommandText = $"CREATE DATABASE {QuoteIdentifier(targetDatabase)};";
        // If another creator acts between the check and this command, PostgreSQL raises 42P04 or
        // 23505, and both count as success.
        try
        {
            await createCommand.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (PostgresException ex) when (ex.SqlState == "42P04" || ex.SqlState == "23505")
        {
        }
    }

    private static string BuildDeviceKey(FrontendEmulatorDevice device)
    {
        return $"{device.Provider}{Messages.efx()}{device.Index}";
    }

    private static string QuoteIdentifier(string value)
    {
        return Messages.enm() + value.Replace(Messages.enm(), Messages.eou()) + Messages.enm();
    }
}
