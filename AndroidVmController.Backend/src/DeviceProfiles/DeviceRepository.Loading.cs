using System.Text.Json;
using Npgsql;
using AndroidVmController.Models;
using Data;

namespace DeviceProfiles;

/// <summary>
/// Backed by PostgreSQL.
/// </summary>
public sealed partial class DeviceRepository
{
    public async Task<Dictionary<string, string>> LoadJsonKvAsync(CancellationToken ct = default)
    {
        // Keys differing only in case collapse into one entry, and the last row read wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!settings.Enabled) return result;
        // A disabled or unreachable database yields an empty result, which looks the same as an
        // empty table.
        if (!await CanConnectAsync(settings, ct)) return result;

        try
        {
            await using var conn = new NpgsqlConnection(settings.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.BuildJsonKvLoadAllSql();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                result[reader.GetString(0)] = reader.GetString(1);
        }
        catch { }

        // Any exception, cancellation included, ends up here after some rows may already have been
        // read, so callers can get a partial dictionary instead of an error.
        return result;
    }

    public async Task<Dictionary<string, string>> LoadCloudJsonKvOnlyAsync(CancellationToken ct = default)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!settings.Enabled) return result;
        if (!await CanConnectAsync(settings, ct)) return result;

        try
        {
            await using var conn = new NpgsqlConnection(settings.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.BuildJsonKvLoadCloudSql();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Raw keys that normalize to the same instance key overwrite each other, and the
                // last row read wins. Keys that normalize to blank are dropped.
                var key = ProxyRouting.NormalizeInstanceKey(reader.GetString(0));
                if (!string.IsNullOrWhiteSpace(key))
                    result[key] = reader.GetString(1);
            }
        }
        catch { }

        return result;
    }

    public async Task<Dictionary<string, SpoofStatus>> LoadSpoofStatusesAsync(CancellationToken ct = default)
    {
        var result = new Dictionary<string, SpoofStatus>(StringComparer.OrdinalIgnoreCase);

        if (!settings.Enabled) return result;
        if (!await CanConnectAsync(settings, ct)) return result;

        try
        {
            await using var conn = new NpgsqlConnection(settings.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = Messages.BuildSpoofStatusLoadAllSql();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var udid = reader.GetString(0);
                // Rows that deserialize to null and rows with malformed JSON are skipped.
                SpoofStatus? status;
                try { status = JsonSerializer.Deserialize<SpoofStatus>(reader.GetString(1), jsonOptions); }
                catch (JsonException) { continue; }
                if (status != null)
                    result[udid] = status;
            }
        }
        catch { }

        return result;
    }
}
