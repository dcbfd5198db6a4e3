using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using Autodesk.Revit.DB;

namespace RevitExporter
{
    /// <summary>
    /// A mesh that is ready for the channel.
    /// </summary>
    public interface IRevitMesh
    {
        MeshInfo MeshInfo { get; }

        int GetVerticesCount();
    }

    /// <summary>
    /// A mesh in the channel's frame. Each vertex goes through the given transform, from feet to
    /// metres, with Y and Z swapped, which is the frame of RevitLiveDocument.SyncCameraPosition.
    /// The vertices are the triangles' corners; RevitScene welds the equal ones.
    /// </summary>
    public class RevitMeshSIMD : IRevitMesh
    {
        public MeshInfo MeshInfo { get; } = new MeshInfo();

        /// <summary>
        /// A polymesh from the custom exporter. Normals are given per point, per facet or once
        /// for the whole mesh; uvs per point or not at all.
        /// </summary>
        public RevitMeshSIMD(Transform transform, PolymeshTopology polyMesh)
        {
            IList<XYZ> points = polyMesh.GetPoints();
            IList<XYZ> normals = polyMesh.GetNormals();
            IList<UV> uvs = polyMesh.GetUVs();
            List<int> corners = polyMesh.GetFacets().SelectMany(f => new[] { f.V1, f.V2, f.V3 }).ToList();

            Init(transform, corners.Select(v => points[v]).ToList(), Enumerable.Range(0, corners.Count).ToList(),
                corners.Select((v, c) => normals[GetNormalIndex(polyMesh.DistributionOfNormals, v, c)]).ToList(),
                uvs.Count > 0 ? corners.Select(v => uvs[v]).ToList() : null);
        }

        /// <summary>
        /// A triangulated face. A face has no uvs; missing uvs are zero.
        /// </summary>
        public RevitMeshSIMD(Transform transform, Mesh mesh)
        {
            IList<XYZ> points = mesh.Vertices;
            List<int> corners = Enumerable.Range(0, mesh.NumTriangles).Select(t => mesh.get_Triangle(t))
                .SelectMany(t => new[] { (int)t.get_Index(0), (int)t.get_Index(1), (int)t.get_Index(2) }).ToList();

            Init(transform, corners.Select(v => points[v]).ToList(), Enumerable.Range(0, corners.Count).ToList(),
                corners.Select((v, c) => mesh.GetNormal(GetNormalIndex(mesh.DistributionOfNormals, v, c))).ToList(), null);
        }

        /// <summary>
        /// Points with triangle indices. Without normals, each point gets the normalized sum of
        /// its triangles' normals.
        /// </summary>
        public RevitMeshSIMD(Transform transform, IList<XYZ> points, IList<int> indices, IList<XYZ> normals, IList<UV> uvs)
        {
            Init(transform, points, indices, normals, uvs);
        }

        public int GetVerticesCount()
        {
            return MeshInfo.numberOfVertices;
        }

        /// <summary>
        /// Index of the normal of corner c (point v) for the given distribution.
        /// </summary>
        private static int GetNormalIndex(DistributionOfNormals distribution, int v, int c)
        {
            switch (distribution)
            {
                case DistributionOfNormals.AtEachPoint:
                    return v;
                case DistributionOfNormals.OnEachFacet:
                    return c / 3;
                default:
                    return 0;
            }
        }

        private void Init(Transform transform, IList<XYZ> points, IList<int> indices, IList<XYZ> normals, IList<UV> uvs)
        {
            // Row vectors: the Revit transform first, then feet to metres with Y and Z swapped.
            Matrix4x4 matrix = new Matrix4x4(
                (float)transform.BasisX.X, (float)transform.BasisX.Y, (float)transform.BasisX.Z, 0,
                (float)transform.BasisY.X, (float)transform.BasisY.Y, (float)transform.BasisY.Z, 0,
                (float)transform.BasisZ.X, (float)transform.BasisZ.Y, (float)transform.BasisZ.Z, 0,
                (float)transform.Origin.X, (float)transform.Origin.Y, (float)transform.Origin.Z, 1)
                * new Matrix4x4(
                0.3048f, 0, 0, 0,
                0, 0, 0.3048f, 0,
                0, 0.3048f, 0, 0,
                0, 0, 0, 1);

            if (normals == null)
            {
                XYZ[] sums = Enumerable.Repeat(XYZ.Zero, points.Count).ToArray();
                for (int i = 0; i + 2 < indices.Count; i += 3)
                {
                    XYZ a = points[indices[i]];
                    XYZ normal = (points[indices[i + 1]] - a).CrossProduct(points[indices[i + 2]] - a);
                    for (int k = 0; k < 3; k++)
                        sums[indices[i + k]] += normal;
                }
                normals = sums;
            }

            int count = points.Count;
            MeshInfo.numberOfVertices = count;
            MeshInfo.vertices = new float[count * 3];
            MeshInfo.normals = new float[count * 3];
            MeshInfo.uvs = new float[count * 2];
            for (int i = 0; i < count; i++)
            {
                Vector3 position = Vector3.Transform(new Vector3((float)points[i].X, (float)points[i].Y, (float)points[i].Z), matrix);
                Vector3 normal = Vector3.TransformNormal(new Vector3((float)normals[i].X, (float)normals[i].Y, (float)normals[i].Z), matrix);
                if (normal != Vector3.Zero)
                    normal = Vector3.Normalize(normal);
                position.CopyTo(MeshInfo.vertices, i * 3);
                normal.CopyTo(MeshInfo.normals, i * 3);
                if (uvs != null)
                {
                    MeshInfo.uvs[i * 2] = (float)uvs[i].U;
                    MeshInfo.uvs[i * 2 + 1] = (float)uvs[i].V;
                }
            }

            // The axis swap mirrors the mesh, and so may the transform. When the whole matrix
            // mirrors, the triangles are turned so they keep facing the same way.
            MeshInfo.indices = matrix.GetDeterminant() < 0 ? FlipTriangles(indices) : indices.ToArray();
        }

        /// <summary>
        /// The same triangles facing the other way: each triangle's last two corners swapped.
        /// </summary>
        internal static int[] FlipTriangles(IList<int> indices)
        {
            int[] flipped = indices.ToArray();
            for (int i = 0; i + 2 < flipped.Length; i += 3)
            {
                flipped[i + 1] = indices[i + 2];
                flipped[i + 2] = indices[i + 1];
            }
            return flipped;
        }
    }
}
