/*
 * Routes messages from the LiveSyncNET static Logger into an ILogger with the category LSE.
 * StartLogging installs the handler and sets the level, and each message is mapped to a LogLevel
 * before it is logged.
 */
using Microsoft.Extensions.Logging;

using LiveSyncNET;

namespace ElraLor.LiveSync.Revit.Logging;

public class LiveSyncLoggingSource
{
    private readonly ILogger logger;

    public LiveSyncLoggingSource(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger("LSE");
    }

    public void StartLogging()
    {
        Logger.ConsoleHandler = ConsoleHandler;
        Logger.Level = LoggerLevel.LOGGER_INFO;
    }

    private void ConsoleHandler(string message, LoggerLevel level)
    {
        try
        {
            logger.Log(GetLogLevel(level), message);
        }
        catch (AggregateException aggregate) when (aggregate.InnerExceptions is { Count: 1 } inner && inner[0] is ObjectDisposedException)
        {
            // Ignore - Logger disposed
        }
        catch (Exception e)
        {
            // Any other failure is printed to the console and is not rethrown to the caller of the
            // handler.
            System.Console.WriteLine($"Exception during LSE logging: {e}");
        }
    }

    private static LogLevel GetLogLevel(LoggerLevel level)
    {
        // Levels outside the six known values map to Information.
        return level switch
        {
            LoggerLevel.LOGGER_CRITICAL_ERROR => LogLevel.Critical,
            LoggerLevel.LOGGER_ERROR => LogLevel.Error,
            LoggerLevel.LOGGER_WARNING => LogLevel.Warning,
            LoggerLevel.LOGGER_INFO => LogLevel.Information,
            LoggerLevel.LOGGER_DEBUG => LogLevel.Debug,
            LoggerLevel.LOGGER_TRACE => LogLevel.Trace,
            _ => LogLevel.Information
        };
    }
}
