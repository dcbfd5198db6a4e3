using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using ElraLor.LiveSync.Revit;
using LiveSyncAPI;

namespace RevitExporter
{
    /// <summary>
    /// One surface on the channel: its block, and per element UID the meshes that use it.
    /// </summary>
    public class RevitSurface
    {
        public BlockSurface Block;
        public Dictionary<ulong, List<MeshInfo>> Meshes = new Dictionary<ulong, List<MeshInfo>>();
        /// <summary>
        /// Set when the meshes changed; RevitScene rewrites the geometry at commit.
        /// </summary>
        public bool IsChanged;
    }

    /// <summary>
    /// Maps the material UIDs met during the export to the surfaces on the channel, and writes the
    /// materials' properties into the surface blocks.
    /// </summary>
    public class RevitMaterialManager
    {
        protected enum SurfaceType : uint
        {
            Standard = 0,
            Glass = 1,
            Water = 2
        }

        protected LiveConnection liveConnection;
        protected Dictionary<ulong, RevitSurface> materials = new Dictionary<ulong, RevitSurface>();
        /// <summary>
        /// Folders listed in Revit.ini under [Directories] AdditionalRenderAppearancePaths.
        /// </summary>
        protected string[] texturePaths = new string[0];

        public RevitMaterialManager(LiveConnection connection)
        {
            liveConnection = connection;
        }

        /// <summary>
        /// A material of an IFC document maps to the surface of the same name, if there is one.
        /// </summary>
        public bool MergeIfcMaterials { get; set; }

        /// <summary>
        /// A material of a linked document maps to the surface of the same name, if there is one.
        /// </summary>
        public bool MergeLinkedMaterials { get; set; }

        /// <summary>
        /// One surface per distinct material; merged materials share one.
        /// </summary>
        public List<RevitSurface> Surfaces { get; } = new List<RevitSurface>();

        public void Init(Document doc)
        {
            texturePaths = new string[0];
            if (File.Exists(LorderoPlugin.RevitIniPath))
            {
                var sections = new IniFileParser().ReadIniFile(File.OpenRead(LorderoPlugin.RevitIniPath));
                if (sections.TryGetValue("Directories", out var section) && section.TryGetValue("AdditionalRenderAppearancePaths", out string paths))
                    texturePaths = paths.Split('|');
            }
        }

        /// <summary>
        /// The properties come from the Material element when the node's id names one, else from
        /// the node itself.
        /// </summary>
        public ulong SelectMaterial(ulong uid, MaterialNode node, Document doc)
        {
            return SelectMaterial(uid, doc.GetElement(node.MaterialId) as Material, doc, node.NodeName, node.Color, node.Transparency, node.Smoothness / 100.0);
        }

        /// <summary>
        /// A face without a Material element is drawn in plain grey.
        /// </summary>
        public ulong SelectMaterial(ulong uid, Face face, Document doc)
        {
            return SelectMaterial(uid, doc.GetElement(face.MaterialElementId) as Material, doc, "Default", new Color(128, 128, 128), 0, 0);
        }

        /// <summary>
        /// A decal's material is named after its decal type and keyed by the type's UID.
        /// </summary>
        public ulong SelectMaterial(Element decal)
        {
            Document doc = decal.Document;
            ElementType decalType = doc.GetElement(decal.GetTypeId()) as ElementType;
            ulong uid = ((ulong)doc.GetHashCode() << 32) | ((ulong)RevitUtils.GetElementId(decalType.Id) & 0xFFFFFFFF);
            return SelectMaterial(uid, null, doc, decalType.Name, new Color(255, 255, 255), 0, 0);
        }

        /// <summary>
        /// Returns null for a UID that no selected material has.
        /// </summary>
        public RevitSurface GetSurface(ulong uid)
        {
            materials.TryGetValue(uid, out RevitSurface surface);
            return surface;
        }

        public void UpdateMaterial(ulong uid, Material material)
        {
            RevitSurface surface = GetSurface(uid);
            if (surface != null)
                SetProperties(surface.Block, material);
        }

        /// <summary>
        /// Forgets the material. Its surface leaves the channel when no other material maps to it.
        /// </summary>
        /// <returns>true if the UID was a material.</returns>
        public bool DeleteMaterial(ulong uid)
        {
            RevitSurface surface = GetSurface(uid);
            if (surface == null)
                return false;

            materials.Remove(uid);
            if (!materials.ContainsValue(surface))
            {
                liveConnection.DeleteBlock(surface.Block.BlockId);
                Surfaces.Remove(surface);
            }
            return true;
        }

        /// <summary>
        /// Empties every surface's geometry; the materials stay.
        /// </summary>
        public void ResetGeometries()
        {
            foreach (RevitSurface surface in Surfaces)
            {
                surface.Meshes.Clear();
                surface.IsChanged = true;
            }
        }

        public void Clear()
        {
            foreach (RevitSurface surface in Surfaces)
                liveConnection.DeleteBlock(surface.Block.BlockId);
            Surfaces.Clear();
            materials.Clear();
        }

        /// <summary>
        /// A new UID gets a surface: with merging on, a material of an IFC or a linked document
        /// takes the surface that has its name; otherwise a new block is made.
        /// </summary>
        protected ulong SelectMaterial(ulong uid, Material material, Document doc, string name, Color color, double transparency, double smoothness)
        {
            if (materials.ContainsKey(uid))
                return uid;

            name = material?.Name ?? name;
            RevitSurface surface = null;
            if ((MergeIfcMaterials && doc.PathName.IndexOf(".ifc", StringComparison.OrdinalIgnoreCase) >= 0) || (MergeLinkedMaterials && doc.IsLinked))
                surface = Surfaces.FirstOrDefault(s => s.Block.Name == name);

            if (surface == null)
            {
                surface = new RevitSurface { Block = liveConnection.CreateBlock<BlockSurface>((uint)BlockType.surface) };
                if (material != null)
                    SetProperties(surface.Block, material);
                else
                    SetProperties(surface.Block, name, color, transparency, smoothness, "");
                Surfaces.Add(surface);
            }
            materials[uid] = surface;
            return uid;
        }

        protected void SetProperties(BlockSurface block, Material material)
        {
            SetProperties(block, material.Name, material.Color, material.Transparency / 100.0, material.Smoothness / 100.0, GetTexturePath(material));
        }

        /// <summary>
        /// The colour is stored as 0x00BBGGRR. Glass and water are told by the name.
        /// </summary>
        protected void SetProperties(BlockSurface block, string name, Color color, double transparency, double smoothness, string texturePath)
        {
            block.Name = name;
            block.Color = (uint)(color.Red | color.Green << 8 | color.Blue << 16);
            block.Opacity = (float)(1.0 - transparency);
            block.Gloss = (float)smoothness;
            block.SurfaceType = (uint)(LiveSyncUtils.IsGlass(name) ? SurfaceType.Glass : LiveSyncUtils.IsWater(name) ? SurfaceType.Water : SurfaceType.Standard);
            block.ColorTexturePath = texturePath;
            liveConnection.BlockSetStatus(block, 1);
            block.MaterialTimeStamp = block.TimeStamp;
            block.ColorTextureTimeStamp = block.TimeStamp;
        }

        /// <summary>
        /// The diffuse bitmap of the material's appearance asset. A file that is not where the
        /// asset says is looked for by its name in the additional render appearance paths.
        /// </summary>
        protected internal string GetTexturePath(Material material)
        {
            var appearance = material.Document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
            Asset bitmap = appearance?.GetRenderingAsset().FindByName("generic_diffuse")?.GetSingleConnectedAsset();
            string path = (bitmap?.FindByName("unifiedbitmap_Bitmap") as AssetPropertyString)?.Value ?? "";
            if (path == "" || File.Exists(path))
                return path;

            return texturePaths.Select(folder => Path.Combine(folder, Path.GetFileName(path))).FirstOrDefault(File.Exists) ?? path;
        }
    }
}
