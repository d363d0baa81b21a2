using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MantisLODEditor
{
	/// <summary>
	/// Does the engine's part: builds a scene of two small grid meshes under a ProgressiveMeshTOO,
	/// wakes it, and prints the LOD and each mesh's counts for every camera distance given.
	/// </summary>
	public static class Example {
		public static void Main (string [] args)
		{
			Mesh filter_mesh = make_grid("Grid4", 4, 1), skinned_mesh = make_grid("Grid3", 3, 1);
			ProgressiveMeshTOO lod = build_scene(make_progressive_mesh(3, filter_mesh, skinned_mesh), filter_mesh, skinned_mesh);
			lod.gameObject.SetActive(true);
			Camera.main = new GameObject("Camera").AddComponent<Camera>();
			foreach (var arg in args)
			{
				float distance = float.Parse(arg, CultureInfo.InvariantCulture);
				Camera.main.transform.position = new Vector3(0, 0, -distance);
				lod.gameObject.SendMessage("LateUpdate");
				Console.WriteLine("distance {0}: LOD {1}; {2}", distance, lod.m_CurrentLod, counts(lod));
			}
			lod.gameObject.SetActive(false);
			Console.WriteLine("deactivated: {0}", counts(lod));
		}

		static string counts (ProgressiveMeshTOO lod)
		{
			var meshes = lod.GetComponentsInChildren<MeshFilter>(true).Select(filter => filter.sharedMesh)
				.Concat(lod.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(renderer => renderer.sharedMesh));
			return string.Join("; ", meshes.Select(mesh => string.Format("{0}: {1} triangles, {2} vertices", mesh.name, mesh.triangles.Length / 3, mesh.vertexCount)));
		}

		/// <summary>
		/// A flat grid of cells by cells squares around the origin, its rows split evenly into
		/// sub-meshes.
		/// </summary>
		public static Mesh make_grid (string name, int cells, int sub_mesh_count)
		{
			var mesh = new Mesh { name = name, subMeshCount = sub_mesh_count };
			var vertices = new List<Vector3>();
			for (int y = 0; y <= cells; ++y)
				for (int x = 0; x <= cells; ++x)
					vertices.Add(new Vector3(x - cells * 0.5f, y - cells * 0.5f, 0));
			mesh.vertices = vertices.ToArray();
			var sub_meshes = Enumerable.Range(0, sub_mesh_count).Select(i => new List<int>()).ToArray();
			for (int y = 0; y < cells; ++y)
			{
				for (int x = 0; x < cells; ++x)
				{
					int a = y * (cells + 1) + x;
					sub_meshes[y * sub_mesh_count / cells].AddRange(new [] { a, a + cells + 1, a + 1, a + 1, a + cells + 1, a + cells + 2 });
				}
			}
			for (int i = 0; i < sub_mesh_count; ++i)
				mesh.SetTriangles(sub_meshes[i].ToArray(), i);
			mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>
		/// A progressive mesh of lod_count LODs for the meshes: LOD 0 keeps all the triangles of
		/// each sub-mesh, and each LOD after it fewer.
		/// </summary>
		public static ProgressiveMesh make_progressive_mesh (int lod_count, params Mesh [] meshes)
		{
			var triangles = new List<int> { lod_count };
			for (int lod = 0; lod < lod_count; ++lod)
			{
				triangles.Add(meshes.Length);
				foreach (var mesh in meshes)
				{
					triangles.Add(mesh.subMeshCount);
					for (int i = 0; i < mesh.subMeshCount; ++i)
					{
						int [] sub_mesh = mesh.GetTriangles(i);
						int kept = sub_mesh.Length / 3 * (lod_count - lod) / lod_count * 3;
						triangles.Add(kept);
						triangles.AddRange(sub_mesh.Take(kept));
					}
				}
			}
			var progressive_mesh = ScriptableObject.CreateInstance<ProgressiveMesh>();
			progressive_mesh.triangles = triangles.ToArray();
			// The key that the component finds a mesh by: name, vertex count, sub-mesh count, index counts.
			progressive_mesh.uuids = meshes.Select(mesh => mesh.name + "_" + mesh.vertexCount + "_" + mesh.subMeshCount
				+ string.Concat(Enumerable.Range(0, mesh.subMeshCount).Select(i => "_" + mesh.GetIndexCount(i)))).ToArray();
			return progressive_mesh;
		}

		/// <summary>
		/// An inactive parent holding ProgressiveMeshTOO, with one child that has a MeshFilter and a
		/// MeshRenderer and one that has a SkinnedMeshRenderer. Activating the parent wakes it.
		/// </summary>
		public static ProgressiveMeshTOO build_scene (ProgressiveMesh progressive_mesh, Mesh filter_mesh, Mesh skinned_mesh)
		{
			var parent = new GameObject("Parent");
			parent.SetActive(false);
			var filter = new GameObject("Filter");
			filter.transform.parent = parent.transform;
			filter.AddComponent<MeshFilter>().sharedMesh = filter_mesh;
			filter.AddComponent<MeshRenderer>();
			var skinned = new GameObject("Skinned");
			skinned.transform.parent = parent.transform;
			skinned.AddComponent<SkinnedMeshRenderer>().sharedMesh = skinned_mesh;
			var lod = parent.AddComponent<ProgressiveMeshTOO>();
			lod.progressiveMesh = progressive_mesh;
			return lod;
		}
	}
}
