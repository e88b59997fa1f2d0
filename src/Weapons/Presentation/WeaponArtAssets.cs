/*
 * Loads embedded WAV clips for weapon effects and finds where on a held weapon its effects should
 * start. WeaponAudioSample only forwards to the shared embedded audio loader. WeaponEmission picks
 * the held weapon's instantiated object from VisEquipment: the left-hand instance for bows and the
 * right-hand one otherwise. Capture then picks a tip point from the weapon's mesh bounds and
 * stores it in the weapon's local space, so Point follows the weapon; with no weapon it holds the
 * actor's centre point instead. The static Renderers list is a scratch buffer that every Capture
 * call refills and empties.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class WeaponAudioSample
    {
        /// <summary>
        /// Adds no logic of its own; the resource and clip names go unchanged to
        /// EmbeddedAudioSample.
        /// </summary>
        internal static AudioClip LoadWavFromResource(
            string resourceName, string clipName)
        {
            return PRIRONOR.Visuals.EmbeddedAudioSample.LoadWavFromResource(
                resourceName, clipName);
        }
    }

    // Weapon emission source. The weapon transform and a local point on it are
    // captured once; Point reads the current world position, so effects stay
    // attached to the weapon while it moves.
    internal sealed class WeaponEmission
    {
        /// <summary>
        /// Harmony field accessors read VisEquipment's non-public item instance fields on each call
        /// to Root.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, GameObject> Right =
            HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, GameObject> Left =
            HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        /// <summary>
        /// Filled by GetComponentsInChildren inside Capture and cleared before Capture returns, so
        /// it holds nothing between calls.
        /// </summary>
        private static readonly System.Collections.Generic.List<Renderer> Renderers =
            new System.Collections.Generic.List<Renderer>(8);

        private readonly Transform _weapon;
        private readonly Vector3 _localPoint;
        /// <summary>
        /// Returned by Point when there is no weapon transform, or when Unity's null check treats
        /// it as destroyed.
        /// </summary>
        private readonly Vector3 _fallback;

        internal Vector3 Point =>
            _weapon != null ? _weapon.TransformPoint(_localPoint) : _fallback;

        /// <summary>
        /// Returns null when the actor is null, has no current weapon, the weapon has no shared
        /// data, or there is no VisEquipment.
        /// </summary>
        internal static GameObject Root(Humanoid actor)
        {
            ItemDrop.ItemData item = actor != null ? actor.GetCurrentWeapon() : null;
            VisEquipment visual = actor != null ? actor.GetVisEquipment() : null;
            if (item?.m_shared == null || visual == null) return null;
            return item.m_shared.m_skillType != Skills.SkillType.Bows
                ? Right(visual)
                : Left(visual);
        }

        private WeaponEmission(Transform weapon, Vector3 localPoint, Vector3 fallback)
        {
            _weapon = weapon; _localPoint = localPoint; _fallback = fallback;
        }

        // Uses the rendered bounds corner farthest from the weapon's origin,
        // pulled slightly towards its bounds centre, as the tip.
        internal static WeaponEmission Capture(Humanoid actor)
        {
            GameObject weapon = Root(actor);
            Vector3 fallback = actor != null ? actor.GetCenterPoint() : Vector3.zero;
            if (weapon == null)
                return new WeaponEmission(null, Vector3.zero, fallback);

            Vector3 origin = weapon.transform.position;
            Vector3 tip = origin;
            // Starting below zero means the first corner examined, whose squared distance is at
            // least 0, always becomes the tip.
            float farthest = -1f;
            weapon.GetComponentsInChildren(Renderers);
            for (int i = 0; i < Renderers.Count; i++)
            {
                Renderer renderer = Renderers[i];
                // Only mesh and skinned mesh renderers count, so particle, trail and line
                // renderers on the weapon never set the tip.
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                Bounds bounds = renderer.bounds;
                // Bits 0, 1 and 2 of the index choose the sign of the x, y and z extents; corner 5
                // (binary 101) is +x, -y, +z.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = bounds.center + new Vector3(
                        (corner & 1) == 0 ? -bounds.extents.x : bounds.extents.x,
                        (corner & 2) == 0 ? -bounds.extents.y : bounds.extents.y,
                        (corner & 4) == 0 ? -bounds.extents.z : bounds.extents.z);
                    float distance = (point - origin).sqrMagnitude;
                    // Squared distances are enough to compare; a tie keeps the earlier corner.
                    if (distance <= farthest) continue;
                    farthest = distance;
                    // Moves the point 20% of the way to the centre; a corner 1 m from the centre
                    // ends up 0.8 m from it.
                    tip = Vector3.Lerp(point, bounds.center, 0.2f);
                }
            }
            Renderers.Clear();
            // If no mesh renderer was found, the tip is still the weapon origin, so the local
            // point is zero and Point tracks the pivot.
            return new WeaponEmission(
                weapon.transform,
                weapon.transform.InverseTransformPoint(tip),
                fallback);
        }
    }

    internal sealed class WeaponBloodVisual : MonoBehaviour
    {
        internal static void Play(Humanoid carrier, float lifetime = 0.65f)
        {
        }
    }
}
