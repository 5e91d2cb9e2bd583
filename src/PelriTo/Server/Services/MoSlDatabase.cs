using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace PelriTo.Server.Services;

/// <summary>
/// A question PelriTo could not ask MoSl.db right now, either because SelvaVel is
/// rebuilding its index or because another program holds a lock - only the State differs.
/// </summary>
public sealed class MoSlUnavailableException(MoSlState state) :
    InvalidOperationException(state == MoSlState.Locked
        ? LockedMessage
        : IndexBusyMessage)
{
    internal const string IndexBusyMessage =
        "SelvaVel is building its search index, so the index is temporarily unavailable. Try again in a few minutes. Memory and context files still work.";
    internal const string LockedMessage =
        "The SelvaVel index is temporarily unavailable because another program has it locked. Try again shortly. Memory and context files still work.";
    internal const string HttpItemKey = "PelriTo.MoSlUnavailable";

    public MoSlState State { get; } = state;

    /// <summary>
    /// Finds this exception in the given exception or any of its inner exceptions.
    /// </summary>
    internal static MoSlUnavailableException? FindIn(Exception? exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is MoSlUnavailableException found)
            {
                return found;
            }
        }

        return null;
    }
}

/// <summary>
/// PelriTo's read-only view of MoSl.db: read-only, private cache, no pooling, a short busy
/// timeout, a check of SelvaVel's index-busy signal before every open, and a SQLite lock
/// treated as contention rather than a crash.
/// </summary>
public sealed class MoSlDatabase
{
    /// <summary>
    /// The Local\ prefix names the event in the current session's namespace. Only whether the event
    /// exists is checked, never whether it is set.
    /// </summary>
    internal const string IndexBusyEventName = "Local\\Daldavex-SelvaVel-IndexBusy";
    /// <summary>
    /// Passed as the connection's DefaultTimeout, in seconds. A locked MoSl.db then fails after
    /// about this long instead of blocking a request.
    /// </summary>
    internal const int LockWaitSeconds = 3;

    /// <summary>
    /// SQLite result codes SQLITE_BUSY and SQLITE_LOCKED. Both are reported as contention, not as
    /// an unreadable file.
    /// </summary>
    private const int SqliteBusy = 5;
    private const int SqliteLocked = 6;

    private readonly ILogger _logger;
    private readonly string _indexBusyEventName;
    private readonly string _connectionString;
    private readonly object _signalSync = new();
    /// <summary>
    /// Last state written to the log, shared by the three Note methods and guarded by _signalSync.
    /// </summary>
    private MoSlState _loggedSignal;
    /// <summary>
    /// Counts open attempts that got past the busy and file checks, including ones that then
    /// failed.
    /// </summary>
    private int _openCount;

    public MoSlDatabase(AppPaths paths, ILogger<MoSlDatabase> logger)
        : this(paths.ResolveMoSlDbPath(), logger, IndexBusyEventName, LockWaitSeconds)
    {
    }

    internal MoSlDatabase(string moSlDbPath, ILogger logger, string indexBusyEventName,
        int lockWaitSeconds = LockWaitSeconds)
    {
        Path = moSlDbPath;
        _logger = logger;
        _indexBusyEventName = indexBusyEventName;
        // With pooling off, disposing a connection closes the file instead of leaving a pooled
        // handle on MoSl.db.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = moSlDbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = lockWaitSeconds,
        }.ToString();
    }

    public string Path { get; }

    /// <summary>
    /// How many times this database has been opened.
    /// </summary>
    internal int OpenCount => Volatile.Read(ref _openCount);

    /// <summary>
    /// True while SelvaVel signals that it is rebuilding its index.
    /// </summary>
    public bool IsIndexBusy()
    {
        bool busy;
        try
        {
            // The handle is disposed at once, because existence alone carries the signal.
            busy = EventWaitHandle.TryOpenExisting(_indexBusyEventName, out EventWaitHandle? handle);
            handle?.Dispose();
        }
        catch (UnauthorizedAccessException)
        {
            // An event that exists but cannot be opened still means SelvaVel is busy.
            busy = true;
        }

        NoteIndexBusy(busy);
        return busy;
    }

    public void ThrowIfIndexBusy()
    {
        if (IsIndexBusy())
        {
            throw new MoSlUnavailableException(MoSlState.IndexBusy);
        }
    }

    /// <summary>
    /// Opens MoSl.db read-only and proves the file is actually readable before
    /// handing the connection back.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        // The busy check runs first, so a rebuild reports IndexBusy even when the file is absent.
        ThrowIfIndexBusy();
        if (!File.Exists(Path))
        {
            throw new FileNotFoundException("MoSl.db not found", Path);
        }

        Interlocked.Increment(ref _openCount);
        SqliteConnection connection = new(_connectionString);
        try
        {
            // Opening alone may not touch the file. The probe query forces a real read, so locks
            // and non-database files fail here and not in the caller's first query.
            await connection.OpenAsync(cancellationToken);
            using SqliteCommand probe = connection.CreateCommand();
            probe.CommandText = "SELECT 1 FROM sqlite_master LIMIT 1;";
            await probe.ExecuteScalarAsync(cancellationToken);
        }
        catch (SqliteException e) when (e.SqliteErrorCode is SqliteBusy or SqliteLocked)
        {
            // The caller never receives this connection, so it is closed before the exception
            // replaces the SQLite error.
            connection.Dispose();
            NoteLocked(e.SqliteErrorCode);
            throw new MoSlUnavailableException(MoSlState.Locked);
        }
        catch
        {
            // Any other failure also closes the connection and is rethrown unchanged.
            connection.Dispose();
            throw;
        }

        // This logs only when leaving Locked. Leaving IndexBusy is logged by NoteIndexBusy.
        NoteReadable();
        return connection;
    }

    public async Task<MoSlState> ProbeAsync(CancellationToken cancellationToken = default)
    {
        // The connection is only opened to test it and is closed at once.
        try
        {
            using SqliteConnection connection = await OpenAsync(cancellationToken);
            return MoSlState.Readable;
        }
        catch (MoSlUnavailableException unavailable)
        {
            return unavailable.State;
        }
        catch (FileNotFoundException)
        {
            return MoSlState.Missing;
        }
        catch (OperationCanceledException)
        {
            // This must come before the catch-all, or a cancelled probe would be reported as
            // Unreadable.
            throw;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to open MoSl.db read-only at {MoSlDbPath}", Path);
            return MoSlState.Unreadable;
        }
    }

    public static string ToWireName(MoSlState state) => state switch
    {
        MoSlState.Readable => "readable",
        MoSlState.IndexBusy => "index_busy",
        MoSlState.Locked => "locked",
        MoSlState.Missing => "missing",
        _ => "unreadable",
    };

    /// <remarks>
    /// One log line per transition into or out of the busy state.
    /// </remarks>
    private void NoteIndexBusy(bool busy)
    {
        lock (_signalSync)
        {
            // Repeated busy checks log nothing until the state changes.
            if (busy && _loggedSignal != MoSlState.IndexBusy)
            {
                _loggedSignal = MoSlState.IndexBusy;
                _logger.LogInformation("MoSl.db: SelvaVel is building its search index; PelriTo will not open MoSl.db until it finishes.");
            }
            else if (!busy && _loggedSignal == MoSlState.IndexBusy)
            {
                // A return to Readable is logged only after IndexBusy, not after Locked or the
                // initial state.
                _loggedSignal = MoSlState.Readable;
                _logger.LogInformation("MoSl.db: SelvaVel finished; PelriTo opens MoSl.db again when asked.");
            }
        }
    }

    /// <remarks>
    /// The same one-message-per-transition rule as NoteIndexBusy above, for another
    /// program's lock on MoSl.db.
    /// </remarks>
    private void NoteLocked(int sqliteErrorCode)
    {
        lock (_signalSync)
        {
            // Every failed open while locked arrives here. Only the first one is logged until
            // another state is recorded.
            if (_loggedSignal != MoSlState.Locked)
            {
                _loggedSignal = MoSlState.Locked;
                _logger.LogWarning("MoSl.db is locked by another program (SQLite error {SqliteErrorCode}); PelriTo will try again on the next request.",
                    sqliteErrorCode);
            }
        }
    }

    private void NoteReadable()
    {
        lock (_signalSync)
        {
            if (_loggedSignal == MoSlState.Locked)
            {
                _loggedSignal = MoSlState.Readable;
                _logger.LogInformation("MoSl.db is readable again.");
            }
        }
    }
}
