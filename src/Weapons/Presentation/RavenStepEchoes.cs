/*
 * Shows two frozen violet ghost snapshots of a player's skinned body. The constructor takes up to
 * 16 enabled skinned renderers and gives each one mesh, shared by a part in both roots. Capture
 * bakes the current pose into those meshes and places the parts in the actor's local frame. Show
 * puts the roots at the given feet positions, Fade tints the one shared material, and Dispose
 * destroys everything once.
 */
using System;
using UnityEngine;
using PRIRONOR.Visuals;

namespace PRIRONOR.Weapons.Presentation {
	internal sealed class RavenStepEchoes : IDisposable {
		private const int MaximumParts = 16;
		private readonly Player _actor;
		private readonly Transform _origin;
		private readonly GameObject[] _roots = new GameObject[2];
		private readonly Mesh[] _meshes = new Mesh[MaximumParts];
		private readonly MeshFilter[][] _filters = new MeshFilter[2][];
		private readonly SkinnedMeshRenderer[] _sources = new SkinnedMeshRenderer[MaximumParts];
		/// <summary>
		/// The part's material array is sized to this count, so Capture hides a part whose source
		/// no longer matches it.
		/// </summary>
		private readonly int[] _subMeshCounts = new int[MaximumParts];
		private Material _material;
		private static readonly Color Violet = new Color(.72f, .42f, 1f);
		private int _count;
		private bool _captured, _disposed;

		internal RavenStepEchoes(Player actor, Transform parent) {
			_actor = actor;
			_origin = actor != null ? actor.transform : null;
			// Without an actor or parent nothing is built, _count stays 0, and every later call
			// has no effect.
			if (_origin == null || parent == null)
				return;
			_material = SwordVisualResources.Counted(GhostSilhouette.Create(Violet));
			if (_material == null)
				return;
			_roots[0] = CreateRoot(parent, 0);
			_roots[1] = CreateRoot(parent, 1);
			var renderers = new System.Collections.Generic.List<SkinnedMeshRenderer>(MaximumParts);
			actor.GetComponentsInChildren(false, renderers);
			for (int index = 0; index < renderers.Count && _count < MaximumParts; index++) {
				SkinnedMeshRenderer source = renderers[index];
				if (source == null || !source.enabled || source.sharedMesh == null || source.name == "MT_AuraCopia")
					continue;
				_sources[_count] = source;
				_subMeshCounts[_count] = source.sharedMesh.subMeshCount;
				// Because both roots share this mesh, one bake updates both echoes.
				_meshes[_count] = new Mesh { name = "MT_RavenStepEchoPose" };
				_filters[0][_count] = CreatePart(_roots[0].transform, _meshes[_count], _subMeshCounts[_count]);
				_filters[1][_count] = CreatePart(_roots[1].transform, _meshes[_count], _subMeshCounts[_count]);
				_count++;
			}
			// Echoes stay hidden until Capture and Show run.
			Clear();
		}

		private GameObject CreateRoot(Transform parent, int index) {
			var root = new GameObject(index == 0 ? "MT_RavenStepEchoA" : "MT_RavenStepEchoB");
			root.transform.SetParent(parent, false);
			root.transform.localPosition = Vector3.zero;
			root.transform.localRotation = Quaternion.identity;
			root.transform.localScale = Vector3.one;
			_filters[index] = new MeshFilter[MaximumParts];
			return root;
		}

		private MeshFilter CreatePart(Transform root, Mesh mesh, int subMeshCount) {
			var part = new GameObject("Part");
			part.transform.SetParent(root, false);
			var filter = part.AddComponent<MeshFilter>();
			filter.sharedMesh = mesh;
			var renderer = part.AddComponent<MeshRenderer>();
			var materials = new Material[subMeshCount];
			for (int index = 0; index < materials.Length; index++) materials[index] = _material;
			renderer.sharedMaterials = materials;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			return filter;
		}

		internal void Capture() {
			_captured = false;
			if (_disposed || _count == 0 || _origin == null) return;
			for (int index = 0; index < _count; index++) {
				SkinnedMeshRenderer source = _sources[index];
				if (source == null || !source.enabled || source.sharedMesh == null || source.sharedMesh.subMeshCount != _subMeshCounts[index]) {
					_filters[0][index].gameObject.SetActive(false);
					_filters[1][index].gameObject.SetActive(false);
					continue;
				}
				// Bakes with the renderer's scale applied, which is why the part scale is reset to
				// one below.
				source.BakeMesh(_meshes[index], true);
				_meshes[index].RecalculateBounds();
				for (int root = 0; root < 2; root++) {
					Transform part = _filters[root][index].transform;
					// Stores the offset in the actor's local frame; for example, a part 1 m to the
					// actor's right stays 1 m to the right of each root.
					part.localPosition = Quaternion.Inverse(_origin.rotation) * (source.transform.position - _origin.position);
					part.localRotation = Quaternion.Inverse(_origin.rotation) * source.transform.rotation;
					part.localScale = Vector3.one;
					_filters[root][index].gameObject.SetActive(true);
				}
				// Becomes true once at least one part is baked; otherwise Show does nothing.
				_captured = true;
			}
		}

		internal void Show(Vector3 firstFeet, Vector3 secondFeet, Quaternion facing) {
			if (_disposed || !_captured) return;
			_roots[0].transform.SetPositionAndRotation(firstFeet, facing);
			_roots[1].transform.SetPositionAndRotation(secondFeet, facing);
			_roots[0].SetActive(true);
			_roots[1].SetActive(true);
		}

		internal void Fade(float alpha) {
			if (_disposed || _material == null) return;
			if (alpha <= 0) { Clear(); return; }
			Color tint = Violet;
			// Maps alpha 0..1 onto 0..0.35; for example, .5 gives .175.
			tint.a = Mathf.Clamp01(alpha) * .35f;
			GhostSilhouette.SetTint(_material, tint);
		}

		internal void Clear() {
			for (int index = 0; index < _roots.Length; index++)
				if (_roots[index] != null) _roots[index].SetActive(false);
		}

		public void Dispose() {
			// A second call returns at once.
			if (_disposed) return;
			_disposed = true;
			Clear();
			for (int index = 0; index < _roots.Length; index++)
				if (_roots[index] != null) UnityEngine.Object.Destroy(_roots[index]);
			for (int index = 0; index < _meshes.Length; index++)
				if (_meshes[index] != null) UnityEngine.Object.Destroy(_meshes[index]);
			if (_material != null) UnityEngine.Object.Destroy(_material);
			_material = null;
		}
	}
}
