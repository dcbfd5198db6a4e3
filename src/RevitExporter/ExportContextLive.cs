/*
 * Implements Revit's IExportContext to stream a view's geometry into a RevitScene: Revit calls
 * Start, then nested begin/end callbacks for the view, links, elements, instances and materials,
 * then Finish. Two stacks carry the walk's state: the top document serves element and material
 * lookups, and the top transform composes the project location with every enclosing link and
 * instance transform. Polymeshes arrive through OnPolymesh, while decals, and structural solids
 * when optimized, are read directly from element geometry. Elements and materials are keyed by
 * 64-bit UIDs built from the current document's hash and the element id, and structural elements
 * are deferred from a normal pass to a pass with IsSolidsPass set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using Autodesk.Revit.DB;

namespace RevitExporter {
    public class ExportContextLive : IExportContext {
        protected RevitScene sceneManager;
        public Document mainDocument;
        protected RevitMaterialManager materialManager;

        public Transform ProjectLocationTransform { get; private set; }

        public int VertexCount { get; protected set; }

        public double CameraFOV { get; private set; }

        public double CameraNear { get; private set; }

        public double CameraFar { get; private set; }

        public double CameraWidth { get; private set; }

        public double CameraHeight { get; private set; }

        /// <summary>
        /// Set per element in OnElementBegin and for CAD link instances in OnInstanceBegin; passed
        /// to the scene with each mesh from OnPolymesh and ExportSolid.
        /// </summary>
        protected bool isElementDoubleSided = false;
        public string LinkDescription { get; private set; }
        public string InstanceDescription { get; private set; }

        /// <summary>
        /// True between OnLinkBegin and OnLinkEnd, as isFamilyInstance is between instance begin
        /// and end; while either is set, OnElementBegin ignores the ElementsIds filter.
        /// </summary>
        protected bool isRevitLink = false;
        protected bool isFamilyInstance = false;
        /// <summary>
        /// The top is the transform applied to incoming meshes; Start seeds it with the project
        /// location transform, and every push in the begin callbacks and ExportGeometryObject is
        /// paired with a pop.
        /// </summary>
        protected Stack<Transform> transformationStack = new Stack<Transform>();
        /// <summary>
        /// The top is the document whose elements and materials are being read; its hash forms the
        /// high half of every UID.
        /// </summary>
        protected Stack<Document> documentStack = new Stack<Document>();

        protected OptionsLive liveOptions;
        protected Options geometryOptions;

        /// <summary>
        /// Integer ids of decals already exported since the last Start, so a decal reached again is
        /// not exported twice.
        /// </summary>
        protected HashSet<int> exportedDecals = new HashSet<int>();
        /// <summary>
        /// Optional filter: when non-null, top-level elements outside this set are skipped; null
        /// exports every element.
        /// </summary>
        public ICollection<ElementId> ElementsIds;

        /// <summary>
        /// All-ones marks no selection; resetting the material UID to it forces the next face or
        /// material node to select its material anew.
        /// </summary>
        protected ulong currentDocumentUID = 0xFFFFFFFFFFFFFFFF;
        protected ulong currentElementUID = 0xFFFFFFFFFFFFFFFF;
        protected ulong currentMaterialUID = 0xFFFFFFFFFFFFFFFF;

        public bool IsSolidsPass { get; set; } = false;

        private int nSolids = 0;

        /// <summary>
        /// Set during a normal pass when at least one structural element was skipped so that it can
        /// be handled by a solids pass.
        /// </summary>
        public bool HasSolids { get; private set; } = false;

        protected Stopwatch clock;

        /// <summary>
        /// The geometry options request fine detail and references; they serve the element geometry
        /// read by decal and solid export, not the view callbacks.
        /// </summary>
        public ExportContextLive(Document doc, RevitScene sm, RevitMaterialManager mm) {
            mainDocument = doc;
            sceneManager = sm;
            materialManager = mm;

            liveOptions = new OptionsLive();
            geometryOptions = mainDocument.Application.Create.NewGeometryOptions();
            geometryOptions.ComputeReferences = true;
            geometryOptions.DetailLevel = ViewDetailLevel.Fine;

            ProjectLocationTransform = Transform.Identity;

            // Set default values
            CameraFOV = 45.0;
            CameraNear = 0.0;
            CameraFar = 1500.0;
            CameraWidth = 0.0;
            CameraHeight = 0.0;
        }

        /// <summary>
        /// Builds a location suffix for error messages from the current link and instance
        /// descriptions, joined by a newline; a link description alone gives "\nAt Link: name
        /// &lt;title&gt;", and both empty give an empty string.
        /// </summary>
        public string GetExceptionRaport() {
            string raport = "";
            if (LinkDescription != "")
            {
                raport += LinkDescription;
            }
            if (InstanceDescription != "")
            {
                raport += (raport != "" ? "\n" : "") + InstanceDescription;
            }
            if (raport != "")
            {
                raport = "\nAt " + raport;
            }
            return raport;
        }

        /// <summary>
        /// Insertion point 0 selects the project base point; any other value selects the survey
        /// point.
        /// </summary>
        protected BasePoint GetProjectBasePoint(int insertionPoint) {
            if (insertionPoint == 0)
                return BasePoint.GetProjectBasePoint(mainDocument);

            return BasePoint.GetSurveyPoint(mainDocument);
        }

        /// <summary>
        /// The result is the inverse of the chosen base point's placement (its east-west,
        /// north-south and elevation parameters with the negated angle) multiplied by the transform
        /// built from the active project location's position; without an active project location
        /// that second factor stays identity.
        /// </summary>
        protected Transform GetProjectLocationTransform(int insertionPoint) {
            // Shared coordinates should be relative to actual Survey Point
            BasePoint basePoint = GetProjectBasePoint(insertionPoint);

            // A base point without the angle parameter is treated as unrotated.
            double rotationAngle = 0;
            Parameter parameter = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM);
            if (parameter != null)
                rotationAngle = parameter.AsDouble();

            Transform basePointTransform = GetTransformFromLocation(
                basePoint.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble(),
                basePoint.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble(),
                basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble(),
                -rotationAngle);

            Transform shared2XTransform = Transform.Identity;
            if (mainDocument.ActiveProjectLocation != null)
            {
                ProjectPosition position = mainDocument.ActiveProjectLocation.GetProjectPosition(new XYZ(0, 0, 0.032808398544653276));
                shared2XTransform = GetTransformFromLocation(position.EastWest, position.NorthSouth, position.Elevation, position.Angle);
            }

            // Read right to left: the shared-position transform applies first, then the inverse of
            // the base point placement.
            return basePointTransform.Inverse * shared2XTransform;
        }

        /// <summary>
        /// Rotates about the Z axis by northAngle and then translates, since translation times
        /// rotation applies the rotation to a point first; a point (1,0,0) with angle π/2 and
        /// offset (10,0,0) ends at (10,1,0).
        /// </summary>
        protected Transform GetTransformFromLocation(double eastWest, double northSouth, double elevation, double northAngle) {
            // Get rotation matrix
            Transform matrixRot = Transform.CreateRotation(XYZ.BasisZ, northAngle);

            // Get translation matrix
            Transform transMatrix = Transform.CreateTranslation(new XYZ(eastWest, northSouth, elevation));
            return transMatrix * matrixRot;
        }

        /// <summary>
        /// Clears all current UIDs and rebuilds the document part from the top of documentStack; it
        /// runs in Start and whenever a link is entered or left, so cached element and material
        /// selections never carry across documents.
        /// </summary>
        protected void SelectCurrentDocument() {
            currentDocumentUID = 0xFFFFFFFFFFFFFFFF;
            currentElementUID = 0xFFFFFFFFFFFFFFFF;
            currentMaterialUID = 0xFFFFFFFFFFFFFFFF;

            // Make sure stack is not empty.
            if (documentStack.Count > 0) {
                // The hash code's low 32 bits land in the upper half, so hash 0x12345678 gives
                // 0x1234567800000000; a negative hash is sign-extended by the cast, but the shift
                // and mask discard those extra bits.
                ulong docGuid = (ulong) documentStack.Peek().GetHashCode();
                currentDocumentUID = ((docGuid << 32) & 0xFFFFFFFF00000000);
            }
        }

        /// <summary>
        /// Joins the document UID with the low 32 bits of the element id; with document UID
        /// 0x1234567800000000 and element id 42 the result is 0x123456780000002A.
        /// </summary>
        protected ulong GetElementUID(ElementId eId) {
            ulong elementHashId = (ulong) RevitUtils.GetElementId(eId);
            return currentDocumentUID | (elementHashId & 0x0FFFFFFFF);
        }


        /// <summary>
        /// Walks up to the root category before comparing, so subcategories count as their
        /// top-level category.
        /// </summary>
        protected bool IsElementInDoubleSidedCategory(Element element) {
            // inspired from http://adndevblog.typepad.com/aec/2013/06/detecting-curtain-walls-and-curtain-wall-mullions-using-net-api.html
            Category categ = element.Category;
            if (categ != null) {
                while (categ.Parent != null) {
                    categ = categ.Parent;
                }

                int id = (int) RevitUtils.GetElementId(categ.Id);
                if (id.Equals((int) BuiltInCategory.OST_Ceilings) ||
                    id.Equals((int) BuiltInCategory.OST_Site) ||
                    id.Equals(-2000182)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the element's own category id without walking parents; a match routes the
        /// element to the solids handling in OnElementBegin.
        /// </summary>
        protected bool IsElementStructural(Element element) {
            Category categ = element.Category;
            if (categ != null) {
                int id = (int) RevitUtils.GetElementId(categ.Id);
                if (id.Equals((int) BuiltInCategory.OST_StructuralFraming) ||
                    id.Equals(-2000175) ||
                    id.Equals(-2000017) ||
                    id.Equals(-2000018) ||
                    id.Equals(-2000019) ||
                    id.Equals(-2000020) ||
                    id.Equals((int) BuiltInCategory.OST_StairsRailing)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts two of the ids that IsElementStructural also accepts.
        /// </summary>
        protected bool IsElementRailings(Element element) {
            Category categ = element.Category;
            if (categ != null) {
                int id = (int) RevitUtils.GetElementId(categ.Id);
                if (id.Equals(-2000175) ||
                    id.Equals((int) BuiltInCategory.OST_StairsRailing)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches Revit link instance elements, which a solids pass lets through so their contents
        /// are still visited.
        /// </summary>
        protected bool IsElementLink(Element element) {
            Category categ = element.Category;
            if (categ != null) {
                int id = (int) RevitUtils.GetElementId(categ.Id);
                if (id.Equals((int) BuiltInCategory.OST_RvtLinks)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A decal is a non-family-instance element whose type, looked up in the current document,
        /// has the family name LorderoPlugin.LocalizedDecalName; a missing type gives false.
        /// </summary>
        protected bool IsElementDecal(Element element) {
            if (element is FamilyInstance) {
                return false;
            }

            ElementId typeId = element.GetTypeId();
            var eType = documentStack.Peek().GetElement(typeId) as ElementType;
            if (eType == null || eType.FamilyName != LorderoPlugin.LocalizedDecalName) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only Level elements are rejected.
        /// </summary>
        protected bool IsElementUnsupported(Element element) {
            switch (element) {
                case Level _:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A decal whose geometry holds exactly two arcs is curved; any other count, or an
        /// exception while enumerating, falls back to the flat path.
        /// </summary>
        protected bool IsDecalCurved(Element element) {
            GeometryElement geometry = element.get_Geometry(geometryOptions);

            try {
                if (geometry.OfType<Arc>().Count() == 2) {
                    return true;
                }
            }
            catch (Exception) {
            }

            return false;
        }

        /// <summary>
        /// Reads the element's geometry directly instead of waiting for Revit to send polymeshes,
        /// exporting each object through ExportGeometryObject under the current transform.
        /// </summary>
        protected void ExportSolids(Element element) {
            GeometryElement geometry = element.get_Geometry(geometryOptions);
            foreach (GeometryObject obj in geometry)
            {
                ExportGeometryObject(obj);
            }
        }

        protected void ExportGeometryObject(GeometryObject geometryObject) {
            if (geometryObject == null || geometryObject.Visibility != Visibility.Visible) {
                return;
            }

            var graphicsStyle = documentStack.Peek().GetElement(geometryObject.GraphicsStyleId) as GraphicsStyle;
            // Geometry whose graphics style name contains "Light Source" is skipped, so light
            // source shapes do not become scene meshes.
            if (graphicsStyle != null && graphicsStyle.Name.Contains("Light Source")) {
                return;
            }

            var instance = geometryObject as GeometryInstance;
            if (instance != null) {
                // Nested instances compose onto the current transform, and popping afterwards
                // restores it for sibling objects, also when a nested object throws.
                transformationStack.Push(transformationStack.Peek().Multiply(instance.Transform));
                try {
                    GeometryElement instanceGeometry = instance.GetSymbolGeometry();
                    if (instanceGeometry != null) {
                        foreach (GeometryObject obj in instanceGeometry)
                        {
                            if (obj != null)
                            {
                                ExportGeometryObject(obj);
                            }
                        }
                    }
                }
                finally {
                    transformationStack.Pop();
                }
                return;
            }

            var solid = geometryObject as Solid;
            if (solid != null) {
                ExportSolid(solid);
                return;
            }
        }

        /// <summary>
        /// Each face is triangulated at the configured tessellation level and sent with the
        /// material found from the face's material id in the current document.
        /// </summary>
        private void ExportSolid(Solid solid) {
            var faces = solid.Faces;
            foreach (Face face in faces) {
                if (face == null) {
                    continue;
                }

                Mesh mesh = face.Triangulate(liveOptions.ManualTessellatorLOD);
                if (mesh == null || mesh.Visibility == Visibility.Invisible) {
                    continue;
                }

                ElementId materialId = face.MaterialElementId;
                ulong uid = GetElementUID(materialId);

                // Material selection runs only when the UID differs from the one already selected,
                // so consecutive faces sharing a material reuse it.
                if (currentMaterialUID != uid) {
                    currentMaterialUID = materialManager.SelectMaterial(uid, face, documentStack.Peek());
                }

                Transform tr = transformationStack.Peek();
                IRevitMesh m = new RevitMeshSIMD(tr, mesh);

                sceneManager.AddGeometry(currentElementUID, currentMaterialUID, m, isElementDoubleSided);
            }
        }

        private void ExportDecal(Element element) {
            if (IsDecalCurved(element)) {
                ExportDecalCurved(element);
                return;
            }

            ExportDecalFlat(element);
        }

        /// <summary>
        /// Builds a two-triangle quad from the origins of the decal's lines in enumeration order,
        /// so it needs four lines whose origins are the corners in order.
        /// </summary>
        private void ExportDecalFlat(Element decalElement) {
            exportedDecals.Add((int) RevitUtils.GetElementId(decalElement.Id));

            currentMaterialUID = materialManager.SelectMaterial(decalElement);

            IRevitMesh m = null;

            Transform transformation = transformationStack.Peek();
            GeometryElement geometry = decalElement.get_Geometry(geometryOptions);

            List<XYZ> pts = new List<XYZ>(4);

            foreach (Line line in geometry) {
                if (line != null) {
                    pts.Add(line.Origin);
                }
            }

            // Indices 0,2,1 and 0,3,2 split the quad along the diagonal from corner 0 to corner 2;
            // the UVs give corners 0 to 3 the values (0,1), (1,1), (1,0), (0,0).
            var faces = new List<int>(6) { 0, 2, 1, 0, 3, 2 };
            var uvs = new List<UV>(4) { new UV(0.0, 1.0), new UV(1.0, 1.0), new UV(1.0, 0.0), new UV(0.0, 0.0) };
            m = new RevitMeshSIMD(transformation, pts, faces, null, uvs);

            // Decals are always sent as double-sided.
            sceneManager.AddGeometry(currentElementUID, currentMaterialUID, m, true);
        }

        /// <summary>
        /// Builds a strip between the two tessellated arcs of a curved decal: each arc becomes a
        /// row of vertices, and adjacent points on the first arc are joined to the second arc's
        /// points taken in reverse order.
        /// </summary>
        private void ExportDecalCurved(Element decalElement) {
            exportedDecals.Add((int) RevitUtils.GetElementId(decalElement.Id));

            currentMaterialUID = materialManager.SelectMaterial(decalElement);

            IRevitMesh m = null;

            Transform transformation = transformationStack.Peek();
            GeometryElement geometryElement = decalElement.get_Geometry(geometryOptions);

            Arc arc1 = geometryElement.OfType<Arc>().First();
            Arc arc2 = geometryElement.OfType<Arc>().Last();
            // isStart is true when the first geometry object is not an arc, and it chooses which
            // UV axis runs along the arcs.
            bool isStart = geometryElement.ToArray()[0] as Arc == null;

            // Create 3d Arc
            XYZ[] g1 = arc1.Tessellate().ToArray();
            XYZ[] g2 = arc2.Tessellate().ToArray();

            int g1Length = g1.Length;
            int g2Length = g2.Length;
            int verticesCount = g1Length + g2Length;
            // Six indices per segment of the first arc, two triangles each.
            int faceCount = (g1Length - 1) * 6;
            var verticesList = new List<XYZ>(verticesCount);
            var vertexUVs = new List<UV>(verticesCount);

            // With three points per arc the step is 0.5; when isStart the first arc gets u = 1,
            // 0.5, 0 at v = 1 and the second arc u = 0, 0.5, 1 at v = 0.
            double uvStep = 1.0 / (g1Length - 1);

            for (int i = 0; i < g1Length; ++i) {
                verticesList.Add(g1[i]);
                if (isStart) {
                    vertexUVs.Add(new UV(1.0 - i * uvStep, 1.0));
                }
                else {
                    vertexUVs.Add(new UV(0.0, 1.0 - i * uvStep));
                }
            }

            uvStep = 1.0 / (g2Length - 1);

            for (int i = 0; i < g2Length; ++i) {
                verticesList.Add(g2[i]);
                if (isStart) {
                    vertexUVs.Add(new UV(i * uvStep, 0.0));
                }
                else {
                    vertexUVs.Add(new UV(1.0, i * uvStep));
                }
            }

            var faces = new List<int>(faceCount);
            // With g1Length 3 the triangles are (0,1,5), (1,4,5), (1,2,4) and (2,3,4): the index
            // 2*g1Length - i - 1 reads the second arc from its end, which matches its vertices
            // only when both arcs tessellate to the same number of points.
            for (int i = 0; i < g1Length - 1; ++i) {
                faces.Add(i);
                faces.Add(i + 1);
                faces.Add(g1Length * 2 - i - 1);

                faces.Add(i + 1);
                faces.Add(g1Length * 2 - i - 2);
                faces.Add(g1Length * 2 - i - 1);
            }

            m = new RevitMeshSIMD(transformation, verticesList, faces, null, vertexUVs);

            sceneManager.AddGeometry(currentElementUID, currentMaterialUID, m, is2Sided: true);
        }

        /// <summary>
        /// Resets walk state before each export: options are reloaded first because the insertion
        /// point comes from them, the document stack holds only the main document, the transform
        /// stack holds only the project location transform, and the decal set, timer and solid
        /// counters start empty; VertexCount is kept during a solids pass so it adds to the
        /// previous pass's total.
        /// </summary>
        public bool Start() {
            liveOptions.LoadFromRegistry();
            if (!IsSolidsPass) {
                VertexCount = 0;
            }
            documentStack.Clear();
            documentStack.Push(mainDocument);
            SelectCurrentDocument();

            ProjectLocationTransform = GetProjectLocationTransform(liveOptions.InsertionPoint);

            transformationStack.Clear();
            transformationStack.Push(ProjectLocationTransform);
            exportedDecals.Clear();

            clock = new Stopwatch();
            clock.Start();

            HasSolids = false;
            nSolids = 0;

            return true;
        }

        /// <summary>
        /// Must follow Start, which creates the stopwatch stopped here.
        /// </summary>
        public void Finish() {
            clock.Stop();
            clock = null;
        }

        /// <summary>
        /// The export is never cancelled from this context.
        /// </summary>
        public bool IsCanceled() {
            return false;
        }

        /// <summary>
        /// Picks the solids or normal level of detail for the pass, then records camera settings:
        /// perspective views get a vertical FOV with zero clip and extent values, while
        /// orthographic views keep 45 degrees and take near, far and extents from the camera.
        /// </summary>
        public RenderNodeAction OnViewBegin(ViewNode node) {
            node.LevelOfDetail = IsSolidsPass ? liveOptions.SolidsLOD : liveOptions.LevelOfDetail;

            CameraInfo cameraInfo = node.GetCameraInfo();
            if (cameraInfo != null && cameraInfo.IsValidObject) {
                if (cameraInfo.IsPerspective) {
                    // Vertical FOV from half the vertical extent over the target distance; an
                    // extent of 2 at distance 1 gives 2·atan(1) = π/2, stored as 90 degrees.
                    double vFOV = 2.0 * Math.Atan(cameraInfo.VerticalExtent / (2.0 * cameraInfo.TargetDistance));

                    CameraFOV = vFOV / Math.PI * 180.0;
                    CameraNear = 0.0;
                    CameraFar = 0.0;
                    CameraWidth = 0.0;
                    CameraHeight = 0.0;
                }
                else {
                    CameraFOV = 45.0;
                    CameraNear = cameraInfo.NearDistance;
                    CameraFar = cameraInfo.FarDistance;

                    CameraWidth = cameraInfo.HorizontalExtent;
                    CameraHeight = cameraInfo.VerticalExtent;
                }
            }

            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId) {
        }

        public void OnRPC(RPCNode node) {
        }

        /// <summary>
        /// Names the instance for error reports, marks CAD link types as double-sided and pushes
        /// the composed instance transform; on failure an identity transform is still pushed so the
        /// pop in OnInstanceEnd stays balanced, and the instance is skipped.
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node) {
            var action = RenderNodeAction.Proceed;
            try {
                // Use NodeName to get nested family name instead if GetType
                // less than optimal since we can't differentiate between static (same name) instances
                ElementId symbolId = node.GetSymbolGeometryId().SymbolId;

                Element elem = documentStack.Peek().GetElement(symbolId);
                if (elem is FamilySymbol fsInst) {
                    InstanceDescription = string.Format("Family instance: [{0}] of <{1}>", node.NodeName, fsInst.Name);
                }
                else {
                    InstanceDescription = string.Format("Instance: [{0}] {1}", elem?.GetType()?.ToString() ?? "<null>", node.NodeName);
                }

                isFamilyInstance = true;

                if (elem != null && elem.GetType() == typeof(CADLinkType)) {
                    isElementDoubleSided = true;
                }

                transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
            }
            catch (Exception) {
                transformationStack.Push(Transform.Identity);
                action = RenderNodeAction.Skip;
            }

            return action;
        }

        /// <summary>
        /// Pops the transform pushed by OnInstanceBegin and clears the instance flags and
        /// description.
        /// </summary>
        public void OnInstanceEnd(InstanceNode node) {
            transformationStack.Pop();
            isFamilyInstance = false;
            isElementDoubleSided = false;
            InstanceDescription = "";
        }

        public RenderNodeAction OnLinkBegin(LinkNode node) {
            var action = RenderNodeAction.Proceed;

            LinkDescription = string.Format("Link: {0} <{1}>", node.NodeName, node.GetDocument() != null ? node.GetDocument().Title : "no-document");

            isRevitLink = true;
            // Passes the most recently selected element UID as the link's UID.
            sceneManager?.SetLinkUID(currentElementUID);

            // Later UIDs use the linked document's hash until OnLinkEnd pops it and reselects the
            // parent. A link without a document fails there and is skipped.
            documentStack.Push(node.GetDocument());

            try {
                SelectCurrentDocument();
                transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
            }
            catch (Exception) {
                transformationStack.Push(Transform.Identity);
                action = RenderNodeAction.Skip;
            }

            return action;
        }

        /// <summary>
        /// Pops the link's document and transform, then reselects the parent document, which also
        /// resets the element and material UIDs.
        /// </summary>
        public void OnLinkEnd(LinkNode node) {
            documentStack.Pop();
            transformationStack.Pop();

            isRevitLink = false;
            sceneManager?.SetLinkUID(0); // current element is no longer a revit link

            SelectCurrentDocument();

            LinkDescription = "";
        }

        /// <summary>
        /// Outside links and instances the ElementsIds filter applies; in a solids pass only
        /// structural elements (exported here when OptimizeSolids is set, otherwise let through for
        /// polymeshes) and link elements proceed; in a normal pass structural elements are skipped
        /// and flagged in HasSolids, decals are exported once directly, and other elements proceed;
        /// any exception skips the element.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId) {
            try {
                if (ElementsIds != null && !isRevitLink && !isFamilyInstance && !ElementsIds.Contains(elementId)) {
                    return RenderNodeAction.Skip;
                }

                // The UID and scene selection are set before the element lookup, so meshes from
                // this element are keyed to it even when the element cannot be resolved.
                currentElementUID = GetElementUID(elementId);
                sceneManager?.SelectElement(currentElementUID);

                Element elem = documentStack.Peek().GetElement(elementId);

                if (elem != null) {
                    if (IsElementUnsupported(elem)) {
                        return RenderNodeAction.Skip;
                    }

                    isElementDoubleSided = IsElementInDoubleSidedCategory(elem);
                    var isStructural = IsElementStructural(elem);

                    if (IsSolidsPass) {
                        if (isStructural) {
                            ++nSolids;
                            if (liveOptions.OptimizeSolids) {
                                ExportSolids(elem);
                                return RenderNodeAction.Skip;
                            }

                            return RenderNodeAction.Proceed;
                        }
                        else if (IsElementLink(elem)) {
                            // Link elements are handled in OnLinkBegin.
                            return RenderNodeAction.Proceed;
                        }

                        return RenderNodeAction.Skip;
                    }

                    if (isStructural) {
                        ++nSolids;
                        HasSolids = true;
                        return RenderNodeAction.Skip;
                    }
                    else if (IsElementDecal(elem)) {
                        if (!exportedDecals.Contains((int) RevitUtils.GetElementId(elementId))) {
                            ExportDecal(elem);
                        }

                        return RenderNodeAction.Skip;
                    }
                }
            }
            catch (Exception) {
                return RenderNodeAction.Skip;
            }

            // Reached by unresolved and ordinary elements, which a solids pass skips.
            return IsSolidsPass ? RenderNodeAction.Skip : RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId) {
        }

        /// <summary>
        /// Selects the material only when its UID differs from the current one; a failed selection
        /// is logged and leaves 0 as the current material UID.
        /// </summary>
        public void OnMaterial(MaterialNode materialNode) {
            ulong uid = GetElementUID(materialNode.MaterialId);

            if (currentMaterialUID == uid) {
                return;
            }

            try {
                currentMaterialUID = materialManager.SelectMaterial(uid, materialNode, documentStack.Peek());
            }
            catch (Exception e) {
                Trace.WriteLine($"[ActLogger]: ExportContextLive::OnMaterial({uid}): {e.Message}\n{e.StackTrace}");
                currentMaterialUID = 0;
            }
        }

        /// <summary>
        /// Wraps the polymesh under the current transform; a failure while building the mesh leaves
        /// VertexCount unchanged, and any failure drops the mesh without logging.
        /// </summary>
        public void OnPolymesh(PolymeshTopology polyMesh) {
            IRevitMesh m = null;
            Transform tr = transformationStack.Peek();
            try {
                m = new RevitMeshSIMD(tr, polyMesh);
                VertexCount += m.GetVerticesCount();
                sceneManager.AddGeometry(currentElementUID, currentMaterialUID, m, isElementDoubleSided);
            }
            catch (Exception) {
            }
        }

        public RenderNodeAction OnFaceBegin(FaceNode node) {
            // Using this callback appears to disable storing geometry as instances which completely ruins curved timelapse performance.
            return RenderNodeAction.Skip;
        }

        public void OnFaceEnd(FaceNode node) {
        }

        public void OnLight(LightNode node) {
        }

        /// <summary>
        /// Curves, points and polylines are skipped, so only polymeshes, decals and solids reach
        /// the scene.
        /// </summary>
        public RenderNodeAction OnCurve(CurveNode node)
            => RenderNodeAction.Skip;

        public RenderNodeAction OnPoint(PointNode node)
            => RenderNodeAction.Skip;

        public RenderNodeAction OnPolyline(PolylineNode node)
            => RenderNodeAction.Skip;

        public void OnPolylineSegments(PolylineSegments segments) {
        }

        public void OnLineSegment(LineSegment segment) {
        }

        public void OnText(TextNode node) {
        }
    }
}
