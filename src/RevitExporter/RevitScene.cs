using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Autodesk.Revit.DB;
using LiveSyncAPI;

namespace RevitExporter
{
    /// <summary>
    /// The exported elements' geometry on the channel. Each surface's Geometry buffer holds the
    /// welded meshes of all elements that use its material. Changes are made inside a transaction,
    /// which the first change starts and CommitTransaction publishes.
    /// </summary>
    public class RevitScene
    {
        protected LiveConnection liveConnection;
        protected RevitMaterialManager materialManager;
        /// <summary>
        /// The surfaces that hold meshes of each element UID.
        /// </summary>
        protected Dictionary<ulong, HashSet<RevitSurface>> elementSurfaces = new Dictionary<ulong, HashSet<RevitSurface>>();
        /// <summary>
        /// While not 0, all geometry belongs to this link instance's element.
        /// </summary>
        protected ulong linkUID;
        protected bool isTransactionActive;

        public RevitScene(LiveConnection connection, RevitMaterialManager materials)
        {
            liveConnection = connection;
            materialManager = materials;
        }

        public void Init(Document doc)
        {
            ResetScene();
        }

        /// <summary>
        /// Takes the header's Busy lock, waiting up to wait milliseconds while Lordero holds it.
        /// The blocks are changed even when the lock could not be had.
        /// </summary>
        public void StartTransaction(int wait = 100)
        {
            if (isTransactionActive)
                return;

            isTransactionActive = true;
            Stopwatch sw = Stopwatch.StartNew();
            while (!liveConnection.SetBusy() && sw.ElapsedMilliseconds < wait)
                Thread.Sleep(1);
        }

        /// <summary>
        /// Writes the changed surfaces' geometry, frees the lock, marks the data changed, publishes
        /// the connection and tells Lordero. Without a transaction nothing changed.
        /// </summary>
        public void CommitTransaction()
        {
            if (!isTransactionActive)
                return;

            foreach (RevitSurface surface in materialManager.Surfaces.Where(s => s.IsChanged))
                WriteGeometry(surface);

            liveConnection.ClearBusy();
            liveConnection.SetStatus(1);
            liveConnection.CommitConnection();
            liveConnection.NotifyLordero(1);
            isTransactionActive = false;
        }

        /// <summary>
        /// An element is about to be exported, so the blocks will change.
        /// </summary>
        public void SelectElement(ulong uid)
        {
            StartTransaction();
        }

        /// <summary>
        /// 0 ends the link.
        /// </summary>
        public void SetLinkUID(ulong uid)
        {
            linkUID = uid;
        }

        /// <summary>
        /// Double-sided geometry also gets its back faces: the same corners with reversed normals
        /// and winding. A material UID without a surface drops the mesh.
        /// </summary>
        public void AddGeometry(ulong elementUID, ulong materialUID, IRevitMesh mesh, bool is2Sided)
        {
            RevitSurface surface = materialManager.GetSurface(materialUID);
            if (surface == null)
                return;

            ulong uid = linkUID != 0 ? linkUID : elementUID;
            if (!surface.Meshes.TryGetValue(uid, out List<MeshInfo> meshes))
                surface.Meshes[uid] = meshes = new List<MeshInfo>();
            meshes.Add(mesh.MeshInfo);
            if (is2Sided)
            {
                MeshInfo front = mesh.MeshInfo;
                meshes.Add(new MeshInfo
                {
                    numberOfVertices = front.numberOfVertices,
                    vertices = front.vertices,
                    normals = front.normals.Select(n => -n).ToArray(),
                    uvs = front.uvs,
                    indices = RevitMeshSIMD.FlipTriangles(front.indices)
                });
            }
            surface.IsChanged = true;

            if (!elementSurfaces.TryGetValue(uid, out HashSet<RevitSurface> surfaces))
                elementSurfaces[uid] = surfaces = new HashSet<RevitSurface>();
            surfaces.Add(surface);
        }

        public void DeleteElement(ulong uid)
        {
            if (!elementSurfaces.TryGetValue(uid, out HashSet<RevitSurface> surfaces))
                return;

            StartTransaction();
            foreach (RevitSurface surface in surfaces)
            {
                surface.Meshes.Remove(uid);
                surface.IsChanged = true;
            }
            elementSurfaces.Remove(uid);
        }

        public void UpdateMaterial(ulong uid, Material material)
        {
            StartTransaction();
            materialManager.UpdateMaterial(uid, material);
        }

        /// <returns>true if the UID was a material.</returns>
        public bool DeleteMaterial(ulong uid)
        {
            StartTransaction();
            return materialManager.DeleteMaterial(uid);
        }

        /// <summary>
        /// Forgets which element has geometry where; RevitMaterialManager.ResetGeometries empties
        /// the surfaces.
        /// </summary>
        public void ResetScene()
        {
            elementSurfaces.Clear();
            linkUID = 0;
        }

        public void Clear()
        {
            ResetScene();
            isTransactionActive = false;
        }

        /// <summary>
        /// Welds the surface's meshes (equal position, normal and uv hash to one vertex) into a new
        /// Geometry buffer, which replaces the old one.
        /// </summary>
        protected void WriteGeometry(RevitSurface surface)
        {
            List<float> points = new List<float>();
            List<float> normals = new List<float>();
            List<float> uvs = new List<float>();
            List<int> indices = new List<int>();
            Dictionary<long, int> welded = new Dictionary<long, int>();
            foreach (MeshInfo mesh in surface.Meshes.Values.SelectMany(m => m))
            {
                long[] hashes = LiveSyncUtils.HashVertices(mesh);
                int[] remap = new int[mesh.numberOfVertices];
                for (int i = 0; i < mesh.numberOfVertices; i++)
                {
                    if (!welded.TryGetValue(hashes[i], out remap[i]))
                    {
                        remap[i] = welded[hashes[i]] = welded.Count;
                        points.AddRange(new ArraySegment<float>(mesh.vertices, i * 3, 3));
                        normals.AddRange(new ArraySegment<float>(mesh.normals, i * 3, 3));
                        uvs.AddRange(new ArraySegment<float>(mesh.uvs, i * 2, 2));
                    }
                }
                indices.AddRange(mesh.indices.Select(i => remap[i]));
            }

            BlockSurface block = surface.Block;
            liveConnection.DeleteBuffer(block.GeometryBufferId);
            uint size = (uint)(4 * (Geometry.headerSizeinDWORD + welded.Count * 8 + indices.Count));
            block.GeometryBufferId = liveConnection.CreateBuffer(block.BlockId, size);
            block.GeometrySize = size;

            Geometry geometry = new Geometry(liveConnection.OpenBuffer(block.GeometryBufferId));
            geometry.PointCount = (uint)welded.Count;
            geometry.IndexCount = (uint)indices.Count;
            geometry.UvSetCount = 1;
            // A surface whose elements are all gone keeps an empty buffer: the header alone.
            if (welded.Count > 0)
            {
                geometry.SetPoints(points.ToArray());
                geometry.SetNormals(normals.ToArray());
                geometry.SetUvs(uvs.ToArray());
                geometry.SetIndices(indices.ToArray());
            }

            liveConnection.BlockSetStatus(block, 1);
            block.GeometryTimeStamp = block.TimeStamp;
            surface.IsChanged = false;
        }
    }
}
