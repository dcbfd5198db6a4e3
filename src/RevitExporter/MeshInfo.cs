namespace RevitExporter
{
	/// <summary>
	/// Mesh data as a surface's Geometry buffer takes it: three floats per position and normal,
	/// two per uv, three indices per triangle.
	/// </summary>
	public class MeshInfo
	{
		public int numberOfVertices;
		public float[] vertices;
		public float[] normals;
		public float[] uvs;
		public int[] indices;
	}
}
