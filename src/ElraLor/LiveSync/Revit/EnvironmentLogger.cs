/*
 * Writes diagnostic facts about the Revit host to the log: the Revit and plugin versions, the
 * plugin's directory, the loaded add-ins and the assemblies in each load context. The version
 * lines go out at Information level and the listings at Trace level. Add-ins are read twice: once
 * right away, and again through the API dispatcher, where only applications missing from the first
 * pass are reported. Assembly logging also hooks the AppDomain load event, so every later load is
 * traced with its load-context name.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Runtime.Loader;
using ElraLor.LiveSync.PluginBase.Threading;
using ElraLor.LiveSync.Revit.Threading;

namespace ElraLor.LiveSync.Revit
{
    public class EnvironmentLogger
    {
        #region Implementation

        private ILogger<EnvironmentLogger> logger;

        private ControlledApplication application;

        private UIControlledApplication uiApplication;

        private PluginBase.LorderoVersionInformation lorderoVersion;

        private Threading.IApiDispatcher apiDispatcher;

        public EnvironmentLogger(ILogger<EnvironmentLogger> logger, ControlledApplication application, UIControlledApplication uiApplication, PluginBase.LorderoVersionInformation lorderoVersion,
            Threading.IApiDispatcher apiDispatcher)
        {
            this.logger = logger;
            this.application = application;
            this.uiApplication = uiApplication;
            this.lorderoVersion = lorderoVersion;
            this.apiDispatcher = apiDispatcher;
        }

        /// <summary>
        /// Call once: each call adds another AssemblyLoad handler and queues another late add-in
        /// pass, so repeated calls duplicate trace lines.
        /// </summary>
        public void LogEnvironment()
        {
            logger.LogInformation($"Revit version: {application.VersionName} ({application.VersionBuild})");
            logger.LogInformation($"Lordero plugin version: {lorderoVersion.AssemblyBuildVersion}");
            logger.LogInformation($"Executable path: {Path.GetDirectoryName(typeof(EnvironmentLogger).Assembly.Location)}");
            LogAddIns();
            LogAssemblyLoadContexts();
        }


        private void LogAddIns()
        {
            // Cast throws if an entry of LoadedApplications is not an IExternalApplication.
            IExternalApplication[] externalApplications = uiApplication.LoadedApplications.Cast<IExternalApplication>().ToArray();

            List<string> addIns = new List<string>();
            // Shared by both passes; it appends to addIns, which the late pass clears and reuses.
            void AddAddIn(IExternalApplication externalApplication)
            {
                addIns.Add(externalApplication.GetType().FullName + " ("+externalApplication.GetType().Assembly.FullName+")");
            }

            foreach (IExternalApplication externalApplication in externalApplications)
                AddAddIn(externalApplication);

            // Each entry gets a newline and "  - " in front, so two add-ins become one message
            // with two indented bullet lines.
            logger.LogTrace("Loaded AddIns: " + string.Join("", addIns.Select(x => Environment.NewLine + "  - " + x)));


            // Holds the first-pass applications so the late pass can skip them and report only
            // newcomers.
            HashSet<IExternalApplication> earlyLoadedApplications = new HashSet<IExternalApplication>();
            foreach (IExternalApplication externalApplication in externalApplications)
                earlyLoadedApplications.Add(externalApplication);
            // Since IExternalApplication are generally requested at the OnStart event, we query it once again shortly after
            void ReadApplicationsLate()
            {
                IExternalApplication[] lateApplications = uiApplication.LoadedApplications.Cast<IExternalApplication>().ToArray();
                // Clearing is needed because addIns still holds the first-pass entries.
                addIns.Clear();
                foreach (IExternalApplication externalApplication in lateApplications)
                    if (!earlyLoadedApplications.Contains(externalApplication))
                        AddAddIn(externalApplication);

                // Nothing is logged when no new add-ins appeared.
                if (addIns.Count > 0)
                    logger.LogTrace("More loaded AddIns: " + string.Join("", addIns.Select(x => Environment.NewLine + "  - " + x)));
            }

            // Queued on the dispatcher so the second read happens after this call returns; the
            // task is handed to FireAndForget rather than awaited.
            apiDispatcher.InvokeAsync(new Action(ReadApplicationsLate)).FireAndForget();
        }

        private void LogAssemblies()
        {
            string[] assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Select(x => x.FullName + " (" + GetLocation(x) + ")")
                .ToArray();
            Array.Sort(assemblies);


            logger.LogTrace("Loaded assemblies: " + string.Join("", assemblies.Select(x => Environment.NewLine + "  - " + x)));

            AppDomain.CurrentDomain.AssemblyLoad += (sender, args) =>
            {
                logger.LogTrace($"Assembly loaded: {args.LoadedAssembly.FullName} ({GetLocation(args.LoadedAssembly)})");
            };
        }

        private void LogAssemblyLoadContexts()
        {
            // Cache of generated labels for unnamed contexts, so one context keeps the same label
            // in the initial listing and in later load events.
            Dictionary<AssemblyLoadContext, string> contextNames = new Dictionary<AssemblyLoadContext, string>();

            string ContextName(AssemblyLoadContext context)
            {
                // Null when an assembly has no load context; the interpolated log line then shows
                // an empty name.
                if (context == null)
                    return null;

                string name = context.Name;
                if (name != null)
                    return name;

                // The load handler runs on whichever thread loads an assembly, so the cache is
                // locked.
                lock (contextNames)
                {
                    if (contextNames.TryGetValue(context, out name))
                        return name;

                    // Labels count up from the cache size: the first unnamed context seen becomes
                    // #1, the next #2.
                    name = $"Anonymous AssemblyLoadContext #{contextNames.Count + 1} ({context.GetType().FullName})";
                    contextNames[context] = name;
                    return name;
                }
            }

            // One Trace message per context, with its assemblies sorted as "name (location)"
            // strings.
            foreach (AssemblyLoadContext context in AssemblyLoadContext.All)
            {
                string[] assemblies = context.Assemblies
                    .Select(x => x.FullName + " (" + GetLocation(x) + ")")
                    .ToArray();
                Array.Sort(assemblies);


                logger.LogTrace("Loaded assemblies in " + ContextName(context) + ": " + string.Join("", assemblies.Select(x => Environment.NewLine + "  - " + x)));
            }

            // Attached after the snapshot, so assemblies loaded later are traced one at a time;
            // the handler stays attached after this method returns.
            AppDomain.CurrentDomain.AssemblyLoad += (sender, args) =>
            {
                string contextName = ContextName(AssemblyLoadContext.GetLoadContext(args.LoadedAssembly));
                logger.LogTrace($"Assembly loaded into {contextName}: {args.LoadedAssembly.FullName} ({GetLocation(args.LoadedAssembly)})");
            };
        }

        /// <summary>
        /// Dynamic assemblies have no file behind them, so they get an empty location instead of
        /// reading Location.
        /// </summary>
        private string GetLocation(Assembly assembly)
        {
            if (assembly.IsDynamic)
                return "";
            return assembly.Location;
        }


        #endregion

    }
}
