using System.Text.Json;
using AndroidVmController.Models;
using AndroidVmController.Services;
using Data;
using Npgsql;
using NpgsqlTypes;

namespace DeviceProfiles;

public sealed partial class DeviceRepository
{
    /// <summary>
    /// Runs the count query and reports the number between two message parts.
    /// </summary>
    public async Task<CommandResult> QueryCountAsync(CancellationToken cancellationToken)
    {
        // If the database check fails, or the database is disabled, its result is returned
        // unchanged and no connection is opened.
        var availabilityResult = await InitializeDatabaseAsync(cancellationToken);
        if (!availabilityResult.Success || !settings.Enabled)
        {
            return availabilityResult;
        }

        await using var connection = new NpgsqlConnection(settings.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        command.CommandText = Messages.fxh();

        var count = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));

        return new CommandResult(
            0,
            $"{Messages.fxi()}{count}{Messages.eer()}",
            Messages.eef());
    }

    /// <summary>
    /// Upserts each device, then removes rows of the same providers that are no longer listed.
    /// </summary>
    public async Task<CommandResult> SyncDevicesAsync(
        IReadOnlyList<FrontendEmulatorDevice> devices,
        CancellationToken cancellationToken)
    {
        var availabilityResult = await InitializeDatabaseAsync(cancellationToken);
        if (!availabilityResult.Success || !settings.Enabled)
        {
            return availabilityResult;
        }

        await using var connection = new NpgsqlConnection(settings.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Upserts and deletes share one transaction, so a failure part-way leaves the table
        // exactly as it was.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            foreach (var device in devices)
            {
                await using var upsertCommand = connection.CreateCommand();
                upsertCommand.Transaction = transaction;
                upsertCommand.CommandText =
                    """
                    INSERT INTO app_frontend_emulator_device (
                        id_frontend_emulator_device,
                        provider,
                        provider_index,
                        name,
                        serial,
                        status,
                        running,
                        group_id,
                        metadata
                    )
                    VALUES (
                        @id,
                        @provider,
                        @provider_index,
                        @name,
                        @serial,
                        @status,
                        @running,
                        @group_id,
                        @metadata
                    )
                    ON CONFLICT (id_frontend_emulator_device) DO UPDATE SET
                        provider = EXCLUDED.provider,
                        provider_index = EXCLUDED.provider_index,
                        name = EXCLUDED.name,
                        serial = EXCLUDED.serial,
                        status = EXCLUDED.status,
                        running = EXCLUDED.running,
                        group_id = EXCLUDED.group_id,
                        metadata = EXCLUDED.metadata,
                        updated_at = now()
                    """;
                // Rows are keyed by BuildDeviceKey, and a device with the same key overwrites the
                // existing row and bumps updated_at.
                upsertCommand.Parameters.AddWithValue("id", BuildDeviceKey(device));
                upsertCommand.Parameters.AddWithValue("provider", device.Provider);
                upsertCommand.Parameters.AddWithValue("provider_index", device.Index);
                upsertCommand.Parameters.AddWithValue("name", device.Name);
                upsertCommand.Parameters.AddWithValue("serial", device.Serial);
                upsertCommand.Parameters.AddWithValue("status", device.Status);
                upsertCommand.Parameters.AddWithValue("running", device.Running);
                upsertCommand.Parameters.AddWithValue("group_id", device.Group);
                // The whole device is serialized into the jsonb column, so fields without their
                // own column are still stored.
                upsertCommand.Parameters.Add(
                    new NpgsqlParameter("metadata", NpgsqlDbType.Jsonb)
                    {
                        Value = JsonSerializer.Serialize(device, jsonOptions)
                    });

                await upsertCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // Pruning runs only for providers that appear in the input, so an empty list deletes
            // nothing and a provider with no listed devices keeps all its rows.
            foreach (var provider in devices.Select(device => device.Provider).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                await using var deleteCommand = connection.CreateCommand();
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText =
                    """
                    DELETE FROM app_frontend_emulator_device
                    WHERE provider = @provider
                      AND NOT (id_frontend_emulator_device = ANY(@ids))
                    """;
                deleteCommand.Parameters.AddWithValue("provider", provider);
                // The kept ids use the same BuildDeviceKey as the upsert, so every device just
                // written survives its provider's delete.
                deleteCommand.Parameters.AddWithValue(
                    "ids",
                    devices.Where(device => string.Equals(device.Provider, provider, StringComparison.OrdinalIgnoreCase))
                        .Select(BuildDeviceKey)
                        .ToArray());

                await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);

            return new CommandResult(
                0,
                $"Synchronized {devices.Count} frontend emulators into database.",
                "");
        }
        catch (Exception error)
        {
            // Any error rolls back everything and comes back as code -1 with the exception message
            // instead of being thrown.
            await transaction.RollbackAsync(CancellationToken.None);
            return new CommandResult(-1, "", error.Message);
        }
    }
}
