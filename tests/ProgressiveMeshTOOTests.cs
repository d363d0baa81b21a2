/*
 * Tests ProgressiveMeshTOO on scenes made from Example's grids and progressive meshes, woken by
 * activating their parent, with a fresh main camera placed on the -z axis before LateUpdate is
 * sent by hand. They check the LOD meshes that waking writes into the shared ProgressiveMesh, and
 * which mesh each renderer gets for a distance, a screen width and a per-mesh range. They also
 * check the band that keeps small moves from switching, the visibility and camera rules, restoring
 * and rebuilding on disable and enable, and how vertices and channels are renumbered. Built meshes
 * are found through lod_meshes by the keys in uuids and compared by reference.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace MantisLODEditor
{
	// One class, so that its tests run one at a time: Camera.main and Screen.width are shared.
	public class ProgressiveMeshTOOTests {
		/// <summary>
		/// xUnit builds a new instance of the class for each test, so every test gets its own
		/// source grids: Grid4 has 25 vertices and 32 triangles, Grid3 16 vertices and 18
		/// triangles.
		/// </summary>
		Mesh m_FilterMesh = Example.make_grid("Grid4", 4, 1), m_SkinnedMesh = Example.make_grid("Grid3", 3, 1);

		ProgressiveMeshTOO wake_scene (ProgressiveMesh progressive_mesh)
		{
			ProgressiveMeshTOO lod = Example.build_scene(progressive_mesh, m_FilterMesh, m_SkinnedMesh);
			lod.gameObject.SetActive(true);
			return lod;
		}

		/// <summary>
		/// Each call makes a new camera looking along +z at the grids at the origin; nothing else
		/// calls LateUpdate here, so it is sent by hand.
		/// </summary>
		static void look_from (ProgressiveMeshTOO lod, float distance)
		{
			Camera.main = new GameObject("Camera").AddComponent<Camera>();
			Camera.main.transform.position = new Vector3(0, 0, -distance);
			lod.gameObject.SendMessage("LateUpdate");
		}

		static MeshFilter filter_of (ProgressiveMeshTOO lod) { return lod.GetComponentsInChildren<MeshFilter>(true)[0]; }
		static SkinnedMeshRenderer skinned_of (ProgressiveMeshTOO lod) { return lod.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0]; }
		/// <summary>
		/// Finds a mesh's LODs by its key; Grid4 has the key Grid4_25_1_96, which is its name, 25
		/// vertices, one sub-mesh and 96 indices.
		/// </summary>
		static Mesh lod_mesh (ProgressiveMesh progressive_mesh, int id, int lod) { return progressive_mesh.lod_meshes[progressive_mesh.uuids[id]][lod].mesh; }
		/// <summary>
		/// Compares positions rather than indices, because a built LOD mesh renumbers its vertices,
		/// as the ten-vertex test shows.
		/// </summary>
		static Vector3 [] corners (Mesh mesh, int sub_mesh) { return mesh.GetTriangles(sub_mesh).Select(i => mesh.vertices[i]).ToArray(); }

		[Fact]
		public void waking_builds_the_lod_meshes ()
		{
			ProgressiveMesh progressive_mesh = Example.make_progressive_mesh(3, m_FilterMesh, m_SkinnedMesh);
			ProgressiveMeshTOO lod = wake_scene(progressive_mesh);

			// Two pairs of lowest and highest LOD, one pair per mesh, defaulting to 0 and
			// lod_count - 1.
			Assert.Equal(new [] { 0, 2, 0, 2 }, lod.mesh_lod_range);
			Assert.Equal(2, progressive_mesh.lod_meshes.Count);
			Lod_Mesh [] lods = progressive_mesh.lod_meshes[progressive_mesh.uuids[0]];
			// These are index counts. Of 32 triangles the LODs keep 32, 32 * 2 / 3 = 21 and 32 / 3
			// = 10, each times 3. LOD 2's ten triangles cover row 0 and the first cell of row 1,
			// which use 12 of the 25 vertices.
			Assert.Equal(new [] { 96, 63, 30 }, lods.Select(l => l.triangle_count));
			Assert.Equal(new [] { 25, 18, 12 }, lods.Select(l => l.mesh.vertexCount));
			// The source grid has no normals, yet the built mesh has one for each kept vertex.
			Assert.Equal(12, lods[2].mesh.normals.Length);
			// Waking builds the LOD meshes but swaps nothing; the renderer keeps its own mesh
			// until LateUpdate.
			Assert.Same(m_FilterMesh, filter_of(lod).sharedMesh);
		}

		[Fact]
		public void late_update_switches_the_lod_with_the_camera ()
		{
			ProgressiveMesh progressive_mesh = Example.make_progressive_mesh(3, m_FilterMesh, m_SkinnedMesh);
			ProgressiveMeshTOO lod = wake_scene(progressive_mesh);

			look_from(lod, 40);
			Assert.Equal(2, lod.m_CurrentLod);
			Assert.Same(lod_mesh(progressive_mesh, 0, 2), filter_of(lod).sharedMesh);
			Assert.Same(lod_mesh(progressive_mesh, 1, 2), skinned_of(lod).sharedMesh);
			look_from(lod, 2);
			Assert.Equal(0, lod.m_CurrentLod);
			Assert.Same(lod_mesh(progressive_mesh, 0, 0), filter_of(lod).sharedMesh);
		}

		[Fact]
		public void disabling_restores_the_meshes_and_enabling_builds_again ()
		{
			ProgressiveMesh progressive_mesh = Example.make_progressive_mesh(3, m_FilterMesh, m_SkinnedMesh);
			ProgressiveMeshTOO lod = wake_scene(progressive_mesh);
			look_from(lod, 40);

			// Disabling puts each original mesh back and drops the shared lod_meshes, so enabling
			// again must build them afresh.
			lod.gameObject.SetActive(false);
			Assert.Same(m_FilterMesh, filter_of(lod).sharedMesh);
			Assert.Same(m_SkinnedMesh, skinned_of(lod).sharedMesh);
			Assert.Null(progressive_mesh.lod_meshes);

			lod.gameObject.SetActive(true);
			look_from(lod, 40);
			Assert.Same(lod_mesh(progressive_mesh, 0, 2), filter_of(lod).sharedMesh);
			Assert.Same(lod_mesh(progressive_mesh, 1, 2), skinned_of(lod).sharedMesh);
		}

		[Fact]
		public void reset_all_parameters_gives_default_ranges_at_the_next_initialisation ()
		{
			ProgressiveMeshTOO lod = wake_scene(Example.make_progressive_mesh(3, m_FilterMesh, m_SkinnedMesh));
			lod.mesh_lod_range = new [] { 1, 1, 1, 1 };

			// The reset shows only at the next initialisation, which the disable and enable here
			// bring about.
			lod.reset_all_parameters();
			lod.gameObject.SetActive(false);
			lod.gameObject.SetActive(true);
			Assert.Equal(new [] { 0, 2, 0, 2 }, lod.mesh_lod_range);
		}

		[Fact]
		public void the_screen_ratio_gives_the_lod ()
		{
			// Grids of 16 cells: a camera at their center is 8√2 inside their bounds, far enough that
			// the gap needs its floor. 10 + 8√2 leaves a gap of 10 in front of them.
			Mesh [] meshes = { Example.make_grid("Big", 16, 1), Example.make_grid("Other big", 16, 1) };
			ProgressiveMeshTOO lod = Example.build_scene(Example.make_progressive_mesh(5, meshes), meshes[0], meshes[1]);
			lod.gameObject.SetActive(true);

			look_from(lod, 0);
			Assert.Equal(0, lod.m_CurrentLod);
			look_from(lod, 21.313708f);
			Assert.Equal(2, lod.m_CurrentLod);
			// A wider screen at the same distance gives LOD 0. The camera has not moved, so the
			// change is picked up only when the refresh is forced.
			Screen.width = 3840;
			lod.m_ForceRefresh = true;
			// Screen.width is static and shared by every test, so it is set back even if
			// LateUpdate throws.
			try { lod.gameObject.SendMessage("LateUpdate"); } finally { Screen.width = 1920; }
			Assert.Equal(0, lod.m_CurrentLod);
		}

		[Fact]
		public void each_mesh_clamps_the_lod_to_its_own_range ()
		{
			ProgressiveMesh progressive_mesh = Example.make_progressive_mesh(3, m_FilterMesh, m_SkinnedMesh);
			ProgressiveMeshTOO lod = wake_scene(progressive_mesh);
			// Mesh 0 is held to LOD 0 and mesh 1 to LOD 2, while the component's own LOD at
			// distance 10 is 1.
			lod.mesh_lod_range = new [] { 0, 0, 2, 2 };

			look_from(lod, 10);
			Assert.Equal(1, lod.m_CurrentLod);
			Assert.Same(lod_mesh(progressive_mesh, 0, 0), filter_of(lod).sharedMesh);
			Assert.Same(lod_mesh(progressive_mesh, 1, 2), skinned_of(lod).sharedMesh);
		}

		[Fact]
		public void small_moves_keep_the_lod_until_forced_and_nothing_changes_unseen ()
		{
			ProgressiveMeshTOO lod = wake_scene(Example.make_progressive_mesh(3, m_FilterMesh, m_SkinnedMesh));

			// 22 gives LOD 1 and 22.88 would give 2, but a move of 4% is inside the band.
			look_from(lod, 22);
			look_from(lod, 22.88f);
			Assert.Equal(1, lod.m_CurrentLod);
			// Forcing ignores the band once, gives LOD 2 at 22.88 and then clears the flag.
			lod.m_ForceRefresh = true;
			lod.gameObject.SendMessage("LateUpdate");
			Assert.Equal(2, lod.m_CurrentLod);
			Assert.False(lod.m_ForceRefresh);

			// While no renderer is visible, a move to 2, which would give LOD 0, leaves LOD 2.
			Renderer [] renderers = lod.GetComponentsInChildren<Renderer>(true);
			foreach (var renderer in renderers)
				renderer.isVisible = false;
			look_from(lod, 2);
			Assert.Equal(2, lod.m_CurrentLod);
			foreach (var renderer in renderers)
				renderer.isVisible = true;
			// Without a main camera LateUpdate keeps the LOD and must not throw.
			Camera.main = null;
			lod.gameObject.SendMessage("LateUpdate");
			Assert.Equal(2, lod.m_CurrentLod);
		}

		[Fact]
		public void each_sub_mesh_of_each_lod_takes_its_own_triangles_by_mesh_index ()
		{
			// Rows go to sub-mesh y * 2 / cells, so Split4 puts rows 0 and 1 in sub-mesh 0 and
			// rows 2 and 3 in sub-mesh 1, 8 triangles each, and LOD 1 keeps 8 * 2 / 3 = 5 of each.
			Mesh [] meshes = { Example.make_grid("Split4", 4, 2), Example.make_grid("Split3", 3, 2) };
			ProgressiveMesh progressive_mesh = Example.make_progressive_mesh(3, meshes);
			Example.build_scene(progressive_mesh, meshes[0], meshes[1]).gameObject.SetActive(true);

			// Each LOD keeps the first triangles of each sub-mesh, as Example.make_progressive_mesh writes them.
			for (int id = 0; id < 2; ++id)
				for (int lod = 0; lod < 3; ++lod)
					for (int sub_mesh = 0; sub_mesh < 2; ++sub_mesh)
					{
						Vector3 [] source = corners(meshes[id], sub_mesh);
						Assert.Equal(source.Take(source.Length / 3 * (3 - lod) / 3 * 3), corners(lod_mesh(progressive_mesh, id, lod), sub_mesh));
					}
		}

		/// <summary>
		/// Every channel's x, r or bone index holds the vertex's index, so after renumbering each
		/// value shows which source vertex it came from; vertices 0, 1, 3, 4, 6 and 8 are used by
		/// no triangle.
		/// </summary>
		static Mesh ten_vertices (string name)
		{
			var mesh = new Mesh { name = name };
			float [] x = Enumerable.Range(0, 10).Select(i => (float)i).ToArray();
			mesh.vertices = x.Select(i => new Vector3(i, 0, 0)).ToArray();
			mesh.normals = x.Select(i => new Vector3(i, 1, 0)).ToArray();
			mesh.tangents = x.Select(i => new Vector4 { x = i }).ToArray();
			mesh.uv = x.Select(i => new Vector2 { x = i }).ToArray();
			mesh.colors = x.Select(i => new Color { r = i }).ToArray();
			mesh.colors32 = x.Select(i => new Color32 { r = (byte)i }).ToArray();
			mesh.boneWeights = x.Select(i => new BoneWeight { boneIndex0 = (int)i }).ToArray();
			mesh.SetTriangles(new [] { 5, 7, 9, 7, 9, 2 }, 0);
			return mesh;
		}

		[Fact]
		public void dropping_unused_vertices_keeps_each_channel_with_its_vertex ()
		{
			Mesh shrunk = ten_vertices("Shrunk"), blended = ten_vertices("Blended");
			blended.blendShapeCount = 1;
			// A single LOD keeps all six indices. Blended has a blend shape, and the last
			// assertion expects it to keep all ten vertices.
			ProgressiveMesh progressive_mesh = Example.make_progressive_mesh(1, shrunk, blended);
			ProgressiveMeshTOO lod = Example.build_scene(progressive_mesh, shrunk, blended);
			// With the flag off, the test expects the normals to be copied like the other channels
			// rather than recomputed.
			lod.m_RecalculateNormals = false;
			lod.gameObject.SetActive(true);

			Mesh built = lod_mesh(progressive_mesh, 0, 0);
			float [] kept = { 5, 7, 9, 2 };
			// Vertices are renumbered in order of first use, so 5, 7, 9 and 2 become 0, 1, 2 and
			// 3.
			Assert.Equal(new [] { 0, 1, 2, 1, 2, 3 }, built.triangles);
			Assert.Equal(kept, built.vertices.Select(v => v.x));
			Assert.Equal(kept, built.normals.Select(n => n.x));
			Assert.Equal(kept, built.tangents.Select(t => t.x));
			Assert.Equal(kept, built.uv.Select(uv => uv.x));
			Assert.Equal(kept, built.colors.Select(c => c.r));
			Assert.Equal(kept, built.colors32.Select(c => (float)c.r));
			Assert.Equal(kept, built.boneWeights.Select(w => (float)w.boneIndex0));
			// A channel that is empty in the source stays empty.
			Assert.Empty(built.uv2);
			Assert.Equal(10, lod_mesh(progressive_mesh, 1, 0).vertexCount);
		}

		[Fact]
		public void a_mesh_without_a_key_is_left_and_warned_once_and_a_missing_mesh_is_skipped ()
		{
			ProgressiveMesh progressive_mesh = Example.make_progressive_mesh(3, m_FilterMesh, m_SkinnedMesh);
			// The same grid under another name, so its key Renamed_25_1_96 matches none of the
			// uuids.
			Mesh renamed = Example.make_grid("Renamed", 4, 1);
			ProgressiveMeshTOO unmatched = Example.build_scene(progressive_mesh, renamed, m_SkinnedMesh);
			ProgressiveMeshTOO missing = Example.build_scene(progressive_mesh, null, m_SkinnedMesh);
			unmatched.gameObject.SetActive(true);
			missing.gameObject.SetActive(true);

			// The Debug here writes warnings to the console, so capturing Console.Out lets them be
			// counted; the finally block restores the console even if a call throws.
			TextWriter console = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// The order 40, 2, 40 changes the LOD on each step, so each step meets both meshes
				// again.
				foreach (float distance in new [] { 40, 2, 40 })
				{
					look_from(unmatched, distance);
					look_from(missing, distance);
				}
			}
			finally { Console.SetOut(console); }
			// Exactly one warning across all six calls of both components.
			Assert.Single(Regex.Matches(output.ToString(), "doesn't have a matching"));
			Assert.Same(renamed, filter_of(unmatched).sharedMesh);
			Assert.Null(filter_of(missing).sharedMesh);
			// The skinned child next to the missing mesh still switches.
			Assert.Same(lod_mesh(progressive_mesh, 1, 2), skinned_of(missing).sharedMesh);
		}

		[Fact]
		public void components_sharing_a_progressive_mesh_share_its_lod_meshes ()
		{
			ProgressiveMesh progressive_mesh = Example.make_progressive_mesh(3, m_FilterMesh, m_SkinnedMesh);
			wake_scene(progressive_mesh);
			Lod_Mesh [] built = progressive_mesh.lod_meshes[progressive_mesh.uuids[0]];
			ProgressiveMeshTOO second = wake_scene(progressive_mesh);

			look_from(second, 40);
			// The second component finds the arrays already in the shared asset and uses them
			// rather than building its own.
			Assert.Same(built, progressive_mesh.lod_meshes[progressive_mesh.uuids[0]]);
			Assert.Same(built[2].mesh, filter_of(second).sharedMesh);
		}
	}
}
