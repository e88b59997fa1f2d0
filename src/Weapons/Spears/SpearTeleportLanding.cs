/*
 * Picks a standing spot next to a spear's impact point for a teleport. Find rejects impacts that
 * are out of range, non-finite or in areas that are not ready, then sizes a capsule from the
 * player's collider. It probes eight directions around the impact, starting from the side facing
 * the player. Each probe raycasts for flat, static ground above the water line. The first spot
 * where the player capsule fits and both the player and the impact have a clear line to it is
 * accepted.
 */
using PRIRONOR.Weapons.GameAccess;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    internal static class SpearTeleportLanding
    {
        /// <summary>
        /// Occupied adds the character layers, so a landing spot overlapping another creature is
        /// rejected while the ground rays ignore characters.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private static readonly int Occupied = Solid | LayerMask.GetMask("character", "character_net");

        internal static bool Finite(Vector3 p)
        {
            return SpearTeleportState.Finite(p.x) && SpearTeleportState.Finite(p.y) && SpearTeleportState.Finite(p.z);
        }

        internal static bool Find(Player player, Vector3 impact, float range, out Vector3 destination)
        {
            destination = default;
            if (!Finite(impact) || ZNetScene.instance == null || ZoneSystem.instance == null || !ZNetScene.instance.IsAreaReady(impact)
                || (impact - player.transform.position).sqrMagnitude > range * range)
            {
                return false;
            }

            CapsuleCollider collider = SwordFields.Collider(player);
            // Only a Y-axis capsule is handled, since the fit test below builds a vertical
            // capsule.
            if (collider == null || collider.direction != 1)
            {
                return false;
            }

            Vector3 scale = collider.transform.lossyScale;
            // The radius uses the larger horizontal scale, half is at least the radius, and axis
            // is the distance from the capsule centre to each end sphere's centre. Example: radius
            // 0.5 and half 1 give an axis of 0.5 up and down.
            float radius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float half = Mathf.Max(radius, collider.height * Mathf.Abs(scale.y) * 0.5f);
            Vector3 center = collider.transform.TransformPoint(collider.center) - player.transform.position;
            Vector3 axis = Vector3.up * (half - radius);
            // This is the horizontal direction from the impact back toward the player. When the
            // player is almost straight above or below the impact, it falls back to world forward.
            Vector3 away = Vector3.ProjectOnPlane(player.transform.position - impact, Vector3.up).normalized;
            if (away.sqrMagnitude < 0.01f)
            {
                away = Vector3.forward;
            }

            for (int step = 0; step < 8; ++step)
            {
                Vector3 direction = Quaternion.AngleAxis(step * 45f, Vector3.up) * away;
                // Each ray starts 1.5 above a point radius + 0.65 out from the impact and reaches
                // 4 down, so it finds ground from 1.5 above to 2.5 below the impact. Hits on
                // rigidbodies and slopes with a normal y under 0.7 are skipped.
                if (!Physics.Raycast(impact + direction * (radius + 0.65f) + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, Solid,
                    QueryTriggerInteraction.Ignore) || hit.rigidbody != null || hit.normal.y < 0.7f)
                {
                    continue;
                }

                // Lifted 0.08 so the capsule test does not touch the ground it stands on.
                Vector3 candidate = hit.point + Vector3.up * 0.08f;
                if (!Finite(candidate) || candidate.y <= ZoneSystem.instance.m_waterLevel + 0.1f
                    || (candidate - player.transform.position).sqrMagnitude > range * range || !ZNetScene.instance.IsAreaReady(candidate))
                {
                    continue;
                }

                Vector3 offset = candidate + center;
                // The capsule must be free, the player's centre must see the spot, and the impact,
                // nudged slightly toward the player, must see a point 0.5 above it. Any blocker
                // moves the search on to the next direction.
                if (Physics.CheckCapsule(offset + axis, offset - axis, radius, Occupied, QueryTriggerInteraction.Ignore)
                    || Physics.Linecast(player.GetCenterPoint(), offset, Solid, QueryTriggerInteraction.Ignore)
                    || Physics.Linecast(impact + away * 0.08f, candidate + Vector3.up * 0.5f, Solid, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                destination = candidate;
                return true;
            }

            return false;
        }
    }
}
