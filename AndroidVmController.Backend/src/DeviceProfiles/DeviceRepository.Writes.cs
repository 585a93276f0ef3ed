using System.Text.Json;
using AndroidVmController.Models;
using AndroidVmController.Services;
using Data;
using Npgsql;
using NpgsqlTypes;

namespace DeviceProfiles;

public sealed partial class DeviceRepository
{
    public async Task<CommandResult> InitializeDatabaseAsync(CancellationToken cancellationToken = default)
    {
        if (!settings.Enabled)
        {
            return new CommandResult(0, Messages.fvl(), Messages.eef());
        }

        // An unreachable server becomes a -1 result instead of an exception.
        if (!await CanConnectAsync(settings, cancellationToken))
        {
            return new CommandResult(-1, Messages.eef(), Messages.fvm());
        }

        try
        {
            // This runs before the connection below is opened.
            await EnsureDatabaseExistsAsync(cancellationToken);
            await using NpgsqlConnection connection = new NpgsqlConnection(settings.ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = Messages.fvn();
            await command.ExecuteNonQueryAsync(cancellationToken);
            return new CommandResult(0, Messages.fvo(), Messages.eef());
        }
        catch (Exception ex)
        {
            // The exception message goes into the error field with code -1.
            return new CommandResult(-1, Messages.eef(), ex.Message);
        }
    }

    /// <summary>
    /// Disabled settings, an unreachable server and any error all return silently, so the caller
    /// cannot tell whether a row was deleted.
    /// </summary>
    public async Task DeleteByIdAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        if (!settings.Enabled)
        {
            return;
        }

        if (!await CanConnectAsync(settings, cancellationToken))
        {
            return;
        }

        try
        {
            await using NpgsqlConnection connection = new NpgsqlConnection(settings.ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = Messages.fvp();
            command.Parameters.AddWithValue(Messages.fus(), deviceId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch
        {
        }
    }

    public async Task UpdateDeviceAsync(FrontendEmulatorDevice device, string deviceLabel, string deviceGroup, string deviceStatus, CancellationToken cancellationToken = default)
    {
        if (!settings.Enabled)
        {
            return;
        }

        // Every update first re-runs the full readiness check, including the database and setup
        // steps. Unlike the other methods here, errors from the update statement itself reach the
        // caller.
        if (!(await InitializeDatabaseAsync(cancellationToken)).Success)
        {
            return;
        }

        await using NpgsqlConnection connection = new NpgsqlConnection(settings.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = Messages.fvq();
        command.Parameters.AddWithValue(Messages.fur(), BuildDeviceKey(device));
        command.Parameters.AddWithValue(Messages.fvr(), deviceLabel);
        command.Parameters.AddWithValue(Messages.fvs(), deviceGroup);
        command.Parameters.AddWithValue(Messages.fjs(), deviceStatus);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<CommandResult> RecordEventAsync(string eventName, object eventPayload, CancellationToken cancellationToken = default)
    {
        // A failed readiness check is returned unchanged, with its own message, and so is the
        // disabled database's.
        CommandResult ready = await InitializeDatabaseAsync(cancellationToken);
        if (!ready.Success || !settings.Enabled)
        {
            return ready;
        }

        try
        {
            await using NpgsqlConnection connection = new NpgsqlConnection(settings.ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = Messages.fvt();
            command.Parameters.AddWithValue(Messages.fvg(), eventName);
            // Serialize<object> writes the payload's runtime type, so all its public properties
            // are stored. Typing the parameter as Jsonb makes the server take the string as JSON
            // rather than text.
            command.Parameters.Add(Messages.fez(), NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize<object>(eventPayload, jsonOptions);
            await command.ExecuteNonQueryAsync(cancellationToken);
            return new CommandResult(0, Messages.fvu() + eventName + Messages.fvv(), Messages.eef());
        }
        catch (Exception ex)
        {
            return new CommandResult(-1, Messages.eef(), ex.Message);
        }
    }
}
