/*
 * Launches and tracks one external Axogram process and relays document events to its windows. Open
 * drops any earlier process reference, then CreateAxogramProcess tries a path stored in the
 * current user's registry. If that yields nothing, it searches the running assembly's folder and
 * each parent for Axogram\Axogram.exe. In development mode it reports success without launching
 * anything. NotifyDocumentCreated reads the kept process to find its top-level windows and send
 * each a document_created message, so Open must run first for any notification to be sent.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Reflection;
using ElraLor.Abstractions.Files;
using ElraLor.Abstractions.Processes;
using ElraLor.Abstractions.Registry;
using LiveSyncNET;

namespace ElraLor.LiveSync.Revit.LiveSync;

public class AxogramManager : IDisposable
{
    private readonly ILogger<AxogramManager> logger;
    private readonly IFileProvider fileProvider;
    private readonly IProcessProvider processProvider;
    private readonly IRegistryProvider registryProvider;
    private readonly IActApp actApp;
    private readonly IDriverUtility driverUtility;
    /// <summary>
    /// Set by LaunchAxogram and cleared by Dispose; null means no process was started, which
    /// includes the development-mode success case.
    /// </summary>
    private IProcess? axogramProcess;

    public AxogramManager(ILogger<AxogramManager> logger, IFileProvider fileProvider, IProcessProvider processProvider, IRegistryProvider registryProvider, IActApp actApp, IDriverUtility driverUtility)
    {
        this.logger = logger;
        this.fileProvider = fileProvider;
        this.processProvider = processProvider;
        this.registryProvider = registryProvider;
        this.actApp = actApp;
        this.driverUtility = driverUtility;
    }

    public void Dispose()
    {
        if (axogramProcess is not null)
        {
            axogramProcess.Dispose();
            axogramProcess = null;
        }
    }

    public bool Open(int port, Guid producerId)
    {
        // Clearing the old reference first means that if no launch is attempted, the field stays
        // null instead of pointing at an earlier process.
        Dispose();
        return CreateAxogramProcess(port, producerId);
    }

    public void NotifyDocumentCreated()
    {
        if (axogramProcess is not null)
        {
            if (axogramProcess.HasExited)
            {
                logger.LogError("Axogram exited before DocumentCreated event was transmitted!");
                return;
            }

            List<ulong>? windowList = WinUtils.FindTopWindows(axogramProcess.Id, false);

            if (windowList is null || windowList.Count == 0)
            {
                logger.LogWarning("Couldn't find any windows that belong to current Axogram process. It's possible that Axogram failed to initialize or didn't initialize yet.");
                return;
            }
            foreach (ulong window in windowList)
            {
                // A non-zero return from SendAppMessage counts as a failed delivery, and the loop
                // still goes on to the remaining windows.
                void post_message(ulong window, string type)
                {
                    if (actApp.SendAppMessage(window, type) != 0)
                    {
                        logger.LogWarning("DocumentCreated message couldn't be delivered");
                    }
                }

                post_message(window, "document_created");
            }
        }
        else
        {
            logger.LogInformation("Skipping DocumentCreated event");
        }
    }

    private bool CreateAxogramProcess(int port, Guid producerId)
    {
        using IRegistryKey liveSyncKey = registryProvider.CurrentUser.OpenSubKey( @"Software\ElraLor\Axogram");
        string? path = liveSyncKey?.GetValue("path") as string;

        // If the registry path is missing, names no existing file, or fails to launch, the
        // directory search below runs instead of returning false.
        if (path is not null && fileProvider.GetFileInfo(path).Exists)
        {
            if (LaunchAxogram(path, port, producerId))
            {
                logger.LogInformation("Axogram was launched using path stored in registry");
                return true;
            }
        }

        // look for Axogram beside this assembly or in one of its parent directories

        string? location = Assembly.GetExecutingAssembly().Location;

        if (!string.IsNullOrEmpty(location))
        {
            string? currentDirectory = Path.GetDirectoryName(location);

            // Walks upward one directory at a time. For an assembly in C:\a\b it tests
            // C:\a\b\Axogram\Axogram.exe, then C:\a\Axogram\Axogram.exe, then
            // C:\Axogram\Axogram.exe, and stops when GetDirectoryName returns null past the root.
            // A found file that fails to launch does not end the search.
            while (currentDirectory is not null)
            {
                if (TestAxogramPath(currentDirectory, out string? innerPath))
                {
                    if (LaunchAxogram(innerPath, port, producerId))
                    {
                        return true;
                    }
                }

                currentDirectory = Path.GetDirectoryName(currentDirectory);
            }
        }


        if (IsDevModeEnabled())
        {
            logger.LogInformation("Development mode is ON - continue without launching Axogram");
            return true;
        }

        return false;
    }

    private bool IsDevModeEnabled()
    {
        using IRegistryKey? key = registryProvider.CurrentUser.OpenSubKey(@"Software\ElraLor\Axogram\Revit");

        // Convert.ToBoolean yields false for a missing key or value, so development mode is off
        // unless the value is set.
        return Convert.ToBoolean(key?.GetValue("dev_mode"));
    }

    private bool TestAxogramPath(string directory, out string livePath)
    {
        livePath = Path.Combine(directory, "Axogram", "Axogram.exe");
        return fileProvider.GetFileInfo(livePath).Exists;
    }

    private bool LaunchAxogram(string path, int port, Guid producerId)
    {
        logger.LogInformation("Launching new Axogram instance.");
        // With port 5000 the arguments read -router_port=5000 -producer_id= followed by the GUID
        // in its default hyphenated form.
        axogramProcess = processProvider.Start(path, $"-router_port={port} -producer_id={producerId}");
        return axogramProcess is not null;
    }
    
    public bool ValidateDrivers()
    {
        return driverUtility.ValidateGraphicsDrivers();
    }

}
