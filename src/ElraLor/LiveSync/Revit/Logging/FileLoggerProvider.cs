/*
 * Opens one new log file per provider and hands out per-category FileLoggers that all write to it
 * through one shared writer and lock. With prefix revit and process id 1234, the file is named
 * revit_ followed by the local time as yyyy-MM-dd_HH-mm-ss and then _1234.log.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using ElraLor.Abstractions.Files;
using Microsoft.Extensions.Logging;

namespace ElraLor.LiveSync.Revit.Logging;

public class FileLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private IExternalScopeProvider? scopeProvider;
    private readonly ConcurrentDictionary<string, FileLogger> loggers = new();
    private readonly StreamWriter file;
    private readonly object lockObject = new();

    public FileLoggerProvider(IFileProvider fileProvider, LogFileConfiguration configuration)
    {

        // Directory is the real temp path, then "ElraLor", then the configured path, and is created
        // if absent.
        string logDir = Path.Combine(TempPath.GetRealTempPath(), "ElraLor", configuration.Path);
        int procId = Process.GetCurrentProcess().Id;
        string logFileName = $"{configuration.FilePrefix}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{procId}.log";

        IDirectoryContents directoryContents = fileProvider.GetDirectoryContents(logDir);
        directoryContents.Create();

        IFileInfo logFileInfo = fileProvider.GetFileInfo(Path.Combine(logDir, logFileName));
        // FileMode.CreateNew throws if a file of that name already exists, and AutoFlush pushes
        // each line to the stream as soon as it is written.
        file = new StreamWriter(logFileInfo.CreateWriteStream(FileMode.CreateNew));
        file.AutoFlush = true;
    }

    public void Dispose()
    {
        file.Close();
    }

    public ILogger CreateLogger(string categoryName)
    {
        // GetOrAdd returns the cached logger for a repeated category. Loggers capture
        // scopeProvider when they are created, so SetScopeProvider affects only loggers created
        // after it.
        return loggers.GetOrAdd(categoryName, name => new FileLogger(name, scopeProvider, file, lockObject));
    }

    public void SetScopeProvider(IExternalScopeProvider scopeProvider)
    {
        this.scopeProvider = scopeProvider;
    }
}
