/*
 * Manages at most one live sync link between an open Revit document and an external viewer of type
 * Lordero or Axogram. OnStartup subscribes to Revit view, idling and document events, and each
 * handler forwards to the current RevitLiveDocument only when the event's document matches its
 * own. StartPauseResume checks the prerequisites for the connection type, picks a 3D view and
 * calls Start. Start builds the exporters, connector and live document and runs the first export.
 * The shared state, currentLiveDocument and currentProducer, is set only after that export
 * succeeds and is cleared together by the stop methods. OnShutdown stops any link before it
 * unsubscribes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using ElraLor.Abstractions.Files;
using ElraLor.Abstractions.Processes;
using ElraLor.Abstractions.Registry;
using ElraLor.LiveSync.PluginBase;
using ElraLor.LiveSync.PluginBase.LiveSync;
using ElraLor.LiveSync.Revit.Data;
using ElraLor.LiveSync.Revit.Export;
using ElraLor.LiveSync.Revit.Export.Materials;
using ElraLor.LiveSync.Revit.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using Microsoft.Extensions.Logging;
using DocumentType = LiveSyncNET.DocumentType;

namespace ElraLor.LiveSync.Revit.LiveSync
{
    /// <summary>
    /// Keeps a single active connection in currentLiveDocument. A start on a different document or
    /// connection type throws instead of replacing it.
    /// </summary>
    public class LiveSyncManager
    {
        /// <summary>
        /// Lordero versions below this cannot connect at all. Versions from here up to the next
        /// constant use the older document type.
        /// </summary>
        public static readonly Version MinimumRequiredLorderoProVersion = new("9.0");

        /// <summary>
        /// Compared with System.Version ordering in CheckLorderoVersion. At or above this, the 2D
        /// document type is chosen.
        /// </summary>
        public static readonly Version MinimumLorderoProVersionSupportingLiveSync = new("26.0");

        public const string MinimumSupportedLorderoProVersion = "2023.0";

        /// <summary>
        /// Each dependency field is assigned once by the constructor and not reassigned in this
        /// class.
        /// </summary>
        private IRevitLiveUi liveUi;
        private AxogramManager axogramManager;
        private ILogger<LiveSyncManager> logger;
        private ILoggerFactory loggerFactory;
        private IFileProvider fileProvider;
        private IProcessProvider processProvider;
        private IRegistryProvider registryProvider;
        private AdditionalRenderAppearancePaths additionalRenderAppearancePaths;
        private RevitVersionInformation revitVersion;
        private LorderoVersionInformation lorderoVersion;
        private EndPoints endPoints;
        private IActApp actApp;
        private IApiDispatcher apiDispatcher;
        private IDataStorageProvider dataStorageProvider;
        private ILiveSyncConnectionFactory liveSyncConnectionFactory;
        private OptionsConfiguration optionsConfiguration;

        /// <summary>
        /// Non-null only while a connection runs. Start sets it as its last step after Initialize
        /// and the UI update succeed, and StopConnection, StopAllConnections and StartPauseResume's
        /// catch clear it.
        /// </summary>
        private RevitLiveDocument? currentLiveDocument;
        /// <summary>
        /// Only an Axogram start puts a producer here; a Lordero start leaves it null. It is
        /// disposed right after currentLiveDocument is stopped.
        /// </summary>
        private IDisposable? currentProducer;

        /// <summary>
        /// Only stores the dependencies. No Revit event is handled until OnStartup runs.
        /// </summary>
        public LiveSyncManager(
            IRevitLiveUi revitLiveUi,
            AxogramManager axogramManager,
            ILogger<LiveSyncManager> logger,
            ILoggerFactory loggerFactory,
            IFileProvider fileProvider,
            IProcessProvider processProvider,
            IRegistryProvider registryProvider,
            AdditionalRenderAppearancePaths additionalRenderAppearancePaths,
            RevitVersionInformation revitVersion,
            LorderoVersionInformation lorderoVersion,
            EndPoints endPoints,
            IActApp actApp,
            IApiDispatcher apiDispatcher,
            IDataStorageProvider dataStorageProvider,
            ILiveSyncConnectionFactory liveSyncConnectionFactory,
            OptionsConfiguration optionsConfiguration)
        {
            liveUi = revitLiveUi;
            this.axogramManager = axogramManager;
            this.logger = logger;
            this.loggerFactory = loggerFactory;
            this.fileProvider = fileProvider;
            this.processProvider = processProvider;
            this.registryProvider = registryProvider;
            this.additionalRenderAppearancePaths = additionalRenderAppearancePaths;
            this.revitVersion = revitVersion;
            this.lorderoVersion = lorderoVersion;
            this.endPoints = endPoints;
            this.actApp = actApp;
            this.apiDispatcher = apiDispatcher;
            this.dataStorageProvider = dataStorageProvider;
            this.liveSyncConnectionFactory = liveSyncConnectionFactory;
            this.optionsConfiguration = optionsConfiguration;
        }

        /// <summary>
        /// Each call adds another subscription, so it pairs with one OnShutdown. A sync with
        /// central shares the reload handler, so both events get the same treatment.
        /// </summary>
        public void OnStartup(Autodesk.Revit.UI.UIControlledApplication revitApp)
        {
            revitApp.ViewActivated += OnViewActivated;
            revitApp.Idling += OnIdling;
            revitApp.ControlledApplication.DocumentChanged += OnDocumentChanged;
            revitApp.ControlledApplication.DocumentClosing += OnDocumentClosing;
            revitApp.ControlledApplication.DocumentSavedAs += OnDocumentSavedAs;
            revitApp.ControlledApplication.DocumentReloadedLatest += OnDocumentReloadedLatest;
            revitApp.ControlledApplication.DocumentSynchronizedWithCentral += OnDocumentReloadedLatest;
        }

        public void OnShutdown(Autodesk.Revit.UI.UIControlledApplication revitApp)
        {
            // The link is stopped before the handlers are removed, and updateUi is false so no UI
            // update is pushed during shutdown.
            StopAllConnections(false);

            revitApp.ViewActivated -= OnViewActivated;
            revitApp.Idling -= OnIdling;
            revitApp.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            revitApp.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            revitApp.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;
            revitApp.ControlledApplication.DocumentReloadedLatest -= OnDocumentReloadedLatest;
            revitApp.ControlledApplication.DocumentSynchronizedWithCentral -= OnDocumentReloadedLatest;
        }

        /// <summary>
        /// Reads false when there is no connection. Setting it without a connection does nothing,
        /// so the value is not kept for the next start, which takes CameraSyncOnStart from the
        /// options instead.
        /// </summary>
        public bool CameraSync
        {
            get => currentLiveDocument?.CameraSyncEnabled ?? false;
            set
            {
                if (currentLiveDocument != null)
                {
                    currentLiveDocument.CameraSyncEnabled = value;
                    liveUi.Update(currentLiveDocument.GetUiState());
                }
            }
        }

        /// <summary>
        /// If a link already exists for the same document and type, this toggles pause and
        /// refreshes the UI. Otherwise it checks the hosts file, the type-specific prerequisites
        /// and the view, then calls Start. The local producer stays owned here until it is handed
        /// to currentProducer, so every early return or failure disposes it in the finally block.
        /// </summary>
        public void StartPauseResume(Autodesk.Revit.UI.UIDocument uiDoc, LiveSyncConnectionType connType)
        {
            Document doc = uiDoc.Document;
            if (currentLiveDocument != null)
            {
                // Check if we're trying to start pause/resume on same connection
                if (Equals(currentLiveDocument.Document, doc) &&
                    currentLiveDocument.ConnectionType == connType)
                {
                    currentLiveDocument.PauseResume();
                    liveUi.Update(currentLiveDocument.GetUiState());
                }
                else
                {
                    throw new InvalidOperationException("Can't start two live sync connections at the same time");
                }

                return;
            }

            // If the hosts check fails, the hosts dialog is shown and nothing is created.
            if (!CheckHosts())
            {
                liveUi.ShowHosts();
                return;
            }

            // Every branch below either assigns this through an out parameter or an assignment, or
            // it leaves the method.
            DocumentType documentType;

            ILiveSyncProducer? producer = null;

            try
            {
                if (connType == LiveSyncConnectionType.Lordero)
                {
                    // An Lordero connection is named after the saved file (see GetModelName), so an
                    // unsaved document with an empty PathName cannot start one.
                    if (string.IsNullOrEmpty(doc.PathName))
                    {
                        liveUi.ShowSaveFirst();
                        return;
                    }

                    // A false result means CheckLorderoVersion has already shown the relevant
                    // dialog, so the method simply returns.
                    if (!CheckLorderoVersion(out documentType))
                    {
                        return;
                    }
                }
                else if (connType == LiveSyncConnectionType.Axogram)
                {
                    // Rejected drivers end the start before any producer exists, so nothing needs
                    // disposing.
                    if (!axogramManager.ValidateDrivers())
                    {
                        logger.LogWarning("Terminating Axogram start - drivers not accepted");
                        return;
                    }

                    // The producer must exist before Axogram is opened because Open takes its port
                    // and id. If Open fails, the return lets the finally block dispose it.
                    producer = liveSyncConnectionFactory.CreateConnection(new RevitProducer(apiDispatcher, dataStorageProvider, doc));
                    if (!axogramManager.Open((int)producer.Port, producer.ProducerId))
                    {
                        logger.LogWarning("Axogram was not started successfully");
                        liveUi.ShowAxogramStartFailed();
                        return;
                    }

                    // Axogram connections always use the 2D document type, whatever the Lordero
                    // version.
                    documentType = DocumentType.DocumentType_2D;
                }
                else
                {
                    throw new ArgumentOutOfRangeException(nameof(connType), connType, "invalid connection type");
                }

                // The view is looked up only after the connection checks. For Axogram, the viewer
                // is therefore already open when a missing 3D view is reported, and the producer
                // is disposed on that return.
                View3D? view = GetViewForExport(uiDoc);
                if (view == null)
                {
                    liveUi.ShowSelectView();
                    return;
                }

                try
                {
                    uiDoc.ActiveView = view;
                    // Exceptions from switching the view or from Start are logged and shown to the
                    // user rather than rethrown.
                    Start(uiDoc, view, connType, documentType);
                    // Ownership moves to the field. Nulling the local keeps the finally block from
                    // disposing a producer now in use.
                    this.currentProducer = producer;
                    producer = null;
                }
                catch (Exception ex)
                {
                    // Leaves the manager with no connection so that a later StartPauseResume
                    // starts fresh.
                    currentLiveDocument = null;
                    currentProducer = null;

                    logger.LogError(ex, "LiveSyncManager.Start failed");
                    liveUi.ShowInitialExportFailed(doc, ex);
                }
            }
            finally
            {
                // Runs on every exit path. It disposes the producer only when ownership was not
                // handed over.
                producer?.Dispose();
            }
        }

        /// <summary>
        /// A spinner is shown only for Axogram. Once the LiveSync document exists, any exception
        /// deletes and disposes it and is then rethrown to StartPauseResume.
        /// </summary>
        private void Start(Autodesk.Revit.UI.UIDocument uiDocument, View3D view, LiveSyncConnectionType connType, DocumentType documentType)
        {
            using (ISpinnerWindow? spinnerWindow = connType == LiveSyncConnectionType.Axogram ? liveUi.ShowSpinnerWindow() : null)
            {
                spinnerWindow?.SetMessage("LiveSync: Initializing...");

                Document doc = uiDocument.Document;

                // For Lordero, TryOpenLiveSync has already shown the connection-exists dialog.
                // This exception then also reaches ShowInitialExportFailed through the caller.
                if (!TryOpenLiveSync(doc, connType, documentType, out LiveSyncNET.DocumentWriter? liveSyncDocument))
                {
                    throw new Exception($"Failed to create LiveSync document");
                }

                try
                {
                    // Options are reloaded from the registry on each start, so changes take effect
                    // at the next connection. Registry values are loaded first and the
                    // per-connection run properties are applied after them.
                    OptionsLive options = GetOptions(connType);
                    var textureFileFinder = new TextureFileFinder(doc, loggerFactory.CreateLogger<TextureFileFinder>(), registryProvider, fileProvider, additionalRenderAppearancePaths);
                    var materialExporter = new MaterialExporter(loggerFactory.CreateLogger<MaterialExporter>(), textureFileFinder);
                    var lightExporter = new LightExporter();
                    var cameraExporter = new CameraExporter();
                    var sunPositionExporter = new SunPositionExporter();
                    // The connector writes into the new LiveSync document. Only Lordero gets a
                    // material name harmonizer, and every PushingChanges event calls
                    // ExceptionLogger.SetInsideLorderoCode.
                    var liveSyncConnector = new LiveSyncDocumentConnector(loggerFactory.CreateLogger<LiveSyncDocumentConnector>(), fileProvider, actApp)
                    {
                        Document = liveSyncDocument,
                        ExportEdges = options.ExportEdges,
                        SkipInteriorDetails = options.SkipInteriorDetails,
                        MaterialNameHarmonizer = connType == LiveSyncConnectionType.Lordero? new RevitMaterialNameHarmonizer() : null,
                        PushingChanges = (sender, args) => { ExceptionLogger.SetInsideLorderoCode(); }
                    };

                    // Maps the insertion point and connection type to a coordinate system. For
                    // example, InsertionPoint 1 with Axogram gives OriginWithNorthAngle. Any other
                    // value, such as 2, throws, and the catch below then deletes the LiveSync
                    // document.
                    DocumentCoordinateSystem coordinateSystem = options.InsertionPoint switch
                    {
                        0 when connType == LiveSyncConnectionType.Lordero => DocumentCoordinateSystem.BasePoint,
                        0 when connType == LiveSyncConnectionType.Axogram => DocumentCoordinateSystem.Origin,
                        1 when connType == LiveSyncConnectionType.Lordero => DocumentCoordinateSystem.SurveyPoint,
                        1 when connType == LiveSyncConnectionType.Axogram => DocumentCoordinateSystem.OriginWithNorthAngle,
                        _ => throw new ArgumentException($"invalid connection type ({connType}) or insertion point ({options.InsertionPoint})")
                    };

                    // Name comes from the writer. For Lordero this is the model name that
                    // OnDocumentSavedAs later compares with; for Axogram it is a GUID.
                    var liveDocument = new RevitLiveDocument(loggerFactory, loggerFactory.CreateLogger<RevitLiveDocument>(), revitVersion, lorderoVersion)
                    {
                        UiDocument = uiDocument,
                        Name = liveSyncDocument.Name,
                        MaterialExporter = materialExporter,
                        LightExporter = lightExporter,
                        CameraExporter = cameraExporter,
                        SunPositionExporter = sunPositionExporter,
                        LiveSyncConnector = liveSyncConnector,
                        ConnectionType = connType,
                        CoordinateSystem = coordinateSystem,
                        CameraSyncEnabled = options.CameraSyncOnStart,
                        View = view
                    };

                    spinnerWindow?.SetMessage("LiveSync: Exporting...");
                    // Receives the model name from the file path even for Axogram, whose writer is
                    // named by GUID.
                    liveDocument.Initialize(GetModelName(doc));

                    // The UI is updated before the document is published. If Update throws, no
                    // connection is recorded and the writer is deleted.
                    liveUi.Update(liveDocument.GetUiState());
                    this.currentLiveDocument = liveDocument;
                }
                catch
                {
                    // The document is deleted by its id before the writer is disposed, because the
                    // id is read from the writer.
                    LiveSyncNET.DocumentCreator.DeleteDocument(liveSyncDocument.DocumentId);
                    liveSyncDocument.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Axogram creation lets exceptions from CreateDocument propagate, while in the Lordero
        /// branch an exception and a null result both lead to the connection-exists dialog and
        /// false.
        /// </summary>
        private bool TryOpenLiveSync(Document doc, LiveSyncConnectionType connType, DocumentType documentType, [MaybeNullWhen(false)] out LiveSyncNET.DocumentWriter liveSyncDocument)
        {
            if (connType == LiveSyncConnectionType.Axogram)
            {
                // Each Axogram document gets a fresh GUID name, so starting it never collides with
                // an existing connection. The Lordero path below uses the model name and can
                // collide.
                liveSyncDocument = LiveSyncNET.DocumentCreator.CreateDocument(Guid.NewGuid().ToString(), documentType, LiveSyncNET.ActAppType.ActApp_Axogram);

                // Called after CreateDocument returns, whether or not the result is null.
                axogramManager.NotifyDocumentCreated();

                return liveSyncDocument != null;
            }

            if (connType == LiveSyncConnectionType.Lordero)
            {
                try
                {
                    string modelName = GetModelName(doc);
                    liveSyncDocument = LiveSyncNET.DocumentCreator.CreateDocument(modelName, documentType, LiveSyncNET.ActAppType.ActApp_Lordero);
                }
                catch (Exception)
                {
                    liveSyncDocument = null;
                }

                if (liveSyncDocument != null)
                {
                    return true;
                }

                // Any Lordero creation failure is reported as an existing connection, named by the
                // file name including its extension.
                liveUi.ShowConnectionExist(Path.GetFileName(doc.PathName));
                return false;
            }

            throw new ArgumentOutOfRangeException(nameof(connType), connType, "invalid connection type");
        }

        /// <summary>
        /// Replaces the extension with .dae, so Tower.rvt gives Tower.dae. An empty PathName would
        /// give ".dae", which is why a Lordero start requires a saved file.
        /// </summary>
        private static string GetModelName(Document doc)
        {
            return Path.GetFileNameWithoutExtension(doc.PathName) + ".dae";
        }

        private OptionsLive GetOptions(LiveSyncConnectionType connType)
        {
            var options = new OptionsLive();
            options.LoadFromRegistry(registryProvider, optionsConfiguration);
            options.ApplyCustomRunProperties(connType);
            return options;
        }

        /// <summary>
        /// If the active view is not 3D, all 3D views are collected, templates are dropped and the
        /// first by name is taken. For example, with views named "Camera 1" and "Section Box" and a
        /// plan active, "Camera 1" is returned. With no such view the result is null and the caller
        /// shows the select-view dialog.
        /// </summary>
        private View3D? GetViewForExport(Autodesk.Revit.UI.UIDocument uiDocument)
        {
            // Start with active view if it is 3D
            if (uiDocument.ActiveView is View3D activeView)
            {
                return activeView;
            }

            // Otherwise take the first non-template 3D view by name
            return new FilteredElementCollector(uiDocument.Document)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(x => x != null && !x.IsTemplate)
                .OrderBy(x => x.Name)
                .FirstOrDefault();
        }

        /// <summary>
        /// Acts only when the document matches the current link. It stops the live document,
        /// disposes the producer and resets the UI to the default state.
        /// </summary>
        public void StopConnection(Document document)
        {
            if (currentLiveDocument != null && Equals(currentLiveDocument.Document, document))
            {
                currentLiveDocument.Stop();
                currentLiveDocument = null;
                currentProducer?.Dispose();
                currentProducer = null;
                liveUi.Update(DynamicRevitUiState.Default);
            }
        }

        /// <summary>
        /// Stops the link whatever its document. OnShutdown passes false to skip the UI reset.
        /// </summary>
        public void StopAllConnections(bool updateUi = true)
        {
            if (currentLiveDocument != null)
            {
                currentLiveDocument.Stop();
                currentLiveDocument = null;
                currentProducer?.Dispose();
                currentProducer = null;
                if (updateUi)
                {
                    liveUi.Update(DynamicRevitUiState.Default);
                }
            }
        }

        /// <summary>
        /// Views from other documents are ignored. Exceptions are logged and not rethrown, as in
        /// every event handler below.
        /// </summary>
        protected void OnViewActivated(object? sender, ViewActivatedEventArgs e)
        {
            try
            {
                if (currentLiveDocument != null && Equals(currentLiveDocument.Document, e.CurrentActiveView.Document))
                {
                    currentLiveDocument.OnViewActivated(sender, e);
                    liveUi.Update(currentLiveDocument.GetUiState());
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "EventHandler OnViewActivated failed");
            }
        }

        /// <summary>
        /// A close requested by the live document is honored here, so the link stops on the next
        /// idle with a UI reset instead of idling further.
        /// </summary>
        protected void OnIdling(object? sender, IdlingEventArgs e)
        {
            try
            {
                if (currentLiveDocument == null)
                {
                    return;
                }

                if (currentLiveDocument.IsCloseRequested)
                {
                    StopAllConnections(true);
                    return;
                }

                currentLiveDocument.OnIdling(sender, e);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "EventHandler OnIdling failed");
            }
        }

        /// <summary>
        /// Changes to other documents are ignored. Only a matching document is forwarded, and the
        /// UI is refreshed afterwards.
        /// </summary>
        protected void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            try
            {
                Document doc = e.GetDocument();
                if (currentLiveDocument != null && Equals(currentLiveDocument.Document, doc))
                {
                    currentLiveDocument.OnDocumentChanged(sender, e);
                    liveUi.Update(currentLiveDocument.GetUiState());
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "EventHandler OnDocumentChanged failed");
            }
        }

        /// <summary>
        /// Closing any document calls StopConnection, which ignores documents other than the linked
        /// one.
        /// </summary>
        protected void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
        {
            try
            {
                StopConnection(e.Document);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "EventHandler OnDocumentClosing failed");
            }
        }

        /// <summary>
        /// Only a successful Save As of the linked document with a Lordero connection is
        /// considered. Saving Tower.rvt as Tower2.rvt yields Tower2.dae, which differs from
        /// Tower.dae, so the link stops; saving under the same file name keeps it running.
        /// </summary>
        protected void OnDocumentSavedAs(object? sender, DocumentSavedAsEventArgs e)
        {
            try
            {
                if (e.Status != RevitAPIEventStatus.Succeeded)
                {
                    return;
                }

                if (currentLiveDocument != null &&
                    Equals(currentLiveDocument.Document, e.Document) &&
                    currentLiveDocument.ConnectionType == LiveSyncConnectionType.Lordero)
                {
                    string name = GetModelName(e.Document);
                    // A Save As under a new file name changes the model name the Lordero document
                    // was created with, so the link is stopped instead of continuing under the old
                    // name.
                    if (currentLiveDocument.Name != name)
                    {
                        StopConnection(e.Document);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "EventHandler OnDocumentSavedAs failed");
            }
        }

        /// <summary>
        /// Also receives DocumentSynchronizedWithCentral. Failed operations and other documents are
        /// ignored.
        /// </summary>
        private void OnDocumentReloadedLatest(object? sender, Autodesk.Revit.DB.Events.RevitAPIPostDocEventArgs e)
        {
            try
            {
                if (e.Status != RevitAPIEventStatus.Succeeded)
                {
                    return;
                }

                Document document = e.Document;
                if (currentLiveDocument != null && Equals(currentLiveDocument.Document, document))
                {
                    currentLiveDocument.OnReloadedLatest();
                    liveUi.Update(currentLiveDocument.GetUiState());
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "EventHandler OnDocumentReloadedLatest failed");
            }
        }

        /// <summary>
        /// Reads the system hosts file and returns false if any line contains one of the three
        /// fragments, compared case-insensitively. A missing file or any exception while reading
        /// lets the start continue.
        /// </summary>
        private bool CheckHosts()
        {
            try
            {
                string path = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
                IFileInfo hostsFile = fileProvider.GetFileInfo(path);
                if (hostsFile.Exists)
                {
                    var lines = hostsFile.ReadAllLines();
                    foreach (string line in lines)
                    {
                        if (line.Contains("lordero.", StringComparison.OrdinalIgnoreCase) ||
                            line.Contains("lumiontech.", StringComparison.OrdinalIgnoreCase) ||
                            line.Contains("lordero3d.", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return true;
        }

        /// <summary>
        /// On success, documentType is DocumentType_2D when the Lordero version is at least 26.0 and
        /// DocumentType_32 when it is at least 9.0 but lower. On failure it is
        /// DocumentType_UNKNOWN. For example, version 25.5 gives DocumentType_32.
        /// </summary>
        private bool CheckLorderoVersion(out DocumentType documentType)
        {
            IActAppInfo activeLordero = actApp.GetNewestActiveLordero();
            if (activeLordero.Version >= MinimumRequiredLorderoProVersion)
            {
                documentType = activeLordero.Version >= MinimumLorderoProVersionSupportingLiveSync ? DocumentType.DocumentType_2D : DocumentType.DocumentType_32;
                return true;
            }

            // No running Lordero is new enough, so the newest installed copy is checked. It must be
            // at least 9.0 and have an executable that exists on disk.
            IActAppInfo installedLordero = actApp.GetNewestInstalledLordero();
            if (installedLordero.Version < MinimumRequiredLorderoProVersion ||
                string.IsNullOrEmpty(installedLordero.Executable) ||
                !fileProvider.GetFileInfo(installedLordero.Executable).Exists)
            {
                // A true answer from the dialog opens the Lordero web page. The start fails either
                // way.
                if (liveUi.ShowLorderoNeedNewerVersion())
                {
                    processProvider.OpenUrl(endPoints.UrlLorderoWww);
                }

                documentType = DocumentType.DocumentType_UNKNOWN;
                return false;
            }

            // A nonzero Hwnd means an Lordero is already running but is older than the minimum. The
            // user is asked to restart it rather than have a second instance launched.
            if (activeLordero.Hwnd != 0UL)
            {
                liveUi.ShowLorderoRestart();
                documentType = DocumentType.DocumentType_UNKNOWN;
                return false;
            }

            // Declining the offer to start Lordero ends the start without launching anything.
            if (!liveUi.ShowLorderoStart())
            {
                documentType = DocumentType.DocumentType_UNKNOWN;
                return false;
            }

            string executable = installedLordero.Executable;
            const string arguments = "/ref:[LiveSync] /ss:[0]";
            // The process is launched and true is returned without waiting for it. The document
            // type follows the installed version, so 26.1 gives the 2D type.
            processProvider.Start(executable, arguments);
            documentType = installedLordero.Version >= MinimumLorderoProVersionSupportingLiveSync ? DocumentType.DocumentType_2D : DocumentType.DocumentType_32;
            return true;
        }
    }
}
