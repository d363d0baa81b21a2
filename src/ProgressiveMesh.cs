using System.Collections.Generic;
using UnityEngine;

namespace MantisLODEditor
{
	/// <summary>
	/// A progressive mesh asset, which several components may share. triangles is the flat layout
	/// that ProgressiveMeshTOO reads, uuids the keys of its meshes, and lod_meshes the LOD meshes
	/// built from it, by key.
	/// </summary>
	public class ProgressiveMesh : ScriptableObject {
		public int [] triangles;
		public string [] uuids;
		public Dictionary<string, Lod_Mesh []> lod_meshes;
	}

	public class Lod_Mesh {
		public Mesh mesh;
		public int triangle_count;
	}
}
