using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using System.Numerics;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using LiveSyncAPI;

namespace RevitExporter
{
    /// <summary>
    /// Manages a Revit document for live synchronization, handling document states, element caching, and export operations.
    /// </summary>
    public class RevitLiveDocument : IDisposable
    {
        #region Protected Fields
        protected ICollection<ElementId> AddedElementIds;
        protected ICollection<ElementId> DeletedElementIds;
        protected ICollection<ElementId> ModifiedElementIds;
        
        /// <summary>
        /// A dictionary mapping categories to their visibility status.
        /// </summary>
        protected Dictionary<Category, bool> categoryIdToVisible;
        /// <summary>
        /// A dictionary mapping element IDs to their visibility status.
        /// </summary>
        protected Dictionary<ElementId, bool> elementIdToVisible;
        /// <summary>
        /// The bounding box of the section box that was last applied to the 3D view.
        /// </summary>
        protected BoundingBoxXYZ lastSectionBox;
        /// <summary>
        /// Handles communication with the LiveSync system for real-time updates.
        /// </summary>
        protected LiveConnection liveConnection;
        protected RevitScene sceneManager;
        protected RevitMaterialManager materialManager;
        protected Document document;
        protected ulong documentUID;
        protected bool isCameraSyncing;
        protected LiveSyncAPI.Camera lastCameraView;
        /// <summary>
        /// The custom exporter used to export elements from the Revit document.
        /// </summary>
        protected CustomExporter Exporter;
        protected ExportContextLive Context;
        /// <summary>
        /// The custom exporter used to handle visibility-related export operations.
        /// </summary>
        protected CustomExporter VisibilityExporter;
        protected ExportContextVisibility VisibilityContext;
        /// <summary>
        /// The custom exporter used to export material-related data.
        /// </summary>
        protected CustomExporter MaterialsExporter;
        protected ExportContextMaterials MaterialsContext;
        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Initializes a new instance of the RevitLiveDocument class.
        /// </summary>
        public RevitLiveDocument()
        {
            ElementIdsCacheInit();
            CurrentState = LiveSyncState.Stop;
            liveConnection = new LiveConnection();
            materialManager = new RevitMaterialManager(liveConnection);
            sceneManager = new RevitScene(liveConnection, materialManager);
            lastSectionBox = null;
        }

        /// <summary>
        /// Finalizes an instance of the RevitLiveDocument class.
        /// </summary>
        ~RevitLiveDocument()
        {
            // The finalizer forces a stop even if the state is already Stop, so that the
            // connection is destroyed.
            Stop(true);
        }

        /// <summary>
        /// Releases the resources used by the RevitLiveDocument instance.
        /// </summary>
        public void Dispose()
        {
            if (sceneManager != null)
            {
                sceneManager.Clear();
            }
            if (materialManager != null)
            {
                materialManager.Clear();
            }
            if (liveConnection != null)
            {
                liveConnection.Destroy();
            }
            ReleaseExporter();
            VisibilityCacheClear();
            ElementIdsCacheClear();
            lastCameraView = null;
        }
        #endregion

        public ElementId ViewId { get; set; }
        public LiveSyncState CurrentState { get; set; }
        public bool IsValid
        {
            get
            {
                // This needs both a connected client and the synced view still present in the
                // document.
                return liveConnection.IsClientConnected() && document.GetElement(ViewId) != null;
            }
        }

        /// <summary>
        /// Starts the Revit live sync export with the specified document and options.
        /// </summary>
        /// <param name="doc">The Revit document to export.</param>
        /// <param name="liveOptions">The live sync options.</param>
        /// <returns>true if started successfully; otherwise, false.</returns>
        public bool Start(Document doc, OptionsLive liveOptions)
        {
            document = doc;
            ulong documentHash = (ulong)doc.GetHashCode();
            // The document hash is moved into the high 32 bits and the low half is cleared, so
            // each element id can be ORed into the low half later. For example, hash 0x1234 gives
            // 0x0000123400000000, and element 567 then becomes 0x0000123400000237.
            documentUID = (documentHash << 32) & 0xFFFFFFFF00000000;

            RevitWindowUtility.SetStatusText("LiveSync: starting...");
            // This path is only used as the connection name and, after hashing, in the stats.
            String rvtPath = doc.PathName.Replace("/", "\\").Replace(".rvt", ".dae");
            try
            {
                // If the connection cannot be created, nothing else has been set up yet. Clearing
                // the status text and returning false leaves the object in the Stop state.
                liveConnection.Create(rvtPath, 5000u);
            }
            catch (Exception)
            {
                RevitWindowUtility.SetStatusText("");
                return false;
            }
            
            Stopwatch sw = new Stopwatch();
            sw.Start();

            materialManager.Init(doc);
            materialManager.MergeIfcMaterials = liveOptions.MergeIfcMaterials;
            materialManager.MergeLinkedMaterials = liveOptions.MergeLinkedMaterials;
            sceneManager.Init(doc);
           
            CreateExporter();

            // Export(null) exports every element. The exporters must already exist, and ViewId
            // must have been set by CreateExporter.
            Export(null);
            // LoadVisibility must run before VisibilityCacheInit, because IsElementVisible reads
            // the state that this export fills in VisibilityContext.
            LoadVisibility();
            RevitWindowUtility.SetStatusText("LiveSync: started.");

            View3D view = document.GetElement(ViewId) as View3D;
            VisibilityCacheInit(view);

            // The current section box is recorded so that the first Update does not treat it as a
            // change and rebuild the scene.
            if (view.IsSectionBoxActive)
            {
                lastSectionBox = view.GetSectionBox();
            }

            CurrentState = LiveSyncState.Play;
            lastCameraView = null;

            sw.Stop();
            SendStats(sw.ElapsedMilliseconds, rvtPath, liveOptions.CameraSyncOnStart);
            
            sceneManager.CommitTransaction();

            return true;
        }

        /// <summary>
        /// Stops the current live sync or document export process.
        /// </summary>
        /// <param name="forced">If true, forces the stop even if not in play state.</param>
        public void Stop(bool forced = false)
        {
            // A normal stop returns early if already stopped. A forced stop always tears
            // everything down.
            if (!forced && CurrentState == LiveSyncState.Stop)
                return;

            sceneManager.Clear();
            materialManager.Clear();

            liveConnection.Destroy();

            ReleaseExporter();
            VisibilityCacheClear();
            ElementIdsCacheClear();

            lastCameraView = null;
            CurrentState = LiveSyncState.Stop;
        }
        /// <summary>
        /// Toggles the current state between Play and Pause. Does not affect Stop state.
        /// </summary>
        public void PauseResume()
        {
            // The Stop state is left as it is, because resuming requires Start.
            if (CurrentState == LiveSyncState.Play)
                CurrentState = LiveSyncState.Pause;
            else if (CurrentState == LiveSyncState.Pause)
                CurrentState = LiveSyncState.Play;
        }
        /// <summary>
        /// Updates the internal cache of added, deleted, and modified Revit element IDs.
        /// </summary>
        /// <param name="addedElementIds">Collection of element IDs that have been added.</param>
        /// <param name="deletedElementIds">Collection of element IDs that have been deleted.</param>
        /// <param name="modifiedElementIds">Collection of element IDs that have been modified.</param>
        public void ElementCacheUpdate(ICollection<ElementId> addedElementIds, ICollection<ElementId> deletedElementIds, ICollection<ElementId> modifiedElementIds)
        {
            if (addedElementIds != null)
                AddedElementIds = AddedElementIds.Union(addedElementIds).ToList();

            if (deletedElementIds != null)
                DeletedElementIds = DeletedElementIds.Union(deletedElementIds).ToList();

            if (modifiedElementIds != null)
                ModifiedElementIds = ModifiedElementIds.Union(modifiedElementIds).ToList();
        }

        /// <summary>
        /// Updates the Revit live document using the specified element ID sets, returning true if any element visibility changed.
        /// </summary>
        /// <param name="addedElementIds">The collection of element IDs that have been added to the document.</param>
        /// <param name="deletedElementIds">The collection of element IDs that have been deleted from the document.</param>
        /// <param name="modifiedElementIds">The collection of element IDs that have been modified in the document.</param>
        /// <returns>True if any element's visibility changed; otherwise, false.</returns>
        public bool Update(ICollection<ElementId> addedElementIds, ICollection<ElementId> deletedElementIds, ICollection<ElementId> modifiedElementIds)
        {
            ElementCacheUpdate(addedElementIds, deletedElementIds, modifiedElementIds);
            return Update();
        }
        /// <summary>
        /// Processes pending element updates and synchronizes changes with the active Revit view.
        /// Handles addition, modification, and deletion of elements and materials, as well as view visibility and section box changes.
        /// </summary>
        /// <returns>True if element visibility was recalculated; otherwise, false.</returns>
        public bool Update()
        {
            bool visibilityRecalculated = false;

            // While paused, ElementCacheUpdate keeps merging ids into the caches, and nothing is
            // cleared here. The changes collected during the pause are therefore processed on the
            // first Update after resume.
            if (Exporter == null || CurrentState == LiveSyncState.Pause)
                return visibilityRecalculated;

            HashSet<ElementId> elementsToExport = new HashSet<ElementId>();
            elementsToExport.UnionWith(AddedElementIds);
            elementsToExport.UnionWith(ModifiedElementIds);

            HashSet<ElementId> elementsToDelete = new HashSet<ElementId>();
            elementsToDelete.UnionWith(DeletedElementIds);

            //if there is a basePoint modification, we have to update everything
            var filteredElements = new FilteredElementCollector(document).OfClass(typeof(BasePoint));
            // Moving a base point shifts the coordinates of every exported element, so a partial
            // update cannot fix it and the whole scene is rebuilt instead. The pending caches are
            // cleared inside UpdateAll.
            foreach (BasePoint basePoint in filteredElements)
                if (ModifiedElementIds.Contains(basePoint.Id))
                {
                    UpdateAll();
                    return visibilityRecalculated;
                }

            // The view element itself is never exported as geometry. Any change to it means the
            // section box, visibility or design options may have changed, so it is taken out of
            // both sets before anything else happens.
            if (ModifiedElementIds.Contains(ViewId))
            {
                elementsToExport.Remove(ViewId);
                ModifiedElementIds.Remove(ViewId);

                View3D view = document.GetElement(ViewId) as View3D;
                BoundingBoxXYZ sectionBox = view.IsSectionBoxActive ? view.GetSectionBox() : null;
                // IsBoundingBoxEqual treats two nulls as equal, so turning the section box on or
                // off counts as a change here. Any change to the section box rebuilds the whole
                // scene, because every element's clipped geometry may differ.
                if (!IsBoundingBoxEqual(lastSectionBox, sectionBox))
                {
                    lastSectionBox = sectionBox;
                    UpdateAll();
                    return visibilityRecalculated;
                }

                // This only runs when the section box did not change. In that case only the
                // elements whose visibility flipped are added to export or delete.
                VisibilityCacheCollectElements(view, ref elementsToExport, ref elementsToDelete);
                visibilityRecalculated = true;
            }

            HashSet<int> materialsModified = new HashSet<int>();
            bool designOptionsUpdated = false;            
            if (ModifiedElementIds.Count > 0)
            {
                Dictionary<int, Category> categories = GetDocumentCategories();
                foreach (ElementId elementId in ModifiedElementIds)
                {
                    ulong exportId = (ulong)RevitUtils.GetElementId(elementId);
                    // This key uses the same scheme as Start, with the document in the high half
                    // and the element id in the low half. Scene elements and materials are both
                    // addressed by this combined value.
                    ulong uniqueId = documentUID | exportId;

                    Element element = document.GetElement(elementId);

                    // A material element is updated in place in the scene and is never re-exported
                    // as geometry. Its hash code is recorded so that CollectElementsByMaterials
                    // can re-export the geometry that uses it.
                    if ((element is Material) || IsElementMaterial(element))
                    {
                        Material mat = element as Material;
                        if (mat != null)
                        {
                            // modify material
                            sceneManager.UpdateMaterial(uniqueId, mat);
                            materialsModified.Add(elementId.GetHashCode());
                        }
                        elementsToExport.Remove(elementId);
                        continue;
                    }

                    // A changed graphics style or category only affects the material of its
                    // category. The style or category itself has no geometry, so it is removed
                    // from the export set.
                    GraphicsStyle graphicStyle = element as GraphicsStyle;
                    if (graphicStyle != null)
                    {
                        Category cat = graphicStyle.GraphicsStyleCategory;

                        if (cat != null && cat.Material != null)
                        {
                            materialsModified.Add(cat.Material.Id.GetHashCode());
                        }

                        elementsToExport.Remove(elementId);
                        continue;
                    }

                    if (categories.Keys.Contains((int)RevitUtils.GetElementId(elementId)))
                    {
                        Category cat = categories[(int)RevitUtils.GetElementId(elementId)];
                        if (cat != null && cat.Material != null)
                        {
                            materialsModified.Add(cat.Material.Id.GetHashCode());
                        }

                        elementsToExport.Remove(elementId);
                        continue;
                    }

                    // A design option change is resolved by recomputing visibility for the whole
                    // view. That is done at most once per Update, however many options changed.
                    if (element is DesignOption)
                    {
                        elementsToExport.Remove(elementId);
                        elementsToDelete.Remove(elementId);

                        if (!designOptionsUpdated)
                        {
                            View3D view = document.GetElement(ViewId) as View3D;

                            VisibilityCacheCollectElements(view, ref elementsToExport, ref elementsToDelete);
                            designOptionsUpdated = true;
                        }

                        continue;
                    }

                    // Ordinary modified elements are removed from the scene first and then
                    // re-exported through elementsToExport. Without this removal, the old geometry
                    // would stay next to the new.
                    sceneManager.DeleteElement(uniqueId);

                }
            }

            // if element was modified and material is changed, we need to export it again
            if (materialsModified.Count > 0)
            {
                // This call also deletes the affected elements from the scene before they are
                // re-exported.
                CollectElementsByMaterials(materialsModified, ref elementsToExport);
            }

            //delete all element from scene
            if (elementsToDelete.Count > 0)
            {
                foreach (ElementId elementId in elementsToDelete)
                {
                    ulong exportId = (ulong)RevitUtils.GetElementId(elementId);
                    ulong uniqueId = documentUID | exportId;

                    // Materials and elements share the same combined id space. A deleted id is
                    // therefore first tried as a material, and only if that fails is it treated as
                    // an element.
                    if (!sceneManager.DeleteMaterial(uniqueId))
                    {
                        sceneManager.DeleteElement(uniqueId);
                    }
                }
            }

            if (elementsToExport.Count > 0)
                Export(elementsToExport);

            // The caches are cleared only after a successful pass, and the transaction is
            // committed last. If an exception occurs, the ids stay pending for the next Update.
            ElementIdsCacheClear();
            sceneManager.CommitTransaction();
            return visibilityRecalculated;
        }
        /// <summary>
        /// Removes all elements in the scene and cache, then starts a new export transaction.
        /// </summary>
        public void UpdateAll()
        {
            // The scene is reset before Export(null) re-adds everything. Doing it in the other
            // order would delete the fresh export.
            sceneManager.StartTransaction(100);
            sceneManager.ResetScene();
            materialManager.ResetGeometries();
            Export(null);
            ElementIdsCacheClear();
            sceneManager.CommitTransaction();
        }
        /// <summary>
        /// Converts the base point coordinates to a new ViewOrientation3D object.
        /// </summary>
        /// <param name="doc">The Revit document containing the project location and base point.</param>
        /// <param name="eye">The eye position coordinates.</param>
        /// <param name="view">The view direction coordinates.</param>
        /// <param name="up">The up direction coordinates.</param>
        /// <returns>A ViewOrientation3D object with transformed coordinates.</returns>
        protected ViewOrientation3D ConvertBasePoint(Document doc, XYZ eye, XYZ view, XYZ up)
        {
            XYZ cursor = new XYZ(0, 0, 0);
            var projectPosition = doc.ActiveProjectLocation.GetProjectPosition(cursor);
            double mapX = projectPosition.EastWest;
            double mapY = projectPosition.NorthSouth;
            double mapZ = projectPosition.Elevation;
            double north = projectPosition.Angle;
            // The eye is rotated about Z by the project angle and then offset by the project
            // position. The view and up directions are only rotated, because directions must not
            // be translated.
            double tempEyeX = eye.X * Math.Cos(north) - eye.Y * Math.Sin(north);
            double tempEyeY = eye.X * Math.Sin(north) + eye.Y * Math.Cos(north);
            XYZ newEye = new XYZ(tempEyeX + mapX, tempEyeY + mapY, eye.Z + mapZ);
            double tempViewX = view.X * Math.Cos(north) - view.Y * Math.Sin(north);
            double tempViewY = view.X * Math.Sin(north) + view.Y * Math.Cos(north);
            XYZ newView = new XYZ(tempViewX, tempViewY, view.Z);
            double tempUpX = up.X * Math.Cos(north) - up.Y * Math.Sin(north);
            double tempUpY = up.X * Math.Sin(north) + up.Y * Math.Cos(north);
            XYZ newUp = new XYZ(tempUpX, tempUpY, up.Z);
            return new ViewOrientation3D(newEye, newUp, newView);
        }
        /// <summary>
        /// Synchronizes the camera position of the specified 3D view with the exported camera.
        /// </summary>
        /// <param name="view3D">The 3D view to synchronize the camera from.</param>
        /// <param name="uiView">The UI view (not used in this method).</param>
        /// <remarks>
        /// This method only updates the camera view if the current state is set to play mode.
        /// </remarks>
        public void SyncCameraPosition(View3D view3D, UIView uiView)
        {
            if (CurrentState != LiveSyncState.Play)
                return;

            ViewOrientation3D orientation = view3D.GetOrientation();
            XYZ eye = orientation.EyePosition;
            XYZ forward = orientation.ForwardDirection;
            XYZ up = orientation.UpDirection;

            eye = Context.ProjectLocationTransform.OfPoint(eye);
            forward = Context.ProjectLocationTransform.OfVector(forward);
            up = Context.ProjectLocationTransform.OfVector(up);
            
            LiveSyncAPI.Camera camera = new LiveSyncAPI.Camera();
            {
                camera.name = view3D.Name;

                // Revit feet are converted to metres (0.3048), and Y and Z are swapped to give a
                // Y-up frame. For example, eye (10, 20, 5) ft becomes pos (3.048, 1.524, 6.096).
                camera.pos = new float[] {
                    (float)(eye.X * 0.3048f),
                    (float)(eye.Z * 0.3048f),
                    (float)(eye.Y * 0.3048f)
                };

                // Directions are only axis-swapped and not scaled, because they are unit vectors.
                camera.dir = new float[] {
                    (float)forward.X,
                    (float)forward.Z,
                    (float)forward.Y
                };
                
                camera.up = new float[] {
                    (float)up.X,
                    (float)up.Z,
                    (float)up.Y
                };

                camera.fov = (float)Context.CameraFOV;

                camera.near = 0.0f;
                camera.far = 1500.0f;

                camera.width = (float)Context.CameraWidth;
                camera.height = (float)Context.CameraHeight;

                if (view3D.IsPerspective)
                {
                    camera.type = CameraType.perspective;
                    camera.lookAt = CreateCameraLookAt(eye, forward, up);
                }
                else
                {
                    Parameter param = view3D.LookupParameter("View Range: Bottom");
                    // The far and near values from the context are used only when the matching
                    // view-range parameter reads 1. Otherwise the defaults of 0 and 1500 are kept.
                    if (param != null && param.HasValue && param.AsInteger() == 1)
                        camera.far = (float)Context.CameraFar * 0.3048f;

                    param = view3D.LookupParameter("View Range: Top");
                    if (param != null && param.HasValue && param.AsInteger() == 1)
                        camera.near = (float)Context.CameraNear * 0.3048f;

                    camera.type = CameraType.orthographic;

                    // After clamping, near is at least 0 and far is greater than near. For
                    // example, near 5 and far 3 become near 5 and far 6.
                    if (camera.near < 0.0f)
                        camera.near = 0.0f;
                    if (camera.far < 0.0f)
                        camera.far = 0.0f;
                    if (camera.far < camera.near)
                        camera.far = camera.near + 1.0f;
                }
            }

            // The camera is sent only when it differs from the last one sent, so repeated calls
            // with an unchanged view cause no traffic.
            if (lastCameraView == null || !lastCameraView.Equals(camera))
            {
                lastCameraView = camera;                
                liveConnection.UpdateCameraSync(camera.type == CameraType.perspective, camera);
            }
            // This flag is set even when nothing was sent, so StopCameraSync will still tell the
            // client to stop.
            isCameraSyncing = true;
        }
        /// <summary>
        /// Stops camera synchronization if currently syncing.
        /// </summary>
        public void StopCameraSync()
        {
            if (!isCameraSyncing) return;

            isCameraSyncing = false;
            // Passing a null camera with false is the stop signal for the client.
            liveConnection.UpdateCameraSync(false, null);
        }
        /// <summary>
        /// Retrieves a report of exceptions encountered during export.
        /// </summary>
        /// <returns>A string containing the exporter's report or an empty string if no context is available.</returns>
        public string GetExporterRaport()
        {
            if (Context == null) return "";
            return Context.GetExceptionRaport();
        }

        /// <summary>
        /// Creates a camera transformation matrix from eye position, view direction, and up vector.
        /// Converts coordinates from Revit (feet) to meters and returns a flattened array of 16 floats.
        /// </summary>
        /// <param name="eye">The camera eye position in Revit coordinates.</param>
        /// <param name="forward">The forward direction vector in Revit coordinates.</param>
        /// <param name="up">The up direction vector in Revit coordinates.</param>
        /// <returns>
        /// An array of 16 floats representing the camera transformation matrix in meters,
        /// or null if the matrix is not invertible.
        /// </returns>
        protected float[] CreateCameraLookAt(XYZ eye, XYZ forward, XYZ up)
        {
            Vector3 reEye = new Vector3((float)eye.X, (float)eye.Z, (float)eye.Y);
            // The look-at target is the eye minus the forward vector, all in the swapped Y-up
            // frame and still in feet.
            Vector3 reLookat = reEye - new Vector3((float)forward.X, (float)forward.Z, (float)forward.Y);
            Vector3 reUpVector = new Vector3((float)up.X, (float)up.Z, (float)up.Y);

            Matrix4x4 result = Matrix4x4.CreateLookAt(reEye, reLookat, reUpVector);
            // The translation is removed so the inverse is only the rotation. Below, the
            // translation is replaced with the eye position in metres.
            result.M41 = 0;
            result.M42 = 0;
            result.M43 = 0;
            result.M44 = 1;

            Matrix4x4 _result;
            // A degenerate basis, such as up being parallel to forward, cannot be inverted, and
            // then null is returned as lookAt.
            if (!Matrix4x4.Invert(result, out _result))
            {
                return null;
            }
            _result.M41 = reEye.X * 0.3048f;
            _result.M42 = reEye.Y * 0.3048f;
            _result.M43 = reEye.Z * 0.3048f;
            // The matrix is written out in row order: M11..M14, then M21..M24, and so on.
            return new float[] {
                            _result.M11, _result.M12, _result.M13, _result.M14,
                            _result.M21, _result.M22, _result.M23, _result.M24,
                            _result.M31, _result.M32, _result.M33, _result.M34,
                            _result.M41, _result.M42, _result.M43, _result.M44 };
        }

        /// <summary>
        /// Retrieves model elements from the Revit document that are not element types, are view-independent,
        /// and are eligible for export according to category and visibility rules.
        /// </summary>
        /// <returns>
        /// A collection of <see cref="Element"/> objects representing exportable model elements.
        /// </returns>
        private ICollection<Element> GetModelElements()
        {
            return new FilteredElementCollector(document).
                    WhereElementIsNotElementType().
                    WhereElementIsViewIndependent().
                    Where(e => {
                        bool b;
                        try
                        {
                            // Link instances are always kept, so linked models take part in the
                            // visibility tracking.
                            if (e is RevitLinkInstance)
                                b = true;
                            else if (e.Category == null)
                                b = false;
                            else if (e.Category.CategoryType != CategoryType.Model)
                                b = false;
                            else
                            {
                                long categoryId = RevitUtils.GetElementId(e.Category.Id);
                                // Category ids are negative built-in values. One single id is
                                // excluded, one fixed range is included, and any other model
                                // category is kept only when it can take subcategories.
                                if (categoryId == -2008107)
                                    b = false;
                                else if (categoryId >= -2000951 && categoryId <= -2000946)
                                    b = true;
                                else
                                    b = e.Category.CanAddSubcategory;
                            }

                        }
                        catch (Exception)
                        {
                            b = false;
                        }
                        return b;
                    }).
                    ToList();
        }
        /// <summary>
        /// Checks if full export of element is required after the type is modified, by checking if exporter can draw this element
        /// </summary>      
        private bool IsElementVisible(Element el)
        {
            // The result depends on the last export run through VisibilityExporter, so
            // LoadVisibility must have run first.
            return VisibilityContext.IsElementVisible(el);
        }

        /// <summary>
        /// Initializes the visibility cache for all relevant model elements in the specified 3D view.
        /// </summary>
        /// <param name="view">The 3D view to analyze for element visibility.</param>
        private void VisibilityCacheInit(View3D view)
        {
            var elements = GetModelElements();

            elementIdToVisible = new Dictionary<ElementId, bool>();
            foreach (Element e in elements)
            {
                elementIdToVisible[e.Id] = IsElementVisible(e);
            }
        }
        /// <summary>
        /// Clears the cached mapping of element identifiers to their visibility status.
        /// </summary>
        private void VisibilityCacheClear()
        {
            if (elementIdToVisible != null)
            {
                elementIdToVisible.Clear();
            }
        }

        /// <summary>
        /// Determines which model elements in the specified view have changed visibility status,
        /// and populates the provided sets with element IDs that need to be exported or deleted.
        /// </summary>
        /// <param name="view">The 3D view containing the elements to analyze.</param>
        /// <param name="elementsToExport">
        /// A set of element IDs that have become visible and should be exported.
        /// </param>
        /// <param name="elementsToDelete">
        /// A set of element IDs that have become hidden and should be deleted.
        /// </param>
        private void VisibilityCacheCollectElements(View3D view, ref HashSet<ElementId> elementsToExport, ref HashSet<ElementId> elementsToDelete)
        {
            // The visibility export is rerun first, so that IsElementVisible reflects the current
            // view state.
            LoadVisibility();
            if(elementIdToVisible == null)
            {
                VisibilityCacheInit(view);
            }

            ICollection<Element> elements = GetModelElements();

            Dictionary<ElementId, bool> newElementIdToVisible = new Dictionary<ElementId, bool>();
            foreach (Element e in elements)
            {
                var isVisible = IsElementVisible(e);
                // An element that was not in the old cache is recorded but never flagged. Only a
                // change between visible and hidden, or the reverse, adds it to export or delete.
                if (elementIdToVisible.TryGetValue(e.Id, out bool visible))
                {
                    if (visible != isVisible)
                    {
                        if (isVisible)
                            elementsToExport.Add(e.Id);
                        else
                            elementsToDelete.Add(e.Id);
                    }
                }
                newElementIdToVisible[e.Id] = isVisible;
            }
            // The cache is replaced completely, so elements that no longer exist drop out of it.
            elementIdToVisible = newElementIdToVisible;            
        }

        /// <summary>
        /// Loads and applies the visibility configuration for the Revit view to the exporter context.
        /// Only geometric objects visible in the current view are included in the export process.
        /// </summary>
        private void LoadVisibility()
        {
            // Only the visibility context's callbacks are wanted here, not geometry objects. The
            // export is run on the synced view.
            VisibilityExporter.IncludeGeometricObjects = false;
            VisibilityExporter.ShouldStopOnError = false;
            
            try
            {
                VisibilityExporter.Export(new List<ElementId>() { ViewId });
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Retrieves all document categories and their subcategories, mapping them by their integer element IDs.
        /// </summary>
        /// <returns>A dictionary where the key is the integer element ID and the value is the corresponding <see cref="Category"/> object.</returns>
        private Dictionary<int, Category> GetDocumentCategories()
        {
            Dictionary<int, Category> list = new Dictionary<int, Category>();
            CategoryNameMap categories = document.Settings.Categories;
            foreach (Category ca in categories)
            {
                // Keys are the integer ids, so Update can match a modified ElementId against
                // categories and subcategories alike.
                list[(int)RevitUtils.GetElementId(ca.Id)] = ca;
                if (!ca.SubCategories.IsEmpty)
                {
                    GetSubCategories(ca, list);
                }
            }
            return list;
        }
        /// <summary>
        /// Recursively collects all subcategories of the specified parent category and adds them to the provided list, mapped by their integer element IDs.
        /// </summary>
        /// <param name="parent">The parent category whose subcategories will be collected.</param>
        /// <param name="list">A dictionary mapping element IDs to categories, which will be populated with all subcategories.</param>
        private void GetSubCategories(Category parent, Dictionary<int, Category> list)
        {
            foreach (Category category in parent.SubCategories)
            {
                list[(int)RevitUtils.GetElementId(category.Id)] = category;
                if (!category.SubCategories.IsEmpty)
                {
                    GetSubCategories(category, list);
                }
            }
        }
        /// <summary>
        /// Determines whether the specified element is assigned to the "Materials" category.
        /// </summary>
        /// <param name="element">The element to check.</param>
        /// <returns>True if the element belongs to the "Materials" category; otherwise, false.</returns>
        private bool IsElementMaterial(Element element)
        {
            if (element == null)
            {
                return false;
            }
            Category cat = element.Category;
            if (cat != null)
            {
                // The check walks up to the top-level category, so subcategories of the materials
                // category also match.
                while (cat.Parent != null)
                {
                    cat = cat.Parent;
                }
                if (RevitUtils.GetElementId(cat.Id).Equals(-2000700))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Collects and exports all elements in the scene that contain materials affected by material changes.
        /// </summary>
        /// <param name="affectedMaterials">A set of material IDs (hash codes) whose changes require re-exporting geometry.</param>
        /// <param name="elementsToExport">A set of element IDs that should be exported due to material changes.</param>
        private void CollectElementsByMaterials(HashSet<int> affectedMaterials, ref HashSet<ElementId> elementsToExport)
        {
            // The affected set must be assigned before the export, because the materials context
            // fills AffectedElements while it runs.
            MaterialsContext.AffectedMaterials = affectedMaterials;
            MaterialsExporter.IncludeGeometricObjects = false;
            MaterialsExporter.ShouldStopOnError = false;

            try
            {
                MaterialsExporter.Export(new List<ElementId>() { ViewId });
            }
            catch (Exception)
            {
                throw;
            }

            if (MaterialsContext.AffectedElements.Count > 0)
            {
                foreach (ElementId elementId in MaterialsContext.AffectedElements)
                {
                    elementsToExport.Add(elementId);

                    ulong exportId = (ulong)RevitUtils.GetElementId(elementId);
                    ulong uniqueId = documentUID | exportId;

                    sceneManager.DeleteElement(uniqueId);
                }
            }
        }

        /// <summary>
        /// Initializes the cache collections for tracking added, deleted, and modified element IDs.
        /// </summary>
        private void ElementIdsCacheInit()
        {
            AddedElementIds = new List<ElementId>();
            DeletedElementIds = new List<ElementId>();
            ModifiedElementIds = new List<ElementId>();
        }

        /// <summary>
        /// Clears the cached collections of added, deleted, and modified element IDs.
        /// </summary>
        private void ElementIdsCacheClear()
        {
            // The lists are cleared in place. ElementIdsCacheInit runs only in the constructor, so
            // these lists must never be null.
            AddedElementIds.Clear();
            DeletedElementIds.Clear();
            ModifiedElementIds.Clear();
        }

        /// <summary>
        /// Creates and initializes custom exporters for live document export and visibility.
        /// Sets the active view to the current 3D view or finds the first available 3D view in the document.
        /// </summary>
        private void CreateExporter()
        {
            // The view window is disabled while the exporters are being created and is enabled
            // again at the end.
            RevitWindowUtility.EnableViewWindow(false);

            Context = new ExportContextLive(document, sceneManager, materialManager);
            Exporter = new CustomExporter(document, Context);

            //---Visibility
            VisibilityContext = new ExportContextVisibility(document);
            VisibilityExporter = new CustomExporter(document, VisibilityContext);

            MaterialsContext = new ExportContextMaterials(document);
            MaterialsExporter = new CustomExporter(document, MaterialsContext);
            //---Visibility

            if (document.ActiveView is View3D)
            {
                ViewId = document.ActiveView.Id;
            }
            else
            {
                FilteredElementCollector collector = new FilteredElementCollector(document);
                collector.OfClass(typeof(View3D));
                if (collector.GetElementCount() > 0)
                {
                    ViewId = ((View3D)collector.FirstElement()).Id;
                }
            }

            RevitWindowUtility.EnableViewWindow(true);
        }

        /// <summary>
        /// Releases resources and resets all exporter-related fields in RevitLiveDocument.
        /// </summary>
        private void ReleaseExporter()
        {
            Context = null;
            Exporter = null;
            // After release, ViewId is invalid, so IsValid fails until Start is called again.
            ViewId = ElementId.InvalidElementId;

            //---Visibility
            VisibilityExporter = null;
            VisibilityContext = null;

            MaterialsExporter = null;
            MaterialsContext = null;
            //---Visibility
        }

        /// <summary>
        /// Exports the specified elements from the active document using the configured exporter context.
        /// </summary>
        /// <param name="elementsToExport">A collection of element IDs to export. If null or empty, all elements are exported.</param>
        /// <exception cref="Exception">Thrown if an error occurs during the export process.</exception>
        private void Export(ICollection<ElementId> elementsToExport)
        {
            // A null value means a full export. A set restricts the export to the listed ids.
            Context.ElementsIds = elementsToExport;

            //without this, Revit crashes
            Exporter.IncludeGeometricObjects = false;
            Exporter.ShouldStopOnError = false;

            try
            {
                RevitWindowUtility.EnableViewWindow(false);
                Context.IsSolidsPass = false;
                Exporter.Export(new List<ElementId>() { ViewId });
                // The solids pass runs only if the first pass found solids, and the flag tells the
                // context which pass is running.
                if (Context.HasSolids)
                {
                    //second export pass to export all solids to CATransaction
                    Context.IsSolidsPass = true;
                    Exporter.Export(new List<ElementId>() { ViewId });
                }
            }
            catch (Exception e)
            {
                // The view window is enabled again before the exception is passed on, so the UI is
                // not left disabled.
                RevitWindowUtility.EnableViewWindow(true);
                throw e;
            }

            RevitWindowUtility.EnableViewWindow(true);

        }

        /// <summary>
        /// Determines whether two BoundingBoxXYZ instances are equal in terms of enabled state, maximum, minimum, and transform values.
        /// </summary>
        /// <param name="first">The first BoundingBoxXYZ instance to compare.</param>
        /// <param name="second">The second BoundingBoxXYZ instance to compare.</param>
        /// <returns>True if both bounding boxes are equal or both are null; otherwise, false.</returns>
        private bool IsBoundingBoxEqual(BoundingBoxXYZ first, BoundingBoxXYZ second)
        {
            // Reference equality covers the same instance and also the case where both are null.
            if (first == second)
            {
                return true;
            }
            if (first != null && second != null)
            {
                // The corners are compared with a tolerance rather than exact equality, so tiny
                // floating-point differences do not trigger a full rebuild.
                if (first.Enabled != second.Enabled)
                {
                    return false;
                }
                if (!first.Max.IsAlmostEqualTo(second.Max))
                {
                    return false;
                }
                if (!first.Min.IsAlmostEqualTo(second.Min))
                {
                    return false;
                }
                if (!first.Transform.AlmostEqual(second.Transform))
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Send stats with information about synchronized document.
        /// Information can be analyzed in Lordero to detect issues or read user experience.
        /// </summary>
        private void SendStats(long initTime, string fileName, bool cameraSync)
        {
            Dictionary<string, Tuple<JsonDataType, string> > args = new()
            {
                { "toolName", Tuple.Create(JsonDataType.String, "Revit") },
                { "toolVersion", Tuple.Create(JsonDataType.String, LorderoPlugin.RevitNumber) },
                { "format", Tuple.Create(JsonDataType.String, "LS") },
                { "pluginVersion", Tuple.Create(JsonDataType.String, LorderoPlugin.AssemblyBuildVersion) },
                { "fileNameCrc", Tuple.Create(JsonDataType.Integer, LiveSyncUtils.HashString(fileName).ToString()) },
                { "vertexCount", Tuple.Create(JsonDataType.Integer, Context.VertexCount.ToString()) },
                { "time", Tuple.Create(JsonDataType.Integer, initTime.ToString()) },
                { "cameraSync", Tuple.Create(JsonDataType.Integer, cameraSync ? "1" : "0") },
            };
            liveConnection.SendStats(args);
        }
    }
}
