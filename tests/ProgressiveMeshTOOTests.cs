using System.Linq;
using UnityEngine;
using Xunit;

namespace MantisLODEditor
{
	// One class, so that its tests run one at a time: Camera.current and Screen.width are shared.
	public class ProgressiveMeshTOOTests {
		Mesh m_FilterMesh = Example.make_grid("Grid4", 4, 1), m_SkinnedMesh = Example.make_grid("Grid3", 3, 1);

		ProgressiveMeshTOO wake_scene (ProgressiveMesh progressive_mesh)
		{
			ProgressiveMeshTOO lod = Example.build_scene(progressive_mesh, m_FilterMesh, m_SkinnedMesh);
			lod.gameObject.SetActive(true);
			return lod;
		}

		static void look_from (ProgressiveMeshTOO lod, float distance)
		{
			Camera.current = new GameObject("Camera").AddComponent<Camera>();
			Camera.current.transform.position = new Vector3(0, 0, -distance);
			lod.gameObject.SendMessage("LateUpdate");
		}

		static MeshFilter filter_of (ProgressiveMeshTOO lod) { return lod.GetComponentsInChildren<MeshFilter>(true)[0]; }
		static SkinnedMeshRenderer skinned_of (ProgressiveMeshTOO lod) { return lod.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0]; }
		static Mesh lod_mesh (ProgressiveMesh progressive_mesh, int id, int lod) { return progressive_mesh.lod_meshes[progressive_mesh.uuids[id]][lod].mesh; }

		[Fact]
		public void waking_builds_the_lod_meshes ()
		{
			ProgressiveMesh progressive_mesh = Example.make_progressive_mesh(3, m_FilterMesh, m_SkinnedMesh);
			ProgressiveMeshTOO lod = wake_scene(progressive_mesh);

			Assert.Equal(new [] { 0, 2, 0, 2 }, lod.mesh_lod_range);
			Assert.Equal(2, progressive_mesh.lod_meshes.Count);
			Lod_Mesh [] lods = progressive_mesh.lod_meshes[progressive_mesh.uuids[0]];
			Assert.Equal(new [] { 96, 63, 30 }, lods.Select(l => l.triangle_count));
			Assert.Equal(new [] { 25, 18, 12 }, lods.Select(l => l.mesh.vertexCount));
			Assert.Equal(12, lods[2].mesh.normals.Length);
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

			lod.reset_all_parameters();
			lod.gameObject.SetActive(false);
			lod.gameObject.SetActive(true);
			Assert.Equal(new [] { 0, 2, 0, 2 }, lod.mesh_lod_range);
		}
	}
}
