/*
 * Leaves fading ghost copies of a character's skinned meshes along a path. SpawnTrail bakes three
 * snapshots between the start and end points. Each snapshot is a holder GameObject with child
 * MeshRenderers that use tinted ghost materials. The StepAfterimage on each holder fades its tint
 * over 0.35 s, then destroys the holder, and OnDestroy frees the baked meshes and materials. A
 * static count of live holders refuses a new trail that would push it past 9.
 */
using System.Collections.Generic;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Touki.Step
{
    public sealed class StepAfterimage : MonoBehaviour
    {
        private const float FadeDuration = 0.35f;
        private const int MaxActiveGhosts = 9;
        /// <summary>
        /// Incremented once per spawned holder, decremented in OnDestroy and floored at 0.
        /// </summary>
        private static int _activeGhostCount;
        private Material[] _materials;
        private float _age;
        private Color _baseColor;

        public static void SpawnTrail(Player player, Vector3 startPos, Vector3 endPos, Color trailColor) => SpawnTrail((Character)player, startPos, endPos, trailColor);

        public static void SpawnTrail(Character player, Vector3 startPos, Vector3 endPos, Color trailColor)
        {
            // A trail always adds three ghosts, so it is refused when fewer than three slots
            // remain. With 7 live ghosts, 7 + 3 = 10 > 9.
            if (player == null || _activeGhostCount + 3 > MaxActiveGhosts) return;
            var renderers = player.GetComponentsInChildren<SkinnedMeshRenderer>();
            if (renderers == null || renderers.Length == 0) return;
            for (var i = 0; i < 3; i++)
            {
                // t runs 0, 1/3, 2/3, so ghosts sit at the start and at one and two thirds of the
                // way, and none at endPos. The alpha factor runs 1, 2/3, 1/3. With a base alpha of
                // 0.24 that gives 0.24, 0.16 and 0.08.
                var t = i / 3f;
                var pos = Vector3.Lerp(startPos, endPos, t);
                var color = trailColor * new Color(1f, 1f, 1f, 1f - i / 3f);
                SpawnSingle(renderers, player.transform, pos, color);
            }
        }

        private static void SpawnSingle(SkinnedMeshRenderer[] renderers, Transform root, Vector3 pos, Color color)
        {
            var holder = new GameObject("MT_StepGhost");
            // The holder copies the root's rotation and each child is placed in the root's local
            // space, so the snapshot repeats the pose as seen from the character, moved to pos.
            holder.transform.SetPositionAndRotation(pos, root.rotation);
            var ghost = holder.AddComponent<StepAfterimage>();
            ghost._baseColor = color;
            var mats = new List<Material>();

            foreach (var smr in renderers)
            {
                if (smr == null) continue;
                // Renderers named MT_AuraCopia are left out, as are renderers without a mesh,
                // disabled renderers and inactive ones.
                if (smr.name == "MT_AuraCopia") continue;
                if (smr.sharedMesh == null) continue;
                if (!smr.enabled || !smr.gameObject.activeInHierarchy) continue;

                var mesh = new Mesh();
                // BakeMesh captures the current skinned pose into a new mesh that this ghost owns
                // and frees in OnDestroy.
                smr.BakeMesh(mesh);
                var child = new GameObject(smr.name);
                child.transform.SetParent(holder.transform, false);
                child.transform.localPosition = root.InverseTransformPoint(smr.transform.position);
                child.transform.localRotation = Quaternion.Inverse(root.rotation) * smr.transform.rotation;
                child.transform.localScale = Vector3.one;

                var mf = child.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                var mr = child.AddComponent<MeshRenderer>();
                var material = Visuals.GhostMaterials.Create(color);
                // When no material can be made, the child and its mesh are discarded and that
                // renderer is skipped.
                if (material == null)
                {
                    Object.Destroy(mesh);
                    Object.Destroy(child);
                    continue;
                }
                mr.sharedMaterial = material;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mats.Add(material);
            }
            // The counter rises even when every renderer was skipped and the holder has no
            // children.
            ghost._materials = mats.ToArray();
            _activeGhostCount++;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // t is the fraction of FadeDuration used so far. After 0.14 s, t = 0.4 and alpha =
            // 0.6, which scales only the base alpha, for example 0.24 to 0.144.
            var t = _age / FadeDuration;
            if (t >= 1f)
            {
                Object.Destroy(gameObject);
                return;
            }

            var alpha = Mathf.Clamp01(1f - t);
            var color = _baseColor * new Color(1f, 1f, 1f, alpha);
            if (_materials != null)
                for (var i = 0; i < _materials.Length; i++)
                    Visuals.GhostMaterials.SetTint(_materials[i], color);
        }

        private void OnDestroy()
        {
            // Floored at zero, so an extra destroy cannot drive the count negative and block
            // future trails.
            _activeGhostCount = Mathf.Max(0, _activeGhostCount - 1);
            if (_materials != null)
                for (var i = 0; i < _materials.Length; i++)
                    if (_materials[i] != null) Destroy(_materials[i]);
            // Baked meshes are reached through the child MeshFilters because the holder keeps no
            // list of them.
            foreach (var filter in GetComponentsInChildren<MeshFilter>())
                if (filter != null && filter.sharedMesh != null) Destroy(filter.sharedMesh);
        }
    }
}
