using Microsoft.Data.Sqlite;

namespace PelriTo.Server.Services;

/// <summary>PelriTo's own SQLite database, PelriTo.db: the activity rows the local service records.</summary>
public sealed class PelriToRepository
{
    private readonly string _connectionString;

    public PelriToRepository(AppPaths paths)
    {
        DatabasePath = paths.PelriToDbPath;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>Creates PelriTo.db and its schema when they are missing.</summary>
    public void Initialize()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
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
            cancellationToken.ThrowIfCancellationRequested();
            using SqliteConnection source = Open();
            using SqliteConnection destination = new(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Pooling = false
            }.ToString());
            destination.Open();
            source.BackupDatabase(destination);
        }, cancellationToken);
    }

    private SqliteConnection Open()
    {
        SqliteConnection connection = new(_connectionString);
        connection.Open();
        return connection;
    }
}
