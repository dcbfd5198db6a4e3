/*
 * Revit add-in application that keeps live export sessions in liveDocuments, keyed by each
 * Document object's hash code. OnStartup reads the Revit version, builds the tracking query string
 * and the Revit.ini path, creates the options and UI objects, then subscribes to view, idling and
 * document events; OnShutdown stops every session and unsubscribes. StartConnection validates and
 * starts a session, or pauses/resumes and refreshes an existing one, while StopConnection and
 * StopAllConnections tear sessions down. Document changes go either straight to the session or
 * into delayedElements, which OnIdling replays; OnIdling also drives camera sync and drops
 * sessions whose document became invalid. uiDocument, the last connected document, is shared by
 * the camera, selection and view-handling code.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Diagnostics;
using Autodesk.Revit;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;


namespace RevitExporter
{
    /// <summary>
    /// Class for initialization
    /// </summary>
    public class LorderoPlugin : IExternalApplication
    {
        #region Properties

        /// <summary>
        /// Get path of a executable assembly.
        /// </summary>
        public static string AssemblyFullName
        {
            get
            {
                // Location is the file path of the loaded add-in DLL, not an assembly display
                // name.
                return Assembly.GetExecutingAssembly().Location;
            }
        }

        public static string AssemblyVersion
        {
            get
            {
                Assembly currentAssembly = Assembly.GetExecutingAssembly();
                string fullName = currentAssembly.Location;
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(fullName);

                // FileVersion is the Win32 file version resource string, which can differ from the
                // assembly version attribute.
                return fileVersion.FileVersion;
            }
        }

        /// <summary>
        /// Short version "Major.MinorBuild"
        /// </summary>
        public static string AssemblyShortVersion
        {
            get
            {
                Assembly currentAssembly = Assembly.GetExecutingAssembly();
                string fullName = currentAssembly.Location;
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(fullName);

                string[] parts = fileVersion.FileVersion.Split('.');
                if (parts.Count() > 3)
                    return String.Format("{0}.{1}{2}", int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
                else
                    return fileVersion.FileVersion;
            }
        }

        /// <summary>
        /// Build version "Major.MinorBuild.Revision"
        /// </summary>
        public static string AssemblyBuildVersion
        {
            get
            {
                Assembly currentAssembly = Assembly.GetExecutingAssembly();
                string fullName = currentAssembly.Location;
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(fullName);

                string[] parts = fileVersion.FileVersion.Split('.');
                if (parts.Count() > 3)
                    return String.Format("{0}.{1}{2}.{3}", int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                else
                    return fileVersion.FileVersion;
            }
        }

        public static bool IsNewerPluginAvailable
        {
            get
            {
                // This DLL's build version, not the file version string, is what gets compared
                // against the newest published plugin version.
                LorderoVersion available = new LorderoVersion(AssemblyBuildVersion);
                return LorderoVersion.IsNewerPluginAvailable("LiveSyncForRevit", available);
            }
        }

        /// <summary>
        /// Returns Lordero website address
        /// </summary>
        public static string URL_LORDERO_WWW { get { return "https://www.vendor.example" + GA_TRACKER; } }

        /// <summary>
        /// Returns Lordero trial website address
        /// </summary>
        public static string URL_LORDERO_TRIAL { get { return "https://www.vendor.example/free-trial.html" + GA_TRACKER; } }

        /// <summary>
        /// Returns plugin support website address
        /// </summary>
        public static string URL_PLUGIN_SUPPORT { get { return "https://www.vendor.example/support.html"; } }

        /// <summary>
        /// Returns plugin download website address
        /// </summary>
        public static string URL_PLUGIN_DOWNLOAD { get { return "https://www.vendor.example/revit-exporters.html" + GA_TRACKER; } }

        /// <summary>
        /// Stays null until OnStartup fills it; concatenating null adds nothing, so the URL
        /// properties read before startup come back without a query string.
        /// </summary>
        public static string GA_TRACKER { get; set; }

        /// <summary>
        /// Set once in OnStartup from Revit's UI language.
        /// </summary>
        public static string LocalizedDecalName { get; protected set; }

        /// <summary>
        /// Checked on every idle tick; when false, OnIdling calls neither SyncCameraPosition nor
        /// StopCameraSync.
        /// </summary>
        public static bool CanUseCameraSync { get; set; }

        public static string RevitIniPath { get; set; }

        /// <summary>
        /// Reset to an empty string whenever any document is closing.
        /// </summary>
        public string LastExportFolder { get; set; }

        public static String RevitNumber { get; protected set; }
        /// <summary>
        /// Empty until OnStartup copies SubVersionNumber from Revit.
        /// </summary>
        public static String RevitSubVersion = "";

        #endregion

        #region IExternalApplication

        /// <summary>
        /// IExternalApplication.OnStartup
        /// </summary>
        /// <param name="revitApp">ControlledApplication</param>
        public Result OnStartup(UIControlledApplication revitApp)
        {
            // Both strings hold "number (build)"; only revitVersion, later used as the utm_source
            // value, carries the "Revit " prefix.
            revitVersion = String.Format("Revit {0} ({1})", revitApp.ControlledApplication.VersionNumber, revitApp.ControlledApplication.VersionBuild);
            RevitNumber = String.Format("{0} ({1})", revitApp.ControlledApplication.VersionNumber, revitApp.ControlledApplication.VersionBuild);
            // Each value is URL-escaped so spaces and parentheses do not break the query string;
            // the medium is AssemblyShortVersion, so a non-numeric file version part would throw
            // here and fail startup.
            GA_TRACKER = String.Format("?utm_source={0}&utm_medium={1}&utm_campaign={2}", Uri.EscapeDataString(revitVersion), Uri.EscapeDataString(AssemblyShortVersion), Uri.EscapeDataString("Revit LiveSync"));
            RevitWindowUtility.SetRevitMainWindowHwnd(revitApp.MainWindowHandle);
            RevitSubVersion = revitApp.ControlledApplication.SubVersionNumber;

            CanUseCameraSync = true;

            //setup options path
            string folderPath = "";
            folderPath = revitApp.ControlledApplication.CurrentUsersAddinsDataFolderPath;
            // The add-ins data folder is cut at its last separator to get its parent, e.g.
            // "C:\X\Addins\2020" becomes "C:\X\Addins"; with no separator the path is kept whole.
            int index = folderPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar);

            if (index != -1)
            {
                folderPath = folderPath.Substring(0, index);
            }
            // An empty folder path leaves RevitIniPath empty rather than producing a bare
            // "Revit.ini".
            RevitIniPath = folderPath.Length > 0 ? System.IO.Path.Combine(folderPath, "Revit.ini") : "";

            LocalizedDecalName = LiveSyncUtils.GetLocalizedDecalName(revitApp.ControlledApplication.Language);

            OptionsGlobal.LoadDefaults();
            // OptionsLive starts with its built-in defaults; registry values are read only when a
            // connection starts.
            liveOptions = new OptionsLive();
            liveSyncUI = new RevitLiveUI(revitApp);

            // Handlers are attached only after liveOptions and liveSyncUI exist, since each
            // handler can reach liveSyncUI through UpdateUI or StopConnection.
            revitApp.ViewActivated += OnViewActivated;
            revitApp.Idling += OnIdling;
            revitApp.ControlledApplication.DocumentChanged += OnDocumentChanged;
            revitApp.ControlledApplication.DocumentClosing += OnDocumentClosing;

            return Result.Succeeded;
        }

        /// <summary>
        /// IExternalApplication.OnShutdown
        /// </summary>
        /// <param name="revitApp">ControlledApplication</param>
        public Result OnShutdown(UIControlledApplication revitApp)
        {
            // Sessions are stopped before unsubscribing; passing false skips liveSyncUI.Update
            // during shutdown and leaves __cameraSync as it was.
            StopAllConnections(false);

            revitApp.ViewActivated -= OnViewActivated;
            revitApp.Idling -= OnIdling;
            revitApp.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            revitApp.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            return Result.Succeeded;
        }

        #endregion

        #region LorderoPlugin Properties

        public bool CameraSync
        {
            get { return __cameraSync; }
            // The setter mirrors the value to liveSyncUI; code that writes __cameraSync directly
            // changes the flag without pushing it to the UI.
            set
            {
                __cameraSync = value;
                liveSyncUI.CameraSync = value;
            }
        }

        public bool IsCameraSyncAvailable
        {
            get
            {
                // True only for a perspective 3D view of the connected document; IsValidObject
                // guards against a UIDocument whose document has gone away.
                if (uiDocument == null)
                    return false;

                if (!uiDocument.IsValidObject || uiDocument.ActiveView == null)
                    return false;

                View3D view = uiDocument.ActiveView as View3D;
                if (view == null)
                    return false;

                return view.IsPerspective;
            }
        }

        #endregion

        #region LorderoPlugin

        /// <summary>
        /// Start new connection with Lordero project
        /// </summary>
        /// <param name="uiDoc">Current Revit document</param>
        public void StartConnection(UIDocument uiDoc)
        {
            // get current document and its ID
            Document doc = uiDoc.Document;
            // The Document object's hash code is the session key; StopConnection, the event
            // handlers and the stop command must derive it the same way to find the session.
            int docId = doc.GetHashCode();

            #region Validation

            // Hosts validation
            if (LiveSyncUtils.CheckHosts() == 1)
            {
                // A CheckHosts result of 1 aborts before any state changes; other values continue.
                liveSyncUI.ShowHosts();
                return;
            }

            RevitLiveDocument liveDocument = null;
            // A document without a session is validated and started fresh; one that already has a
            // session is toggled with PauseResume and refreshed instead.
            if (!liveDocuments.ContainsKey(docId))
            {
                try
                {
                    // check if document was saved
                    if (doc.PathName == "")
                    {
                        // An empty PathName means the document has never been saved; the user is
                        // told and nothing starts.
                        liveSyncUI.ShowSaveFirst();
                        return;
                    }

                    // check current view
                    if (!(doc.ActiveView is View3D))
                    {
                        // This reads doc.ActiveView, not uiDoc, and accepts any View3D,
                        // perspective or not.
                        liveSyncUI.ShowSelectView();
                        return;
                    }

                    // Lordero version validation
                    if (!CheckLorderoVersion())
                        return;

                    // Sessions on other documents are stopped first, so liveDocuments holds at
                    // most one entry after a start; the UI is left alone here because UpdateUI
                    // runs at the end.
                    StopAllConnections(false);
                    // Options are reread from the registry on every new start, so values saved
                    // since the last start apply.
                    liveOptions.LoadFromRegistry();

                    // Stored only once the checks passed, so a refused document leaves the
                    // connected one current.
                    uiDocument = uiDoc; // save current UIDocument

                    // remove selection
                    RemoveSelection();

                    //
                    // Create a new live document
                    //
                    liveDocument = new RevitLiveDocument();
                    // Start runs with the selection cleared; RestoreSelection follows on both the
                    // normal and the exception path so the user's selection comes back either way.
                    bool success = liveDocument.Start(doc, liveOptions);

                    // restore selection
                    RestoreSelection();

                    // On success the camera flag comes from CameraSyncOnStart and is written to
                    // the field, leaving the UI refresh to UpdateUI.
                    if (success)
                    {
                        // add to active connections
                        liveDocuments[docId] = liveDocument;
                        this.__cameraSync = liveOptions.CameraSyncOnStart;
                    }
                    else
                    {
                        // Forward slashes are normalized so the last backslash marks the file
                        // name, e.g. "C:/p/m.rvt" gives "m.rvt"; with no separator LastIndexOf
                        // returns -1 and Substring(0) keeps the whole path.
                        string fixedPath = doc.PathName.Replace("/", "\\");
                        string filename = fixedPath.Substring(fixedPath.LastIndexOf("\\") + 1);
                        liveSyncUI.ShowConnectionExist(filename);
                    }
                }
                catch (Exception ex)
                {
                    // The exporter report is taken before Stop tears the document down; it is
                    // empty when the exception came before liveDocument was created.
                    string raport = (liveDocument != null) ? liveDocument.GetExporterRaport() : "";
                    // A partly started document is torn down, so its connection does not stay open.
                    liveDocument?.Stop(true);
                    // Does nothing if the selection was never cleared or was already restored,
                    // because the cache is null then.
                    RestoreSelection();
                    // Dictionary.Remove returns false without throwing when the document was never
                    // registered.
                    liveDocuments.Remove(docId);
                    MessageBox.Show(string.Format("Error initializing document \"{0}\"\nDescription: {1}{2}", doc.Title, ex.Message, raport), resources.ProductPresentationNames.PLUGIN_PRODUCT_NAME_NORMALIZED, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                // uiDocument is switched before RemoveSelection because the selection helpers work
                // on uiDocument, not on uiDoc.
                uiDocument = uiDoc; // save current UIDocument

                // remove selection
                RemoveSelection();

                // pause document
                liveDocuments[docId].PauseResume();

                // update document
                liveDocuments[docId].Update();

                // restore selection
                RestoreSelection();
            }

            #endregion

            // update UI
            UpdateUI(docId);
        }

        /// <summary>
        /// Stop existing connection with Lordero project
        /// </summary>
        public void StopConnection(int documentHashCode)
        {
            if (liveDocuments.ContainsKey(documentHashCode))
            {
                liveDocuments[documentHashCode].Stop(false);
                liveDocuments.Remove(documentHashCode);
            }

            // Queued changes are dropped, and uiDocument and the camera flag are cleared,
            // whichever document is stopped, including one with no session, as when
            // OnDocumentClosing calls this.
            delayedElements.Remove(documentHashCode);
            this.uiDocument = null;
            this.__cameraSync = false;

            // update UI
            liveSyncUI.Update(LiveSyncState.Stop, false, IsCameraSyncAvailable);
        }

        /// <summary>
        /// Every session is stopped and all queued changes cleared; the camera flag and the UI are
        /// reset only when updateUI is true.
        /// </summary>
        public void StopAllConnections(bool updateUI = true)
        {
            foreach (KeyValuePair<int, RevitLiveDocument> item in liveDocuments)
            {
                item.Value.Stop(false);
            }
            liveDocuments.Clear();
            delayedElements.Clear();

            if (updateUI)
            {
                this.__cameraSync = false;
                // update UI
                liveSyncUI.Update(LiveSyncState.Stop, false, IsCameraSyncAvailable);
            }
        }

        #endregion

        #region Handlers

        protected void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            // The key comes from the newly active view's document, so switching to a document
            // without a session still shows Stop through UpdateUI.
            int docId = e.CurrentActiveView.Document.GetHashCode();
            ElementId viewId = e.CurrentActiveView.Id;

            RevitLiveDocument liveDocument = null;
            if (liveDocuments.TryGetValue(docId, out liveDocument))
            {
                // A connected document moving to a different view is retargeted only when
                // uiDocument's active view is 3D; the new view id is passed in the third list, the
                // one that carries modified ids in OnDocumentChanged.
                if (liveDocument.ViewId != viewId)
                {
                    // update only for 3D view
                    if (uiDocument.ActiveView.ViewType == ViewType.ThreeD)
                    {
                        liveDocument.ViewId = e.CurrentActiveView.Id;
                        liveDocument.Update(null, null, new List<ElementId>() { liveDocument.ViewId });
                    }
                }
            }
            UpdateUI(docId);
        }

        protected void OnIdling(object sender, IdlingEventArgs e)
        {
            //
            // Update documents
            //
            foreach (KeyValuePair<int, RevitLiveDocument> item in liveDocuments.ToList())
            {
                RevitLiveDocument liveDocument = item.Value;

                // remove invalid
                if (liveDocument.IsValid == false)
                {
                    // StopConnection also clears uiDocument and the camera flag, so camera sync
                    // stops with the session.
                    StopConnection(item.Key);
                    continue;
                }

                if (CanUseCameraSync)
                {
                    //
                    // Update camera position
                    //
                    if (CameraSync && uiDocument != null && uiDocument.ActiveView.ViewType == ViewType.ThreeD)
                    {
                        // The camera is pushed only while sync is on and uiDocument shows a 3D
                        // view; GetActiveUiView may return null when no open UIView matches.
                        View3D activeView = uiDocument.ActiveView as View3D;
                        UIView activeUiView = GetActiveUiView();
                        liveDocument.SyncCameraPosition(activeView, activeUiView);
                    }
                    else
                    {
                        // Any other case calls StopCameraSync on each idle tick while the
                        // conditions fail.
                        liveDocument.StopCameraSync();
                    }
                }
            }

            //
            // Update scene from delayed elements
            //
            foreach (KeyValuePair<int, IList<Tuple<ICollection<ElementId>, ICollection<ElementId>, ICollection<ElementId>>>> item in delayedElements.ToList())
            {
                if (liveDocuments.ContainsKey(item.Key))
                {
                    RevitLiveDocument liveDocument = liveDocuments[item.Key];
                    // Queued tuples are replayed in recorded order through ElementCacheUpdate,
                    // then a single Update runs; the UI refreshes only when Update returns true.
                    foreach (Tuple<ICollection<ElementId>, ICollection<ElementId>, ICollection<ElementId>> items in delayedElements[item.Key])
                    {
                        liveDocument.ElementCacheUpdate(items.Item1, items.Item2, items.Item3);
                    }
                    bool ready = liveDocument.Update();
                    if (ready)
                        UpdateUI(item.Key);
                }

                // The entry is removed whether or not a session exists, so changes queued for a
                // stopped document are discarded.
                delayedElements.Remove(item.Key);
            }
        }

        protected void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            int docId = e.GetDocument().GetHashCode();
            // Changes to documents without a session are ignored.
            if (liveDocuments.ContainsKey(docId))
            {
                switch (e.Operation)
                {
                    case UndoOperation.TransactionCommitted:
                        // update current scene
                        if (liveDocuments[docId].ViewId == uiDocument.ActiveView.Id)
                        {
                            // Committed changes go straight to Update only when the session's view
                            // is uiDocument's active view; a true result refreshes the UI.
                            if (liveDocuments[docId].Update(e.GetAddedElementIds(), e.GetDeletedElementIds(), e.GetModifiedElementIds()))
                            {
                                UpdateUI(docId);
                                return;
                            }
                        }
                        // update delayed scene
                        else
                        {
                            // Committed while the session's view is not active, so the ids are
                            // queued for the next idle tick.
                            CacheDelayedElements(e);
                        }
                        break;

                    // Undo, redo and transaction group rollback or commit are always queued, even
                    // when the session's view is active.
                    case UndoOperation.TransactionUndone:
                    case UndoOperation.TransactionRedone:
                    case UndoOperation.TransactionGroupRolledBack:
                    case UndoOperation.TransactionGroupCommitted:
                        // update delayed scene
                        CacheDelayedElements(e);
                        break;
                }
            }
        }

        protected void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            // For a document with no session this only drops its queued changes and resets
            // uiDocument and the camera flag.
            StopConnection(e.Document.GetHashCode());
            LastExportFolder = "";
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Updates UI state
        /// </summary>
        /// <param name="docHashCode"></param>
        private void UpdateUI(int docHashCode)
        {
            RevitLiveDocument liveDocument = null;
            liveDocuments.TryGetValue(docHashCode, out liveDocument);
            // A document without a session is shown as Stop; the UI also gets the current camera
            // flag and whether a perspective 3D view is active.
            var state = liveDocument == null ? LiveSyncState.Stop : liveDocument.CurrentState;
            liveSyncUI.Update(state, this.CameraSync, IsCameraSyncAvailable);
        }

        protected UIView GetActiveUiView()
        {
            // Matches by id among uiDocument's open UI views and returns null when none matches;
            // uiDocument must be non-null.
            ElementId activeViewId = uiDocument.Document.ActiveView.Id;
            foreach (UIView uiView in uiDocument.GetOpenUIViews())
            {
                if (uiView.ViewId.Equals(activeViewId))
                {
                    return uiView;
                }
            }
            return null;
        }

        /// <summary>
        /// Cache modified and deleted ids while document was in inactive state.
        /// The cache can be used to rebuild entire scene.
        /// </summary>
        /// <param name="e"></param>
        private void CacheDelayedElements(DocumentChangedEventArgs e)
        {
            int docHashCode = e.GetDocument().GetHashCode();
            if (delayedElements.ContainsKey(docHashCode) == false)
            {
                // One list per document: each change event adds one (added, deleted, modified)
                // tuple in event order, so two undos before the next idle tick give two tuples for
                // that key.
                delayedElements[docHashCode] = new List<Tuple<ICollection<ElementId>, ICollection<ElementId>, ICollection<ElementId>>>();
            }
            delayedElements[docHashCode].Add(Tuple.Create(e.GetAddedElementIds(), e.GetDeletedElementIds(), e.GetModifiedElementIds()));
        }

        /// <summary>
        /// Clears selection in current document
        /// </summary>
        private void RemoveSelection()
        {
            // The selection is cached before clearing; when nothing is selected the clear is
            // skipped but the empty collection is still cached.
            selectedElementsCache = uiDocument.Selection.GetElementIds();
            if (selectedElementsCache.Count > 0)
            {
                uiDocument.Selection.SetElementIds(Enumerable.Empty<ElementId>().ToList());
            }
        }

        /// <summary>
        /// Sets cached selection in current document
        /// </summary>
        private void RestoreSelection()
        {
            // The cache is nulled after use, so a second call does nothing; uiDocument must still
            // be the document RemoveSelection worked on.
            if (selectedElementsCache != null)
            {
                uiDocument.Selection.SetElementIds(selectedElementsCache);
                selectedElementsCache = null;
            }
        }

        /// <summary>
        /// Checks Lordero version
        /// </summary>
        /// <returns>True iff Lordero version is supported</returns>
        private bool CheckLorderoVersion()
        {
            // A running version at or above the minimum passes at once; if no installed version
            // reaches it, the user may open the website and false is returned; otherwise the user
            // may be offered a launch and true is returned either way.
            LorderoVersion requiredVersion = new LorderoVersion(PluginConfig.MIN_REQ_LORDERO_VERSION);
            LorderoVersion runningVersion = LorderoVersion.GetLorderoRunningVersion();
            if (runningVersion >= requiredVersion)
            {
                return true;
            }

            LorderoVersion newestInstalled = LorderoVersion.GetNewestLorderoInstalled();
            // Lordero is not installed
            if (newestInstalled < requiredVersion)
            {
                if (liveSyncUI.ShowLorderoTrial())
                {
                    System.Diagnostics.Process.Start(URL_LORDERO_WWW);
                }

                return false;
            }

            // Lordero with supported version is not running
            if (runningVersion < requiredVersion)
            {
                // askForAlwaysUse is true only when IsEmpty reports no running version.
                bool askForAlwaysUse = runningVersion.IsEmpty();
                if (liveSyncUI.ShowLorderoStart(askForAlwaysUse))
                {
                    string fullpath = LorderoVersion.GetLorderoPath(newestInstalled);
                    // An empty path skips the launch; Process.Start returns without waiting for
                    // the program, so true is returned right away.
                    if (fullpath.Length > 0)
                    {
                        System.Diagnostics.Process.Start(fullpath, "/ref:[LiveSync] /ss:[0]");
                    }
                }
            }

            return true;
        }
        #endregion

        #region Private Members

        //
        // Revit objects
        //
        protected ICollection<ElementId> selectedElementsCache;
        /// <summary>
        /// Created in OnStartup; every UI refresh in this class goes through it.
        /// </summary>
        protected RevitLiveUI liveSyncUI;

        /// <summary>
        /// Written directly by StartConnection, StopConnection and StopAllConnections, bypassing
        /// the CameraSync setter's UI update.
        /// </summary>
        protected bool __cameraSync;
        /// <summary>
        /// Null after any StopConnection; read by OnIdling, OnViewActivated, GetActiveUiView, the
        /// selection helpers and IsCameraSyncAvailable.
        /// </summary>
        protected UIDocument uiDocument; // current document (uiDocument should guarantee document updates)

        /// <summary>
        /// A single options instance shared by all sessions, reloaded from the registry on each new
        /// start.
        /// </summary>
        protected OptionsLive liveOptions;

        //
        // Global data
        //
        // list of open documents
        Dictionary<int, RevitLiveDocument> liveDocuments = new Dictionary<int, RevitLiveDocument>();
        // element ids changed during non active state of a document
        Dictionary<int, IList<Tuple<ICollection<ElementId>, ICollection<ElementId>, ICollection<ElementId>>>> delayedElements = new Dictionary<int, IList<Tuple<ICollection<ElementId>, ICollection<ElementId>, ICollection<ElementId>>>>();

        /// <summary>
        /// Holds "Revit " plus number and build after OnStartup; used only to build GA_TRACKER.
        /// </summary>
        private string revitVersion = "Revit";

        #endregion
    }

}
