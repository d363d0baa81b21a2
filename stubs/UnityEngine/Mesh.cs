// A stand-in for the engine, not the engine: a mesh's channels and index lists kept in memory,
// with only the members that the component, the example and the tests call.
using System.Linq;

namespace UnityEngine
{
	public class Mesh : Object {
		// An unset channel reads as an empty array, as in the engine.
		public Vector3 [] vertices { get; set; } = new Vector3[0];
		public Vector3 [] normals { get; set; } = new Vector3[0];
		public Vector4 [] tangents { get; set; } = new Vector4[0];
		public Vector2 [] uv { get; set; } = new Vector2[0];
		public Vector2 [] uv2 { get; set; } = new Vector2[0];
		public Color [] colors { get; set; } = new Color[0];
		public Color32 [] colors32 { get; set; } = new Color32[0];
		public BoneWeight [] boneWeights { get; set; } = new BoneWeight[0];
		public int blendShapeCount { get; set; }
		public Bounds bounds { get; set; }
		int [][] m_SubMeshes = { new int[0] };

		public int vertexCount { get { return vertices.Length; } }
		public int [] triangles { get { return m_SubMeshes.SelectMany(t => t).ToArray(); } }

		public int subMeshCount
		{
			get { return m_SubMeshes.Length; }
			set
			{
				var sub_meshes = new int[value][];
				for (int i = 0; i < value; ++i)
					sub_meshes[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : new int[0];
				m_SubMeshes = sub_meshes;
			}
		}

		public int [] GetTriangles (int submesh) { return (int[])m_SubMeshes[submesh].Clone(); }
		public uint GetIndexCount (int submesh) { return (uint)m_SubMeshes[submesh].Length; }

		// Each write replaces the array of lists, so a clone shares nothing that changes.
		public void SetTriangles (int [] triangles, int submesh)
		{
			m_SubMeshes = (int[][])m_SubMeshes.Clone();
			m_SubMeshes[submesh] = (int[])triangles.Clone();
		}

		public void Clear (bool keepVertexLayout = true)
		{
			vertices = new Vector3[0];
			normals = new Vector3[0];
			tangents = new Vector4[0];
			uv = new Vector2[0];
			uv2 = new Vector2[0];
			colors = new Color[0];
			colors32 = new Color32[0];
			boneWeights = new BoneWeight[0];
			m_SubMeshes = new int [][] { new int[0] };
		}

		public void RecalculateBounds ()
		{
			Vector3 min = vertices.DefaultIfEmpty().Aggregate(Vector3.Min), max = vertices.DefaultIfEmpty().Aggregate(Vector3.Max);
			bounds = new Bounds { center = (min + max) * 0.5f, extents = (max - min) * 0.5f };
		}

		// Each vertex's normal is the sum of the faces around it, weighted by their area.
		public void RecalculateNormals ()
		{
			var sums = new Vector3[vertices.Length];
			int [] t = triangles;
			for (int i = 0; i < t.Length; i += 3)
			{
				Vector3 face = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
				for (int k = 0; k < 3; ++k)
					sums[t[i + k]] += face;
			}
			normals = sums.Select(n => n.normalized).ToArray();
		}

		// The engine only reorders the data for the GPU here, so the stand-in leaves the mesh as it is.
		public void Optimize () {}
	}
}
