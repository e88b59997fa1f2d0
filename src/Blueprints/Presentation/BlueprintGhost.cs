/*
 * Builds a translucent, shadowless preview of a construction plan by copying the meshes from each
 * placed prefab's renderers under one root object. Each piece gets a child posed from its
 * placement's position, rotation and scale. Each copied mesh sits under that child at its
 * renderer's pose relative to the prefab root. Skinned meshes are baked into new meshes that this
 * object owns, and Dispose destroys the root, those baked meshes and the three tint materials.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Construction;
using UnityEngine;

namespace PRIRONOR.Blueprints.Presentation
{
    internal sealed class BlueprintGhost : IDisposable
    {
        /// <summary>
        /// The three materials tint pieces by role, and _baked tracks the meshes created here so
        /// Dispose can free them.
        /// </summary>
        private readonly GameObject _root; private readonly Material _gold;private readonly Material _blue,_green; private readonly List<Mesh> _baked = new List<Mesh>();
        /// <summary>
        /// Renderers that are neither MeshRenderer nor SkinnedMeshRenderer, or that have no filter
        /// or mesh, are skipped. The matrix prefab.worldToLocal × renderer.localToWorld gives the
        /// renderer's pose relative to the prefab root, so it is rebuilt correctly under the piece
        /// object wherever the prefab asset sits. Tint order is AddedSupport first (blue), then
        /// IsBaseFloor (green), else gold, so support wins when both flags are set. Every submesh
        /// slot gets the same tint, with Math.Max keeping at least one slot.
        /// </summary>
        internal BlueprintGhost(ConstructionPlan plan) { _root = new GameObject("MT_BlueprintPreview");Shader shader=Shader.Find("Sprites/Default");_gold=new Material(shader){color=new Color(1f,.8f,.35f,.35f)};_blue=new Material(shader){color=new Color(.35f,.85f,1f,.42f)};_green=new Material(shader){color=new Color(.2f,.95f,.45f,.55f)}; for (int i = 0; i < plan.Pieces.Count; i++) { ConstructionPiecePlacement placement = plan.Pieces[i]; GameObject root = new GameObject("PreviewPiece"); root.transform.SetParent(_root.transform, false); root.transform.SetPositionAndRotation(placement.Position, placement.Rotation); root.transform.localScale = placement.Scale; Renderer[] renderers = placement.Prefab.GetComponentsInChildren<Renderer>(true); for (int r = 0; r < renderers.Length; r++) { Mesh mesh = null; Matrix4x4 local; if (renderers[r] is MeshRenderer) { MeshFilter filter = renderers[r].GetComponent<MeshFilter>(); if (filter != null) mesh = filter.sharedMesh; } else if (renderers[r] is SkinnedMeshRenderer skinned) { mesh = new Mesh(); skinned.BakeMesh(mesh); _baked.Add(mesh); } if (mesh == null) continue; GameObject child = new GameObject("PreviewMesh"); child.transform.SetParent(root.transform, false); local = placement.Prefab.transform.worldToLocalMatrix * renderers[r].transform.localToWorldMatrix; child.transform.localPosition = local.GetColumn(3); child.transform.localRotation = local.rotation; child.transform.localScale = local.lossyScale; child.AddComponent<MeshFilter>().sharedMesh = mesh; MeshRenderer view = child.AddComponent<MeshRenderer>(); Material[] materials = new Material[Math.Max(1, mesh.subMeshCount)];Material preview=placement.AddedSupport?_blue:placement.IsBaseFloor?_green:_gold;for(int m=0;m<materials.Length;m++)materials[m]=preview; view.sharedMaterials = materials; view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; view.receiveShadows = false; } } }
        /// <summary>
        /// Only baked meshes are destroyed, because meshes taken from a MeshFilter are the prefab's
        /// shared assets.
        /// </summary>
        public void Dispose() { if (_root != null) UnityEngine.Object.Destroy(_root); for (int i = 0; i < _baked.Count; i++) UnityEngine.Object.Destroy(_baked[i]); _baked.Clear();if(_gold!=null)UnityEngine.Object.Destroy(_gold);if(_blue!=null)UnityEngine.Object.Destroy(_blue);if(_green!=null)UnityEngine.Object.Destroy(_green); }
    }
}
