/*
 * One object serves as both the logger factory and every logger it hands out, so all categories
 * write through the same file path and lock. Each entry becomes one line holding the local time,
 * the level, the message and, when there is one, the exception's type and message, without its
 * stack trace.
 */
namespace PelriToServer;

/// <summary>The app's logger: appends one line an entry to the log file. As a factory it serves typed loggers.</summary>
internal sealed class PelriToFileLogger : ILogger, ILoggerFactory
{
    private readonly string _path;
    /// <summary>
    /// Serializes appends from concurrent threads to this instance.
    /// </summary>
    private readonly object _sync = new();

    internal PelriToFileLogger(string path)
    {
        _path = path;
    }

    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull => null;

    public ILogger CreateLogger(string categoryName) => this;

    /// <summary>
    /// Providers are refused; this factory only writes to its own file.
    /// </summary>
    public void AddProvider(ILoggerProvider provider) => throw new NotSupportedException();

    public void Dispose()
    {
    }

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {logLevel} {formatter(state, exception)}"
            + (exception is null ? "" : " | " + exception.GetType().Name + ": " + exception.Message)
            + Environment.NewLine;
        lock (_sync)
        {
            try
            {
                // The directory is recreated on each write, so logging resumes if the folder was
                // removed. IO and access failures drop the line.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging never stops the app.
            }
        }
    }
}
