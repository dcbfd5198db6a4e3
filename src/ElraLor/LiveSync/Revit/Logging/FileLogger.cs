/*
 * Writes each log entry as one text line to a writer shared with other loggers, followed by the
 * exception text when one is given. The lock object passed in serializes the writes so that
 * entries from different categories do not interleave.
 */
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Logging;

namespace ElraLor.LiveSync.Revit.Logging;

public class FileLogger : ILogger
{
    private readonly string name;
    private readonly IExternalScopeProvider? scopeProvider;
    private readonly TextWriter file;
    private readonly object lockObject;

    public FileLogger(string name, IExternalScopeProvider? scopeProvider, TextWriter writer, object lockObject)
    {
        this.name = name;
        this.scopeProvider = scopeProvider;
        file = writer;
        this.lockObject = lockObject;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        DateTimeOffset timestamp = DateTimeOffset.Now;
        string threadName = GetCurrentThreadName();
        // The timestamp, thread name and message are built outside the lock, so only the write
        // itself is serialized.
        string message = formatter(state, exception);

        string line = $"{timestamp:O} [{threadName}] {GetLogLevelString(logLevel)}: {name}[{eventId}] {message}";
        if (exception != null)
        {
            line = $"{line}{Environment.NewLine}{exception}";
        }

        lock (lockObject)
        {
            file.WriteLine(line);
        }
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // Every level is reported as enabled, and any filtering is left to the logging framework's
        // own rules.
        return true;
    }

    public IDisposable? BeginScope<TState>(TState state)
    {
        // Returns null when no scope provider was given at construction; the logger keeps the
        // provider it was created with.
        return scopeProvider?.Push(state!);
    }

    private string GetCurrentThreadName()
    {
        Thread t = Thread.CurrentThread;
        return t.Name ?? t.ManagedThreadId.ToString();
    }

    private static string GetLogLevelString(LogLevel logLevel)
    {
        // LogLevel.None and any undefined value throw ArgumentOutOfRangeException, so Log throws
        // for them too.
        return logLevel switch
        {
            LogLevel.Trace => "trce",
            LogLevel.Debug => "dbug",
            LogLevel.Information => "info",
            LogLevel.Warning => "warn",
            LogLevel.Error => "fail",
            LogLevel.Critical => "crit",
            _ => throw new ArgumentOutOfRangeException(nameof(logLevel))
        };
    }
}
