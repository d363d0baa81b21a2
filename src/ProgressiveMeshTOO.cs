/*
 * Swaps each child mesh of a GameObject for a lower-detail copy as it gets smaller on screen,
 * using precomputed triangle data held in a ProgressiveMesh. On enable, get_all_meshes gathers
 * every child MeshFilter and SkinnedMeshRenderer, keys each mesh by a shape signature, and builds
 * one reduced Mesh per LOD from the flat triangles array. Each LateUpdate while visible, CheckLOD
 * estimates the screen ratio from the main camera and assigns the matching LOD mesh. Filters and
 * skinned renderers share one slot numbering, filters first, across mesh_uuids, shared_meshes and
 * the assignment loops. On disable or destroy, clean_all restores the original meshes and drops
 * the generated ones so the next enable rebuilds them.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace MantisLODEditor
{
	public class ProgressiveMeshTOO : MonoBehaviour {
		public bool m_RecalculateNormals = true;
		public ProgressiveMesh progressiveMesh;
		/// <summary>
		/// Multiplies the screen ratio before it is capped at 1, so values above 1 keep higher
		/// detail out to greater distances.
		/// </summary>
		public float m_RatioScale = 1.0f;
		/// <summary>
		/// Distance term added to the denominator of the per-renderer ratio; larger values make the
		/// ratio fall off more slowly with depth.
		/// </summary>
		public float m_RatioDistBase = 5.0f;
		/// <summary>
		/// The LOD last applied, or -1 when none has been applied since initialization, which
		/// forces the next CheckLOD to assign meshes.
		/// </summary>
		public int m_CurrentLod = -1;
		/// <summary>
		/// When true, CheckLOD skips its distance and field-of-view early-out once, then clears
		/// this flag.
		/// </summary>
		public bool m_ForceRefresh = false;
		/// <summary>
		/// Two ints per mesh: the lowest and highest LOD index that mesh may use. CheckLOD clamps
		/// the wanted LOD into this pair.
		/// </summary>
		public int [] mesh_lod_range;
		MeshFilter [] allFilters;
		SkinnedMeshRenderer [] allRenderers;
		Mesh [] shared_meshes;
		string [] mesh_uuids;
		Renderer [] allBasicRenderers;
		bool m_Initialized = false;
		bool m_WarnedNoMatchingMesh = false;
		float m_PrevDistToCamSquarred = 0.0f;
		float m_PrevInvFovTan = 0.0f;

		void Awake () {
			get_all_meshes();
		}

		/// <summary>
		/// Returns the largest ratio over all child renderers, scaled by screen width. Example:
		/// fieldOfView 60, aspect 16:9 gives CamH about 0.513; with base 5 and depth minus extent
		/// of 10, the ratio is 5/(5.13+5), about 0.49. At 1920 pixels wide and scale 1, the result
		/// stays about 0.49.
		/// </summary>
		float GetQuickScreenRatio(Camera Cam)
		{
			float CamH = 0.5f * Mathf.Tan(0.5f * Cam.fieldOfView * Mathf.Deg2Rad) * Cam.aspect;

			float QuickScreenRatio = 0.0f;
			for(int i = 0; i < allBasicRenderers.Length; ++i)
			{
				Renderer CurrRenderer = allBasicRenderers[i];

				float meshSize = CurrRenderer.bounds.extents.magnitude;
				float meshDepth = Vector3.Dot(CurrRenderer.bounds.center - Cam.transform.position, Cam.transform.forward);
				// Subtracting the bounds extent measures from the near side of the bounds, and the
				// 0.1 floor keeps the denominator positive when the camera is inside or past them.
				// At zero depth the ratio approaches 1.
				float currentRatio = m_RatioDistBase / (CamH * Mathf.Max(0.1f, meshDepth - meshSize) + m_RatioDistBase);

				if (currentRatio > QuickScreenRatio)
					QuickScreenRatio = currentRatio;
			}

			// Normalizes to a 1920-pixel-wide screen, so narrower screens get a smaller ratio and
			// coarser LODs.
			return Mathf.Min(1.0f, (QuickScreenRatio * m_RatioScale) * Screen.width / 1920.0f);
		}

	
		/// <summary>
		/// Returns true if at least one child renderer is visible, so LOD updates stop when the
		/// whole object is off screen.
		/// </summary>
		bool IsVisible()
		{
			for (int i = 0; i < allBasicRenderers.Length; ++i)
				if (allBasicRenderers[i].isVisible)
					return true;
			return false;
		}

		/// <summary>
		/// Runs after all Update calls, so camera movement earlier in the same frame is included.
		/// </summary>
		void LateUpdate ()
		{
			// The LOD follows the main camera.
			if (IsVisible() && Camera.main != null)
			{
				CheckLOD();
			}

		}
	
		/// <summary>
		/// Picks a LOD from the main camera and assigns the matching generated mesh to each child.
		/// It expects get_all_meshes to have run first.
		/// </summary>
		void CheckLOD()
		{
			Camera Cam = Camera.main;

			float distSq = (transform.position - Cam.transform.position).sqrMagnitude;
			// The stored distance starts at 0, so the first call divides by zero. The result is
			// infinity, or NaN if the distance is also 0, and either value fails the checks below,
			// so the LOD is computed.
			float ratioDistSq = distSq / m_PrevDistToCamSquarred;
			float invFovTan = 1.0f / Mathf.Tan(Cam.fieldOfView * 0.5f * Mathf.Deg2Rad);

			// Skips work while the squared distance stays within about 5% of the last computed one
			// in either direction, the inverse tangent of half the field of view moves by less
			// than 1, and no refresh is forced.
			if (ratioDistSq < 1.05f * 1.05f && ratioDistSq > 1.0f / (1.05f * 1.05f) && Mathf.Abs(invFovTan - m_PrevInvFovTan) < 1.0f && m_ForceRefresh == false)
				return;

			m_PrevDistToCamSquarred = distSq;
			m_PrevInvFovTan = invFovTan;
			m_ForceRefresh = false;


			int maxLod = progressiveMesh.triangles[0];
			// Maps a high ratio to a low LOD index. Example with 10 LODs: a ratio of 0.49 gives
			// (int)(0.51*10) = 5; a ratio of 0 gives 10, capped to 9; a ratio of 1 gives 0.
			int lod = Mathf.Min(maxLod - 1, (int)((1.0f - GetQuickScreenRatio(Cam)) * maxLod));

			if (m_CurrentLod == lod)
				return;

			// One counter walks mesh_uuids across both loops. Filters occupy the first slots and
			// skinned renderers follow, matching the order used in get_all_meshes.
			int i = 0;	
			foreach (var filter in allFilters)
			{
				var meshId = mesh_uuids[i++];
				int id = Array.IndexOf(progressiveMesh.uuids, meshId);
				// Empty slots hold null and are skipped without a warning. The warning is logged
				// once per component, not once per mesh.
				if (id != -1)
				{
					if (progressiveMesh.lod_meshes != null)
					{
						if (progressiveMesh.lod_meshes.ContainsKey(meshId))
						{
							int valid_lod = Mathf.Clamp(lod, mesh_lod_range[id*2], mesh_lod_range[id*2 + 1]);
							Lod_Mesh lodMesh = progressiveMesh.lod_meshes[meshId][valid_lod];
							filter.sharedMesh = lodMesh.mesh;

						}
					}
				} else if (meshId != null && !m_WarnedNoMatchingMesh)
				{
					m_WarnedNoMatchingMesh = true;
					Debug.LogWarningFormat ("{0} doesn't have a matching Mesh for the selected progressive mesh\n", name);
				}
			}
			// Same lookup for skinned renderers, continuing the slot counter from the filter loop.
			foreach (var renderer in allRenderers)
			{
				var meshId = mesh_uuids[i++];
				int id = Array.IndexOf(progressiveMesh.uuids, meshId);
				if (id != -1)
				{
					if (progressiveMesh.lod_meshes != null)
					{
						if (progressiveMesh.lod_meshes.ContainsKey(meshId))
						{
							int valid_lod = Mathf.Clamp(lod, mesh_lod_range[id*2], mesh_lod_range[id*2 + 1]);
							Lod_Mesh lodMesh = progressiveMesh.lod_meshes[meshId][valid_lod];
							renderer.sharedMesh = lodMesh.mesh;
						}
					}
				} else if (meshId != null && !m_WarnedNoMatchingMesh)
				{
					m_WarnedNoMatchingMesh = true;
					Debug.LogWarningFormat ("{0} doesn't have a matching SkinMesh for the selected progressive mesh\n", name);
				}
			}
			m_CurrentLod = lod;
		}
		/// <summary>
		/// The flat triangles array is laid out as: LOD count, then per LOD a mesh count, per mesh
		/// a material count, per material a triangle index count followed by that many indices.
		/// Returns null when the triple is not found.
		/// </summary>
		int [] get_triangles_from_progressive_mesh(int lod0, int mesh0, int mat0)
		{
			// Walks the array linearly, skipping each index block that does not match, so lookups
			// later in the array read more headers first.
			int data_position = 0;

			//LOD total count
			int lod_total = progressiveMesh.triangles[data_position++];

			for (int lod = 0; lod < lod_total; ++lod)
			{
				//mesh count
				int mesh_count = progressiveMesh.triangles[data_position++];

				for (int mesh = 0; mesh < mesh_count; ++mesh)
				{
					//matrial count
					int mat_count = progressiveMesh.triangles[data_position++];

					for (int mat = 0; mat < mat_count; ++mat)
					{
						//triangle count
						int triangle_count = progressiveMesh.triangles[data_position++];

						if (lod == lod0 && mesh == mesh0 && mat == mat0)
						{
							int[] triangles = new int[triangle_count];
							Array.Copy(progressiveMesh.triangles, data_position, triangles, 0, triangle_count);
							return triangles;
						}

						data_position += triangle_count;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// The mesh's position in progressiveMesh.uuids is its mesh number in the flat array. Each
		/// submesh gets the index list stored for that LOD, mesh and material. Meshes whose key is
		/// not listed are left unchanged.
		/// </summary>
		void set_triangles(Mesh mesh, string uuid, int lod)
		{
			int id = Array.IndexOf(progressiveMesh.uuids, uuid);
			if (id != -1)
			{
				for (int i = 0; i < mesh.subMeshCount; ++i)
				{
					int [] triangles = get_triangles_from_progressive_mesh(lod, id, i);
					mesh.SetTriangles(triangles, i);
				}
			}
		}

		/// <summary>
		/// Keeps only the vertices the triangles reference, renumbered in first-use order across
		/// all submeshes, and remaps the indices to match. Example: triangles 5,2,5,7 give 5→0,
		/// 2→1, 7→2. Attributes that were empty on the source stay unset.
		/// </summary>
		void shrink_mesh(Mesh mesh)
		{
			Vector3 [] src_v = mesh.vertices;
			Vector3 [] dst_v = null;
			if (null != src_v && src_v.Length > 0) {
				dst_v = new Vector3[src_v.Length];
			}

			BoneWeight [] src_bw = mesh.boneWeights;
			BoneWeight [] dst_bw = null;
			if (null != src_bw && src_bw.Length > 0) {
				dst_bw = new BoneWeight[src_bw.Length];
			}

			Color [] src_c = mesh.colors;
			Color [] dst_c = null;
			if (null != src_c && src_c.Length > 0) {
				dst_c = new Color[src_c.Length];
			}

			Color32 [] src_c32 = mesh.colors32;
			Color32 [] dst_c32 = null;
			if (null != src_c32 && src_c32.Length > 0) {
				dst_c32 = new Color32[src_c32.Length];
			}

			Vector4 [] src_t = mesh.tangents;
			Vector4 [] dst_t = null;
			if (null != src_t && src_t.Length > 0) {
				dst_t = new Vector4[src_t.Length];
			}

			Vector3 [] src_n = mesh.normals;
			Vector3 [] dst_n = null;
			if (null != src_n && src_n.Length > 0) {
				dst_n = new Vector3[src_n.Length];
			}

			Vector2 [] src_uv0 = mesh.uv;
			Vector2 [] dst_uv0 = null;
			if (null != src_uv0 && src_uv0.Length > 0) {
				dst_uv0 = new Vector2[src_uv0.Length];
			}

			Vector2 [] src_uv1 = mesh.uv2;
			Vector2 [] dst_uv1 = null;
			if (null != src_uv1 && src_uv1.Length > 0) {
				dst_uv1 = new Vector2[src_uv1.Length];
			}

			int [][] triangles = new int[mesh.subMeshCount][];
			for (int i = 0; i < mesh.subMeshCount; ++i) {
				triangles [i] = mesh.GetTriangles (i);
			}

			// Maps each old vertex index to its new compact index. It also counts how many
			// vertices survive, which is the final value of index.
			var indices = new Dictionary<int, int>(); 
			int index = 0;
			for (int i = 0; i < mesh.subMeshCount; ++i) {
				var _tris = mesh.GetTriangles (i);
				for (int j = 0; j < _tris.Length; j += 3) {
					if (!indices.ContainsKey (_tris [j])) {
						if (dst_v != null) {
							dst_v [index] = src_v [_tris [j]];
						}
						if (dst_bw != null) {
							dst_bw [index] = src_bw [_tris [j]];
						}
						if (dst_c != null) {
							dst_c [index] = src_c [_tris [j]];
						}
						if (dst_c32 != null) {
							dst_c32 [index] = src_c32 [_tris [j]];
						}
						if (dst_t != null) {
							dst_t [index] = src_t [_tris [j]];
						}
						if (dst_n != null) {
							dst_n [index] = src_n [_tris [j]];
						}
						if (dst_uv0 != null) {
							dst_uv0 [index] = src_uv0 [_tris [j]];
						}
						if (dst_uv1 != null) {
							dst_uv1 [index] = src_uv1 [_tris [j]];
						}

						indices.Add (_tris [j], index);
						index++;
					}

					if (!indices.ContainsKey (_tris [j + 1])) {
						if (dst_v != null) {
							dst_v [index] = src_v [_tris [j + 1]];
						}
						if (dst_bw != null) {
							dst_bw [index] = src_bw [_tris [j + 1]];
						}
						if (dst_c != null) {
							dst_c [index] = src_c [_tris [j + 1]];
						}
						if (dst_c32 != null) {
							dst_c32 [index] = src_c32 [_tris [j + 1]];
						}
						if (dst_t != null) {
							dst_t [index] = src_t [_tris [j + 1]];
						}
						if (dst_n != null) {
							dst_n [index] = src_n [_tris [j + 1]];
						}
						if (dst_uv0 != null) {
							dst_uv0 [index] = src_uv0 [_tris [j + 1]];
						}
						if (dst_uv1 != null) {
							dst_uv1 [index] = src_uv1 [_tris [j + 1]];
						}

						indices.Add (_tris [j + 1], index);
						index++;
					}

					if (!indices.ContainsKey (_tris [j + 2])) {
						if (dst_v != null) {
							dst_v [index] = src_v [_tris [j + 2]];
						}
						if (dst_bw != null) {
							dst_bw [index] = src_bw [_tris [j + 2]];
						}
						if (dst_c != null) {
							dst_c [index] = src_c [_tris [j + 2]];
						}
						if (dst_c32 != null) {
							dst_c32 [index] = src_c32 [_tris [j + 2]];
						}
						if (dst_t != null) {
							dst_t [index] = src_t [_tris [j + 2]];
						}
						if (dst_n != null) {
							dst_n [index] = src_n [_tris [j + 2]];
						}
						if (dst_uv0 != null) {
							dst_uv0 [index] = src_uv0 [_tris [j + 2]];
						}
						if (dst_uv1 != null) {
							dst_uv1 [index] = src_uv1 [_tris [j + 2]];
						}

						indices.Add (_tris [j + 2], index);
						index++;
					}
				}
			}

			// The compacted arrays are assigned after Clear, so they replace the original
			// attributes rather than being checked against the larger old vertex count.
			mesh.Clear(false);

			if (null != dst_v) {
				Vector3 [] v = new Vector3[index];
				Array.Copy (dst_v, v, index);
				mesh.vertices = v;
			}
			if (null != dst_bw) {
				BoneWeight [] bw = new BoneWeight[index];
				Array.Copy (dst_bw, bw, index);
				mesh.boneWeights = bw;
			}
			if (null != dst_c) {
				Color [] c = new Color[index];
				Array.Copy (dst_c, c, index);
				mesh.colors = c;
			}
			if (null != dst_c32) {
				Color32 [] c32 = new Color32[index];
				Array.Copy (dst_c32, c32, index);
				mesh.colors32 = c32;
			}
			if (null != dst_t) {
				Vector4 [] t = new Vector4[index];
				Array.Copy (dst_t, t, index);
				mesh.tangents = t;
			}
			if (null != dst_n) {
				Vector3 [] n = new Vector3[index];
				Array.Copy (dst_n, n, index);
				mesh.normals = n;
			}
			if (null != dst_uv0) {
				Vector2 [] uv0 = new Vector2[index];
				Array.Copy (dst_uv0, uv0, index);
				mesh.uv = uv0;
			}
			if (null != dst_uv1) {
				Vector2 [] uv1 = new Vector2[index];
				Array.Copy (dst_uv1, uv1, index);
				mesh.uv2 = uv1;
			}

			// Clear resets the submesh layout, so the count is restored before the remapped index
			// lists are set.
			mesh.subMeshCount = triangles.Length;
			for (int i = 0; i < mesh.subMeshCount; ++i) {
				int[] indices_ = new int[triangles [i].Length];
				for (int j = 0; j < indices_.Length; j += 3) {
					indices_[j] = indices[triangles [i] [j]];
					indices_[j + 1] = indices[triangles [i] [j + 1]];
					indices_[j + 2] = indices[triangles [i] [j + 2]];
				}
				mesh.SetTriangles (indices_, i);
			}

			// Bounds are recomputed here only together with normals.
			if (m_RecalculateNormals)
			{
				mesh.RecalculateNormals();
				mesh.RecalculateBounds();
			}
		}

		/// <summary>
		/// Builds a key from the name, vertex count, submesh count and each submesh's index count,
		/// for example "Rock_120_2_300_60". Meshes matching on all of these share a key.
		/// </summary>
		string get_uuid_from_mesh(Mesh mesh)
		{
			string uuid = mesh.name + "_" + mesh.vertexCount + "_" + mesh.subMeshCount;
			for (int i = 0; i < mesh.subMeshCount; ++i) {
				uuid += "_" + mesh.GetIndexCount(i);
			}
			return uuid;
		}

		/// <summary>
		/// Gives every mesh the full range from LOD 0 to the last LOD. The mesh count is read from
		/// the flat array's second entry, which is the mesh count of the first LOD.
		/// </summary>
		void create_default_mesh_lod_range()
		{
			int maxLod = progressiveMesh.triangles[0];
			int meshTotalCount = progressiveMesh.triangles[1];
			mesh_lod_range = new int[meshTotalCount * 2];
			for (int i = 0; i < meshTotalCount; ++i)
			{
				mesh_lod_range[i*2] = 0;
				mesh_lod_range[i*2 + 1] = maxLod - 1;
			}
		}

		/// <summary>
		/// Does nothing once initialized. Child components are gathered only when both arrays are
		/// null, which clean_all restores.
		/// </summary>
		void get_all_meshes () {
			if (!m_Initialized)
			{
				int LOD_COUNT = progressiveMesh.triangles[0];

				if (mesh_lod_range == null || mesh_lod_range.Length == 0)
				{
					create_default_mesh_lod_range();
				}

				if (allFilters == null && allRenderers == null)
				{
					allFilters = GetComponentsInChildren<MeshFilter>(true);
					allRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
				}

				int meshCount = allFilters.Length + allRenderers.Length;
				if (meshCount > 0)
				{
					shared_meshes = new Mesh[meshCount];
					mesh_uuids = new string[meshCount];

					int i = 0;
					// Slots for filters without a mesh still advance the counter, so slot numbers
					// stay aligned with CheckLOD and clean_all.
					foreach (var filter in allFilters)
					{
						if (filter.sharedMesh == null)
						{
							i++;
							continue;
						}
						string uuid = get_uuid_from_mesh(filter.sharedMesh);
						mesh_uuids[i] = uuid;
						shared_meshes[i] = filter.sharedMesh;
						if (progressiveMesh.lod_meshes == null)
						{
							progressiveMesh.lod_meshes = new Dictionary<string, Lod_Mesh[]>();
						}
						// LOD meshes are built once per key and stored on progressiveMesh, so
						// later meshes with the same key reuse the existing set.
						if (!progressiveMesh.lod_meshes.ContainsKey(uuid))
						{
							if (Array.IndexOf(progressiveMesh.uuids, uuid) != -1)
							{
								Lod_Mesh [] lodMeshs = new Lod_Mesh[LOD_COUNT];
								for (int lod = 0; lod < LOD_COUNT; ++lod)
								{
									lodMeshs[lod] = new Lod_Mesh();
									lodMeshs[lod].mesh = Instantiate(filter.sharedMesh);
									set_triangles(lodMeshs[lod].mesh, uuid, lod);
									// Blend shape data is stored per vertex, so vertex compaction
									// is skipped for meshes that have blend shapes.
									if (lodMeshs[lod].mesh.blendShapeCount == 0)
									{
										shrink_mesh(lodMeshs[lod].mesh);
									}
									lodMeshs[lod].mesh.Optimize();
									// Stores the index count of the result, which is three entries
									// per triangle.
									lodMeshs[lod].triangle_count = lodMeshs[lod].mesh.triangles.Length;
								}
								progressiveMesh.lod_meshes.Add(uuid, lodMeshs);
							}
						}

						i++;
					}
					foreach (var renderer in allRenderers)
					{
						if (renderer.sharedMesh == null)
						{
							i++;
							continue;
						}
						string uuid = get_uuid_from_mesh(renderer.sharedMesh);
						mesh_uuids[i] = uuid;
						shared_meshes[i] = renderer.sharedMesh;
						if (progressiveMesh.lod_meshes == null)
						{
							progressiveMesh.lod_meshes = new Dictionary<string, Lod_Mesh[]>();
						}
						if (!progressiveMesh.lod_meshes.ContainsKey(uuid))
						{
							if (Array.IndexOf(progressiveMesh.uuids, uuid) != -1)
							{
								Lod_Mesh [] lodMeshs = new Lod_Mesh[LOD_COUNT];
								for (int lod = 0; lod < LOD_COUNT; ++lod)
								{
									lodMeshs[lod] = new Lod_Mesh();
									lodMeshs[lod].mesh = Instantiate(renderer.sharedMesh);
									set_triangles(lodMeshs[lod].mesh, uuid, lod);
									if (lodMeshs[lod].mesh.blendShapeCount == 0)
									{
										shrink_mesh(lodMeshs[lod].mesh);
									}
									lodMeshs[lod].mesh.Optimize();
									lodMeshs[lod].triangle_count = lodMeshs[lod].mesh.triangles.Length;
								}
								progressiveMesh.lod_meshes.Add(uuid, lodMeshs);
							}
						}
						i++;
					}
				}
				allBasicRenderers = GetComponentsInChildren<Renderer>(true);
				// Resetting these makes the next CheckLOD bypass its early-out and assign meshes.
				m_CurrentLod = -1;
				m_PrevDistToCamSquarred = 0.0f;
				m_Initialized = true;
			}
		}

		/// <summary>
		/// Clearing the range makes the next initialization rebuild the default full range.
		/// </summary>
		public void reset_all_parameters()
		{
			mesh_lod_range = null;
		}

		/// <summary>
		/// Puts the original shared meshes back on every child and drops the generated LOD meshes,
		/// so the next initialization rebuilds them. Slots that held no mesh restore null.
		/// </summary>
		void clean_all()
		{
			if (m_Initialized)
			{
				if (allFilters.Length + allRenderers.Length > 0)
				{
					int i = 0;
					foreach (var filter in allFilters)
					{
						filter.sharedMesh = shared_meshes[i++];
					}
					foreach (var renderer in allRenderers)
					{
						renderer.sharedMesh = shared_meshes[i++];
					}
				}

				shared_meshes = null;
				allBasicRenderers = null;
				allFilters = null;
				allRenderers = null;
				progressiveMesh.lod_meshes = null;

				m_Initialized = false;
			}
		}

		/// <summary>
		/// On first activation, get_all_meshes runs from both Awake and here, and the m_Initialized
		/// guard makes the second call do nothing. After a disable, this call rebuilds everything.
		/// </summary>
		void OnEnable ()
		{
			Awake();
		}

		void OnDisable ()
		{
			clean_all();
		}

		void OnDestroy ()
		{
			clean_all();
		}
		
	}
}
