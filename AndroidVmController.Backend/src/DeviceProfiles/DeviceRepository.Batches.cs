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
    /// Records a batch in one transaction: a summary row, a result row and an event per item, then
    /// a closing log entry.
    /// </summary>
    public async Task<CommandResult> RecordBatchAsync(
        Guid batchId,
        string label,
        object payload,
        IReadOnlyList<BatchItemResult> items,
        CancellationToken cancellationToken)
    {
        // This runs before any connection is opened, and its failed result is returned unchanged,
        // so nothing is written unless it succeeds. A disabled database passes it and is skipped.
        var schemaResult = await InitializeDatabaseAsync(cancellationToken);
        if (!schemaResult.Success || !settings.Enabled)
        {
            return schemaResult;
        }

        await using var connection = new NpgsqlConnection(settings.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Every insert below shares this transaction, so a failure leaves no partial batch behind.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // Only exit code 0 counts as a match. For 5 items with 3 zero codes, matchingCount is
            // 3 and failed is 2.
            var matchingCount = items.Count(result => result.ExitCode == 0);
            var failed = items.Count - matchingCount;

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = Messages.fvw();
                command.Parameters.AddWithValue(Messages.fpn(), batchId);
                command.Parameters.AddWithValue(Messages.fgc(), label);
                // An empty item list gives failed 0, so it gets the same status as a batch where
                // every item succeeded.
                command.Parameters.AddWithValue(Messages.fjs(), failed == 0 ? Messages.fvy() : Messages.fvx());
                command.Parameters.AddWithValue(Messages.fvz(), items.Count);
                command.Parameters.AddWithValue(Messages.fwa(), matchingCount);
                command.Parameters.AddWithValue(Messages.fwb(), failed);
                // Serializing as object lets the runtime type of payload shape the JSON, which is
                // sent as jsonb.
                command.Parameters.Add(Messages.fez(), NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize<object>(payload, jsonOptions);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var currentItem in items)
            {
                await using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = Messages.fwc();
                    command.Parameters.AddWithValue(Messages.fus(), batchId);
                    command.Parameters.AddWithValue(Messages.fur(), currentItem.DeviceKey);
                    command.Parameters.AddWithValue(Messages.fwd(), currentItem.DeviceName);
                    command.Parameters.AddWithValue(Messages.fjs(), currentItem.ExitCode == 0 ? Messages.fwf() : Messages.fwe());
                    command.Parameters.AddWithValue(Messages.fwg(), currentItem.ExitCode);
                    command.Parameters.AddWithValue(Messages.fwh(), currentItem.Stdout);
                    command.Parameters.AddWithValue(Messages.fwi(), currentItem.Stderr);
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }

                await using (var itemCommand = connection.CreateCommand())
                {
                    itemCommand.Transaction = transaction;
                    itemCommand.CommandText = Messages.fwj();
                    itemCommand.Parameters.AddWithValue(Messages.fus(), batchId);
                    itemCommand.Parameters.AddWithValue(Messages.fur(), currentItem.DeviceKey);
                    itemCommand.Parameters.AddWithValue(Messages.fwk(), Messages.fwl());
                    itemCommand.Parameters.AddWithValue(Messages.fjs(), currentItem.ExitCode == 0 ? Messages.fwf() : Messages.fwe());
                    // The event text is stdout on success and stderr on failure.
                    itemCommand.Parameters.AddWithValue(Messages.fhl(), currentItem.ExitCode == 0 ? currentItem.Stdout : currentItem.Stderr);
                    await itemCommand.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = Messages.fwm();
                command.Parameters.AddWithValue(Messages.fus(), batchId);
                command.Parameters.AddWithValue(Messages.fgc(), label);
                command.Parameters.AddWithValue(Messages.fhl(), $"{Messages.fph()}{label}{Messages.fgb()}{matchingCount}{Messages.etr()}{items.Count}{Messages.fpi()}");
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
            return new CommandResult(0, $"{Messages.fwn()}{batchId}{Messages.fwo()}{items.Count}{Messages.fwp()}", Messages.eef());
        }
        catch (Exception rollbackCause)
        {
            // Any exception rolls back all rows written so far and is reported as exit code -1
            // with its message.
            await transaction.RollbackAsync(CancellationToken.None);
            return new CommandResult(-1, Messages.eef(), rollbackCause.Message);
        }
    }
}
