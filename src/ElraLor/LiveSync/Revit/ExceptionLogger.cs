using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;

namespace ElraLor.LiveSync.Revit
{
    /// <summary>
    /// Logs first-chance and unhandled exceptions, filtered so that mainly exceptions from this
    /// add-in are recorded.
    /// </summary>
    public sealed class ExceptionLogger : IDisposable
    {
        public ExceptionLogger(UIControlledApplication app, ILogger<ExceptionLogger> logger)
        {
            m_app = app;
            m_logger = logger;
            // Captures the thread that constructs the logger, which is treated as the main thread
            // in the filter below.
            mainThread = Thread.CurrentThread;
        }

        // Lordero uses Async code to load assembly on a different Thread.
        // This variable becomes true only from the start of that async execution.
        // All the code that comes afterwards sets it to Thread-specific override.
        static readonly AsyncLocal<bool> isInsideLorderoCode = new();

        static readonly Guid lorderoGuid = new("968c26fd-c5d2-49d0-af10-5106ff036cfa");

        /// <summary>
        /// Marks the current async flow, and flows started from it, so exceptions on other threads
        /// are logged.
        /// </summary>
        public static void SetInsideLorderoCode()
        {
            isInsideLorderoCode.Value = true;
        }
        public void StartLoggingExceptions()
        {
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        // This thread is shared by all the Revit plugins. It cannot be disabled.
        [ThreadStatic]
        static bool inExceptionHandler = false;
        void OnFirstChanceException(object? sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs args)
        {
            // Logging can throw in turn, which would re-enter this handler on the same thread; the
            // flag stops that recursion.
            if (inExceptionHandler)
            {
                Console.WriteLine($"nested Exception ({args.Exception.GetType()}) in FirstChanceException");
                return;
            }
            inExceptionHandler = true;
            try
            {
                // On the main thread, exceptions are logged only when this add-in is the active
                // one and the logger is not disposed.
                if (Thread.CurrentThread == mainThread)
                {
                    if(isDisposed || m_app.ActiveAddInId?.GetGUID() != lorderoGuid)
                    return;
                }
                else if (!isInsideLorderoCode.Value)
                {
                    // If it's a different (e.g. Archicad) plugin - don't log it.
                    return;
                }
                // If the logger itself fails, the exception is written to the console so it is not
                // lost.
                try
                {
                    m_logger.LogWarning(args.Exception, "FirstChanceException");
                }
                catch
                {
                    Console.WriteLine($"FirstChanceException: {args.Exception}");
                }
            }
            finally
            {
                // Reset in finally so that an early return does not leave the handler blocked for
                // this thread.
                inExceptionHandler = false;
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exceptionObject)
            {
                m_logger.LogError(exceptionObject, "UnhandledException");
            }
            else
            {
                // Non-Exception objects are passed as a structured log argument.
                m_logger.LogError("UnhandledException {ExceptionObject}", e.ExceptionObject);
            }
        }

        private readonly UIControlledApplication m_app;
        private readonly ILogger<ExceptionLogger> m_logger;
        private readonly Thread mainThread;
        private bool isDisposed;

        #region IDisposable Support

        /// <summary>
        /// Only sets a flag; the event handlers stay subscribed.
        /// </summary>
        public void Dispose()
        {
            isDisposed = true;
        }
        #endregion
    }
}
