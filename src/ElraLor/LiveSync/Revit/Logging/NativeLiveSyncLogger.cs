/*
 * Adapts the ILiveSyncLogger interface to a Microsoft.Extensions.Logging ILogger by converting
 * each level one to one and forwarding the message.
 */
using Microsoft.Extensions.Logging;

namespace ElraLor.LiveSync.Revit.Logging;

public class NativeLiveSyncLogger : ILiveSyncLogger
{
    readonly ILogger<NativeLiveSyncLogger> logger;

    public NativeLiveSyncLogger(ILogger<NativeLiveSyncLogger> logger)
    {
        this.logger = logger;
    }

    public void Log(ILiveSyncLogger.LevelEnum level, string message)
    {
        logger.Log(ToLogLevel(level), message);
    }

    private static LogLevel ToLogLevel(ILiveSyncLogger.LevelEnum level)
    {
        // None maps to LogLevel.None, while a value outside the enum's named members throws
        // ArgumentOutOfRangeException, so Log throws for it.
        return level switch
        {
            ILiveSyncLogger.LevelEnum.Trace => LogLevel.Trace,
            ILiveSyncLogger.LevelEnum.Debug => LogLevel.Debug,
            ILiveSyncLogger.LevelEnum.Info => LogLevel.Information,
            ILiveSyncLogger.LevelEnum.Warning => LogLevel.Warning,
            ILiveSyncLogger.LevelEnum.Error => LogLevel.Error,
            ILiveSyncLogger.LevelEnum.Critical => LogLevel.Critical,
            ILiveSyncLogger.LevelEnum.None => LogLevel.None,
            _ => throw new ArgumentOutOfRangeException(nameof(level), level, null)
        };
    }
}
