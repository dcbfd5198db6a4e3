using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;

using Autodesk.Revit.DB;
using ElraLor.LiveSync.Revit;

namespace RevitExporter {
    /// <summary>
    /// Collects a 3D view for a COLLADA file: the meshes per element and material, the materials,
    /// a node marker per family instance and the lights. The walk is ExportContextLive's, without
    /// a scene: structural elements come in the solids pass, and decals, which the live view
    /// draws itself, are left out.
    /// </summary>
    public class ExportContextExport : ExportContextLive, IExportContext {
        /// <summary>
        /// What the file takes from a material.
        /// </summary>
        protected class ExportMaterial {
            public string Name;
            public Color Color;
            public double Transparency;
            public string TexturePath;
        }

        protected OptionsExporter exportingOptions;
        protected Dictionary<ulong, ExportMaterial> materials = new Dictionary<ulong, ExportMaterial>();
        /// <summary>
        /// Meshes keyed by element UID and material UID; names keyed by element UID.
        /// </summary>
        protected Dictionary<(ulong, ulong), List<MeshInfo>> meshes = new Dictionary<(ulong, ulong), List<MeshInfo>>();
        protected Dictionary<ulong, string> elementNames = new Dictionary<ulong, string>();
        protected List<Tuple<string, Transform>> nodeMarkers = new List<Tuple<string, Transform>>();
        protected List<Tuple<string, Transform>> lights = new List<Tuple<string, Transform>>();
        /// <summary>
        /// The name of the family instance whose marker the next instance node places, or null.
        /// </summary>
        protected string pendingMarkerName;

        /// <summary>
        /// The material manager has no channel; only its texture lookup is used.
        /// </summary>
        public ExportContextExport(Document doc, OptionsExporter options) : base(doc, null, new RevitMaterialManager(null)) {
            exportingOptions = options;
            materialManager.Init(doc);
        }

        /// <summary>
        /// As ExportContextLive's Start, with the exporter's insertion point. What the passes
        /// collect is kept, so both go into one file.
        /// </summary>
        public new bool Start() {
            documentStack.Clear();
            documentStack.Push(mainDocument);
            SelectCurrentDocument();

            transformationStack.Clear();
            transformationStack.Push(GetProjectLocationTransform(exportingOptions.InsertionPoint));

            clock = System.Diagnostics.Stopwatch.StartNew();

            return true;
        }

        /// <summary>
        /// Interior elements are skipped when SkipInteriorDetails is set; everything else is as in
        /// ExportContextLive.
        /// </summary>
        public new RenderNodeAction OnElementBegin(ElementId elementId) {
            Element elem = documentStack.Peek().GetElement(elementId);
            if (elem != null && exportingOptions.SkipInteriorDetails && IsElementInterior(elem)) {
                return RenderNodeAction.Skip;
            }

            RenderNodeAction action = base.OnElementBegin(elementId);
            pendingMarkerName = null;
            if (action == RenderNodeAction.Proceed && elem != null) {
                elementNames[currentElementUID] = elem.Name;
                if (exportingOptions.ExportNodes && elem is FamilyInstance) {
                    pendingMarkerName = string.Format("{0} Revit Nr {1}", elem.Name, RevitUtils.GetElementId(elementId));
                }
            }
            return action;
        }

        /// <summary>
        /// The outermost instance of a family instance places its marker.
        /// </summary>
        public new RenderNodeAction OnInstanceBegin(InstanceNode node) {
            RenderNodeAction action = base.OnInstanceBegin(node);
            if (pendingMarkerName != null) {
                nodeMarkers.Add(Tuple.Create(pendingMarkerName, transformationStack.Peek()));
                pendingMarkerName = null;
            }
            return action;
        }

        /// <summary>
        /// A material is read once, from its Material element when there is one, else from the
        /// node.
        /// </summary>
        public new void OnMaterial(MaterialNode materialNode) {
            currentMaterialUID = GetElementUID(materialNode.MaterialId);
            if (materials.ContainsKey(currentMaterialUID)) {
                return;
            }

            Material material = documentStack.Peek().GetElement(materialNode.MaterialId) as Material;
            if (material != null) {
                materials[currentMaterialUID] = new ExportMaterial { Name = material.Name, Color = material.Color, Transparency = material.Transparency / 100.0, TexturePath = materialManager.GetTexturePath(material) };
            }
            else {
                materials[currentMaterialUID] = new ExportMaterial { Name = materialNode.NodeName, Color = materialNode.Color, Transparency = materialNode.Transparency, TexturePath = "" };
            }
        }

        /// <summary>
        /// A failing mesh is dropped.
        /// </summary>
        public new void OnPolymesh(PolymeshTopology polyMesh) {
            try {
                IRevitMesh m = new RevitMeshSIMD(transformationStack.Peek(), polyMesh);
                if (!meshes.TryGetValue((currentElementUID, currentMaterialUID), out List<MeshInfo> list)) {
                    meshes[(currentElementUID, currentMaterialUID)] = list = new List<MeshInfo>();
                }
                list.Add(m.MeshInfo);
            }
            catch (Exception) {
            }
        }

        public new void OnLight(LightNode node) {
            if (exportingOptions.ExportLights) {
                lights.Add(Tuple.Create(node.NodeName, transformationStack.Peek().Multiply(node.GetTransform())));
            }
        }

        /// <summary>
        /// Furniture, casework, fixtures and equipment: what furnishes a building inside.
        /// </summary>
        protected bool IsElementInterior(Element element) {
            Category categ = element.Category;
            if (categ != null) {
                int id = (int) RevitUtils.GetElementId(categ.Id);
                // Furniture systems, casework, plumbing fixtures, electrical fixtures and speciality
                // equipment by Revit's numbers.
                if (id.Equals((int) BuiltInCategory.OST_Furniture) ||
                    id.Equals(-2001100) ||
                    id.Equals(-2001000) ||
                    id.Equals(-2001160) ||
                    id.Equals((int) BuiltInCategory.OST_LightingFixtures) ||
                    id.Equals(-2001060) ||
                    id.Equals(-2001350)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the COLLADA 1.4.1 file at the options' FilePath, in metres with Y up, as
        /// RevitMeshSIMD gives the meshes. Collected textures go to a folder beside the file and
        /// are named relative to it; embedded ones, and the thumbnail if there is one, are stored
        /// in the file as hex data.
        /// </summary>
        public void WriteFile(string thumbnailPng) {
            string filePath = exportingOptions.FilePath;
            string textureFolder = Path.GetFileNameWithoutExtension(filePath) + "_textures";
            var images = new List<string>();
            var effects = new List<string>();
            var materialList = new List<string>();
            var geometries = new List<string>();
            var lightList = new List<string>();
            var nodes = new List<string>();

            if (File.Exists(thumbnailPng)) {
                images.Add(string.Format("<image id=\"thumbnail\" name=\"thumbnail\"><data>{0}</data></image>", ToHex(File.ReadAllBytes(thumbnailPng))));
            }

            var imageIds = new Dictionary<string, string>();
            foreach (var material in materials) {
                string id = material.Key.ToString(CultureInfo.InvariantCulture);
                string path = material.Value.TexturePath;
                string diffuse = string.Format("<color>{0}</color>", Floats(material.Value.Color.Red / 255f, material.Value.Color.Green / 255f, material.Value.Color.Blue / 255f, 1f));
                string samplers = "";
                if (path != "") {
                    if (!imageIds.TryGetValue(path, out string imageId)) {
                        imageIds[path] = imageId = "image-" + imageIds.Count;
                        string source;
                        if (exportingOptions.EmbedTextures && File.Exists(path)) {
                            source = string.Format("<data>{0}</data>", ToHex(File.ReadAllBytes(path)));
                        }
                        else {
                            if (exportingOptions.CollectTextures && File.Exists(path)) {
                                string folder = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(filePath), textureFolder)).FullName;
                                File.Copy(path, Path.Combine(folder, Path.GetFileName(path)), true);
                                path = textureFolder + "/" + Path.GetFileName(path);
                            }
                            source = string.Format("<init_from>{0}</init_from>", SecurityElement.Escape(path));
                        }
                        images.Add(string.Format("<image id=\"{0}\">{1}</image>", imageId, source));
                    }
                    samplers = string.Format("<newparam sid=\"surface\"><surface type=\"2D\"><init_from>{0}</init_from></surface></newparam>" +
                        "<newparam sid=\"sampler\"><sampler2D><source>surface</source></sampler2D></newparam>", imageId);
                    diffuse = "<texture texture=\"sampler\" texcoord=\"UVSET0\"/>";
                }
                effects.Add(string.Format("<effect id=\"effect-{0}\" name=\"{1}\"><profile_COMMON>{2}<technique sid=\"common\"><phong><diffuse>{3}</diffuse>" +
                    "<transparent opaque=\"A_ONE\"><color>1 1 1 1</color></transparent><transparency><float>{4}</float></transparency></phong></technique></profile_COMMON></effect>",
                    id, SecurityElement.Escape(material.Value.Name), samplers, diffuse, Floats((float)(1.0 - material.Value.Transparency))));
                materialList.Add(string.Format("<material id=\"material-{0}\" name=\"{1}\"><instance_effect url=\"#effect-{0}\"/></material>", id, SecurityElement.Escape(material.Value.Name)));
            }

            foreach (var element in meshes.GroupBy(e => e.Key.Item1)) {
                string instances = "";
                foreach (var mesh in element) {
                    string id = "geometry-" + geometries.Count;
                    string material = "material-" + mesh.Key.Item2.ToString(CultureInfo.InvariantCulture);
                    int offset = 0;
                    var indices = new List<int>();
                    foreach (MeshInfo info in mesh.Value) {
                        indices.AddRange(info.indices.Select(i => i + offset));
                        offset += info.numberOfVertices;
                    }
                    // As in ColladaTemplates.NodeGeometry, one index in p selects position, normal
                    // and uv together.
                    geometries.Add(string.Format("<geometry id=\"{0}\"><mesh>{1}{2}{3}<vertices id=\"{0}-vertices\"><input semantic=\"POSITION\" source=\"#{0}-positions\"/></vertices>" +
                        "<triangles count=\"{4}\" material=\"{5}\"><input offset=\"0\" semantic=\"VERTEX\" source=\"#{0}-vertices\"/><input offset=\"0\" semantic=\"NORMAL\" source=\"#{0}-normals\"/>" +
                        "<input offset=\"0\" semantic=\"TEXCOORD\" source=\"#{0}-uv\" set=\"0\"/><p>{6}</p></triangles></mesh></geometry>",
                        id, Source(id + "-positions", mesh.Value.SelectMany(i => i.vertices), offset, "XYZ"),
                        Source(id + "-normals", mesh.Value.SelectMany(i => i.normals), offset, "XYZ"),
                        Source(id + "-uv", mesh.Value.SelectMany(i => i.uvs), offset, "ST"),
                        indices.Count / 3, material, string.Join(" ", indices)));
                    instances += string.Format("<instance_geometry url=\"#{0}\"><bind_material><technique_common><instance_material symbol=\"{1}\" target=\"#{1}\">" +
                        "<bind_vertex_input semantic=\"UVSET0\" input_semantic=\"TEXCOORD\" input_set=\"0\"/></instance_material></technique_common></bind_material></instance_geometry>", id, material);
                }
                elementNames.TryGetValue(element.Key, out string name);
                nodes.Add(string.Format("<node id=\"node-{0}\" name=\"{1}\">{2}</node>", element.Key, SecurityElement.Escape(name), instances));
            }

            if (exportingOptions.ExportNodes) {
                effects.Add(ColladaTemplates.NodeMaterialEffect);
                materialList.Add(ColladaTemplates.NodeMaterial);
                geometries.Add(ColladaTemplates.NodeGeometry);
                for (int i = 0; i < nodeMarkers.Count; i++) {
                    nodes.Add(string.Format("<node id=\"lorderoNode-{0}\" name=\"{1}\"><matrix>{2}</matrix>{3}</node>", i, SecurityElement.Escape(nodeMarkers[i].Item1), ToMatrix(nodeMarkers[i].Item2), ColladaTemplates.NodeGeometryInstance));
                }
            }

            for (int i = 0; i < lights.Count; i++) {
                lightList.Add(string.Format("<light id=\"light-{0}\" name=\"{1}\"><technique_common><point><color>1 1 1</color></point></technique_common></light>", i, SecurityElement.Escape(lights[i].Item1)));
                nodes.Add(string.Format("<node id=\"light-node-{0}\" name=\"{1}\"><matrix>{2}</matrix><instance_light url=\"#light-{0}\"/></node>", i, SecurityElement.Escape(lights[i].Item1), ToMatrix(lights[i].Item2)));
            }

            using (var writer = new StreamWriter(filePath)) {
                string now = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture) + "Z";
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                writer.WriteLine("<COLLADA xmlns=\"http://www.collada.org/2005/11/COLLADASchema\" version=\"1.4.1\">");
                writer.WriteLine("<asset><contributor><authoring_tool>Lordero LiveSync for Revit</authoring_tool></contributor><created>{0}</created><modified>{0}</modified><unit name=\"meter\" meter=\"1\"/><up_axis>Y_UP</up_axis></asset>", now);
                WriteLibrary(writer, "library_images", images);
                WriteLibrary(writer, "library_lights", lightList);
                WriteLibrary(writer, "library_effects", effects);
                WriteLibrary(writer, "library_materials", materialList);
                WriteLibrary(writer, "library_geometries", geometries);
                nodes.Add(ColladaTemplates.ExtraFlattenHierarchy);
                writer.WriteLine("<library_visual_scenes><visual_scene id=\"scene\" name=\"{0}\">", SecurityElement.Escape(exportingOptions.MainView3D.Name));
                nodes.ForEach(writer.WriteLine);
                writer.WriteLine("</visual_scene></library_visual_scenes>");
                writer.WriteLine("<scene><instance_visual_scene url=\"#scene\"/></scene>");
                // The options, as extras that only a LORDERO reader takes.
                writer.WriteLine("<extra><technique profile=\"LORDERO\"><insertion_point>{0}</insertion_point><skip_interior_details>{1}</skip_interior_details>" +
                    "<view_name>{2}</view_name><revit_version>{3}</revit_version></technique></extra>",
                    exportingOptions.InsertionPoint, exportingOptions.SkipInteriorDetails ? "true" : "false", SecurityElement.Escape(exportingOptions.MainView3D.Name), SecurityElement.Escape(LorderoPlugin.RevitNumber));
                writer.WriteLine("</COLLADA>");
            }
        }

        /// <summary>
        /// COLLADA's libraries may not be empty, so an empty one is not written.
        /// </summary>
        private static void WriteLibrary(StreamWriter writer, string name, List<string> items) {
            if (items.Count > 0) {
                writer.WriteLine("<{0}>", name);
                items.ForEach(writer.WriteLine);
                writer.WriteLine("</{0}>", name);
            }
        }

        private static string Source(string id, IEnumerable<float> values, int count, string names) {
            return string.Format("<source id=\"{0}\"><float_array id=\"{0}-array\" count=\"{1}\">{2}</float_array><technique_common><accessor source=\"#{0}-array\" count=\"{3}\" stride=\"{4}\">{5}</accessor></technique_common></source>",
                id, count * names.Length, Floats(values.ToArray()), count, names.Length, string.Concat(names.Select(n => "<param name=\"" + n + "\" type=\"float\"/>")));
        }

        private static string Floats(params float[] values) {
            return string.Join(" ", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        private static string ToHex(byte[] data) {
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// A Revit transform as a node matrix in RevitMeshSIMD's frame (metres, Y and Z swapped),
        /// written row by row as COLLADA takes it: each column is the image of an axis, and the
        /// last one the translation.
        /// </summary>
        private static string ToMatrix(Transform t) {
            XYZ x = t.BasisX, y = t.BasisY, z = t.BasisZ, o = t.Origin * 0.3048;
            return Floats((float)x.X, (float)z.X, (float)y.X, (float)o.X,
                (float)x.Z, (float)z.Z, (float)y.Z, (float)o.Z,
                (float)x.Y, (float)z.Y, (float)y.Y, (float)o.Y,
                0, 0, 0, 1);
        }
    }
}
