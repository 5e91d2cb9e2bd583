/*
 * Stores and reads activity rows in PelriTo.db. Initialize creates the table and its time index,
 * and must run before any insert or query. Each operation then opens its own connection from one
 * connection string and disposes it on return. Writes reach the table through InsertActivity,
 * which the telemetry writer receives as its callback. The dashboard reads back recent rows,
 * windowed counts and channel totals, and the health and report code calls CheckWritable.
 */
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models;

namespace PelriTo.Server.Services;

/// <summary>PelriTo's own SQLite database, PelriTo.db: the activity rows the local service records.</summary>
public sealed class PelriToRepository
{
    /// <summary>
    /// Built once from DatabasePath; Open creates a fresh connection from it for every call.
    /// </summary>
    private readonly string _connectionString;

    public PelriToRepository(AppPaths paths)
    {
        DatabasePath = paths.PelriToDbPath;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString();
        // The telemetry service receives InsertActivity as its writer, so queued activity rows
        // land in the table through that method.
        Telemetry = new RoutineTelemetryService(InsertActivity);
    }

    public string DatabasePath { get; }

    /// <summary>The background writer that stores request activity.</summary>
    public RoutineTelemetryService Telemetry { get; }

    /// <summary>Waits until the queued activity rows are written; nothing is accepted afterwards.</summary>
    public Task<RoutineTelemetryDrainResult> DrainBackgroundWritesAsync()
        => Telemetry.DrainAsync(TimeSpan.FromSeconds(5));

    /// <summary>Creates PelriTo.db and its schema when they are missing.</summary>
    public void Initialize()
    {
        // SQLite creates a missing database file but not a missing directory, so the folder is
        // made first.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // IF NOT EXISTS makes Initialize safe to call on every start. The created_at index serves
        // the newest-first listing and the time-window filters.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS activity (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                created_at INTEGER NOT NULL,
                channel TEXT NOT NULL,
                title TEXT NOT NULL,
                detail TEXT
            );
            CREATE INDEX IF NOT EXISTS activity_created_at ON activity (created_at);
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>A consistent copy of PelriTo.db at <paramref name="path"/>, through SQLite's backup API.</summary>
    public Task CreateBackupSnapshotAsync(string path, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // Cancellation is checked only before the copy starts; once BackupDatabase runs, it
            // completes regardless of the token.
            cancellationToken.ThrowIfCancellationRequested();
            using SqliteConnection source = Open();
            using SqliteConnection destination = new(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Pooling = false
            }.ToString());
            // Pooling is off so that no pooled connection keeps the snapshot file open after this
            // connection is disposed.
            destination.Open();
            // Copies every page of the source into the destination file, replacing whatever the
            // destination held.
            source.BackupDatabase(destination);
        }, cancellationToken);
    }

    /// <summary>
    /// Writes a batch in one transaction, using one command whose four parameters are reset for
    /// each row. If any insert throws, the transaction is disposed uncommitted and no row of the
    /// batch remains. An empty list commits an empty transaction.
    /// </summary>
    internal void InsertActivity(IReadOnlyList<DashboardTimelineItem> rows)
    {
        using SqliteConnection connection = Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO activity (created_at, channel, title, detail) VALUES ($time, $channel, $title, $detail);";
        SqliteParameter time = command.Parameters.Add("$time", SqliteType.Integer);
        SqliteParameter channel = command.Parameters.Add("$channel", SqliteType.Text);
        SqliteParameter title = command.Parameters.Add("$title", SqliteType.Text);
        SqliteParameter detail = command.Parameters.Add("$detail", SqliteType.Text);
        foreach (DashboardTimelineItem row in rows)
        {
            time.Value = row.Timestamp;
            channel.Value = row.Source;
            title.Value = row.Title;
            // A null Detail must be sent as DBNull.Value; the column then stays NULL and reads
            // back as null.
            detail.Value = (object?)row.Detail ?? DBNull.Value;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>The latest rows, per channel and title the counts of the last hour, day and week, and each channel's total.</summary>
    internal DashboardEventData QueryDashboardEvents(long nowUnix, int recentLimit)
    {
        using SqliteConnection connection = Open();
        List<DashboardTimelineItem> recent = new();
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Rows that tie on created_at (Unix seconds) fall back to id order, so later inserts
            // come first.
            command.CommandText = "SELECT created_at, channel, title, detail FROM activity ORDER BY created_at DESC, id DESC LIMIT $limit;";
            command.Parameters.AddWithValue("$limit", recentLimit);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                recent.Add(new DashboardTimelineItem(
                    reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
            }
        }

        List<DashboardEventAggregate> aggregates = new();
        using (SqliteCommand command = connection.CreateCommand())
        {
            // SUM over a comparison counts the rows where it holds, so one pass yields the hour,
            // day and week counts for each channel and title. COUNT(*) is the week count because
            // the WHERE clause already limits rows to the week.
            command.CommandText = """
                SELECT channel, title, SUM(created_at > $hour), SUM(created_at > $day), COUNT(*)
                FROM activity WHERE created_at > $week AND created_at <= $now
                GROUP BY channel, title;
                """;
            command.Parameters.AddWithValue("$now", nowUnix);
            command.Parameters.AddWithValue("$hour", nowUnix - 3600);
            command.Parameters.AddWithValue("$day", nowUnix - 86400);
            // Example: a nowUnix of 1,000,000 gives an hour bound above 996,400, a day bound above
            // 913,600 and a week bound above 395,200. Rows newer than nowUnix are left out of
            // these counts, though they can still appear in the recent list.
            command.Parameters.AddWithValue("$week", nowUnix - 7 * 86400);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                aggregates.Add(new DashboardEventAggregate(
                    reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3), reader.GetInt32(4)));
            }
        }

        // The channel totals have no time window: they count every row ever stored for the two
        // channels, using the same connection.
        return new DashboardEventData(
            new EventQueryResponse(recent),
            aggregates,
            CountChannel(connection, DashboardSnapshotBuilder.McpChannel),
            CountChannel(connection, DashboardSnapshotBuilder.HttpChannel));
    }

    /// <summary>Each row's channel and time after <paramref name="sinceUnix"/>, for the histograms.</summary>
    internal IReadOnlyList<(string Channel, long Timestamp)> QueryActivityTimes(long sinceUnix)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // The bound is exclusive, and the rows come back in no set order.
        command.CommandText = "SELECT channel, created_at FROM activity WHERE created_at > $since;";
        command.Parameters.AddWithValue("$since", sinceUnix);
        using SqliteDataReader reader = command.ExecuteReader();
        List<(string, long)> times = new();
        while (reader.Read())
        {
            times.Add((reader.GetString(0), reader.GetInt64(1)));
        }

        return times;
    }

    /// <summary>True when PelriTo.db takes a write lock.</summary>
    internal bool CheckWritable()
    {
        try
        {
            using SqliteConnection connection = Open();
            using SqliteCommand command = connection.CreateCommand();
            // BEGIN IMMEDIATE takes the write lock without changing data, and ROLLBACK releases
            // it. A lock held elsewhere or a file that cannot be opened for writing makes SQLite
            // or the file system throw, which is reported as false.
            command.CommandText = "BEGIN IMMEDIATE; ROLLBACK;";
            command.ExecuteNonQuery();
            return true;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static int CountChannel(SqliteConnection connection, string channel)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM activity WHERE channel = $channel;";
        command.Parameters.AddWithValue("$channel", channel);
        // COUNT(*) comes back as a 64-bit integer and is narrowed to int here.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// The caller owns the opened connection and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        SqliteConnection connection = new(_connectionString);
        connection.Open();
        return connection;
    }
}
