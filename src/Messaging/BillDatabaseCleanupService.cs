/*
 * Runs a hosted loop that waits briefly after startup and then, once per sweep interval, deletes
 * rows from bill_records and bill_state whose stored timestamp text sorts before a cutoff.
 * ExecuteAsync only schedules the sweeps. PurgeExpired does all database work on its own
 * connection and catches every failure, so one bad sweep never ends the loop.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolsaRex.Service.Messaging;

/// <summary>
/// Keeps the local bill database from growing without bound on a busy till PC.
///
/// This hosted service runs once shortly after startup and once per hour thereafter, and
/// deletes anything older than the configured retention window (<see cref="RetentionWindow"/>).
///
/// In addition to <c>bill_records</c> this purge also sweeps the <c>bill_state</c> table,
/// so that rows for orders that were never printed do not accumulate forever.
/// </summary>
public sealed class BillDatabaseCleanupService : BackgroundService
{
    /// <summary>
    /// How long a bill record survives in the database before being purged.
    /// </summary>
    private static readonly TimeSpan RetentionWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// How often the purge wakes up to re-check for expired records.
    /// </summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Wait one minute after the service starts before the first sweep.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);

    private readonly ILogger<BillDatabaseCleanupService> _logger;

    public BillDatabaseCleanupService(ILogger<BillDatabaseCleanupService> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Stopping during the startup wait ends the service without running a single purge.
            await Task.Delay(StartupDelay, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            PurgeExpired();

            try
            {
                await Task.Delay(SweepInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Delete everything whose timestamp is older than the retention window. Backs off
    /// silently if the database file does not exist yet. Failures are logged as warnings
    /// so the cleanup loop never throws.
    /// </summary>
    private void PurgeExpired()
    {
        try
        {
            // When the file is not present yet, nothing is created and the sweep is simply retried
            // on the next pass.
            var path = MessageDispatcher.ResolveBillDatabasePath();
            if (!File.Exists(path))
            {
                return;
            }

            // A purge running at 12:00 UTC removes rows stamped before 12:00 UTC on the previous
            // day. Stored values must use this same round-trip UTC format, ending in Z, for the
            // text comparison to follow time order.
            var cutoff = DateTimeOffset.UtcNow.Subtract(RetentionWindow);
            // ISO 8601 sorts lexicographically in chronological order, so comparing the
            // stored TEXT timestamps with < is correct.
            var cutoffIso = cutoff.UtcDateTime.ToString("O");

            using var connection = new SqliteConnection($"Data Source={path};Cache=Shared");
            connection.Open();

            // Each table is purged by its own statement, and a table that is absent counts as zero
            // rows deleted.
            var deletedRecordsCount = DeleteOlderThan(connection, "bill_records", "timestamp_utc", cutoffIso);
            var deletedStateCount = DeleteOlderThan(connection, "bill_state", "updated_utc", cutoffIso);

            // Nothing is logged on a sweep that removed nothing.
            if (deletedRecordsCount > 0 || deletedStateCount > 0)
            {
                _logger.LogInformation(
                    "Bill database purge removed {Records} bill_records and {States} bill_state rows older than {Hours}h.",
                    deletedRecordsCount,
                    deletedStateCount,
                    RetentionWindow.TotalHours);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged here, and the next sweep tries again after the interval.
            _logger.LogWarning(ex, "Bill database purge failed.");
        }
    }

    private static int DeleteOlderThan(SqliteConnection connection, string table, string column, string cutoffIso)
    {
        if (!TableExists(connection, table))
        {
            return 0;
        }

        using var command = connection.CreateCommand();
        // Table and column names cannot be SQL parameters, so they are placed into the text; they
        // come only from the literals in PurgeExpired, while the cutoff is bound as a parameter.
        // The method returns the number of rows deleted.
        command.CommandText = $"DELETE FROM {table} WHERE {column} < $cutoff;";
        command.Parameters.AddWithValue("$cutoff", cutoffIso);
        return command.ExecuteNonQuery();
    }

    private static bool TableExists(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name LIMIT 1;";
        command.Parameters.AddWithValue("$name", table);
        // ExecuteScalar gives null when the query returns no row, which means the table is absent.
        return command.ExecuteScalar() is not null;
    }
}
