/*
 * Thrusts four spear lines in a fan from the player's chest. Each line sends a wall-thrust effect
 * and damages every hostile character close to it with no obstacle in the way. Each hit carries a
 * quarter of the art's damage and push and the art's hit marker. The coroutine does all its work
 * in one frame and then ends.
 */
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    sealed class SpearWallFanForm : WeaponArtForm
    {
        internal override IEnumerator Execute(WeaponArtExecution execution)
        {
            Vector3 forward = execution.Player.GetLookDir().normalized;
            // The axis is perpendicular to the look direction and world right, which is straight
            // up for a level look, so the fan spreads sideways. A look along world right gives a
            // zero cross product and falls back to up.
            Vector3 across = Vector3.Cross(forward, Vector3.right);
            if (across.sqrMagnitude < .01f) across = Vector3.up;
            across.Normalize();
            // Thrusts stop as soon as the execution becomes invalid.
            for (int index = 0; index < 4 && execution.ValidNow; index++)
            {
                Vector3 direction = Quaternion.AngleAxis(SpearWallRules.Angle(index), across) * forward;
                // End can be shorter than Range, and that measured length is used for both the
                // effect and the hit test.
                Vector3 end = execution.End(execution.Chest, direction, execution.Range);
                WeaponArtVfxRpc.Send(WeaponArtVfxRpc.Shape.WallThrust, execution.Chest, direction, (end - execution.Chest).magnitude);
                List<Character> targets = SwordQuery.All;
                Vector3 measured = end - execution.Chest;
                for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
                {
                    Character target = targets[targetIndex];
                    if (!WeaponArtExecution.Hostile(execution.Player, target)) continue;
                    Vector3 center = target.GetCenterPoint();
                    float along = Vector3.Dot(center - execution.Chest, direction);
                    // The nearest point on the thrust segment comes from clamping the projection
                    // to its length. InThrust then decides the hit using the 0.45 width and the
                    // target's radius.
                    Vector3 nearest = execution.Chest + direction * Mathf.Clamp(along, 0f, measured.magnitude);
                        if (!EchoHitRules.InThrust(along, (center - nearest).sqrMagnitude, measured.magnitude, .45f, target.GetRadius()) ||
                            Physics.Linecast(execution.Chest, center, WeaponArtExecution.Obstacles, QueryTriggerInteraction.Ignore)) continue;
                    HitData.DamageTypes damage = execution.Damage.Clone();
                    // A target struck by two thrusts of the fan takes half the art's damage in
                    // total.
                    damage.Modify(SpearWallRules.Share);
                    HitData hit = new HitData
                    {
                        m_damage = damage,
                        m_point = center,
                        m_dir = direction,
                        m_skill = execution.Def.Skill,
                        m_pushForce = execution.Def.Push * SpearWallRules.Share,
                        m_staggerMultiplier = execution.Def.Stagger,
                        m_blockable = true,
                        m_dodgeable = true,
                        m_statusEffectHash = WeaponArtRuntime.HitMarker
                    };
                    hit.SetAttacker(execution.Player);
                    BasicAttackClassification.MarkDerived(hit, execution.Player.GetPlayerID());
                    target.Damage(hit);
                }
            }
            yield break;
        }
    }
    static class SpearWallRules
    {
        internal const string Id = "spear_wall";
        internal const int Rank = 5;
        internal const int Echoes = 4;
        internal const float Cost = 12f;
        internal const float Damage = 1.4f;
        internal const float Range = 6f;
        internal const float Width = .45f;
        /// <summary>
        /// Indexes 0 to 3 give -30, -15, 15 and 30 degrees, so no thrust runs along the centre
        /// line.
        /// </summary>
        internal static float Angle(int index) { return index < 2 ? -30f + index * 15f : 15f + (index - 2) * 15f; }
        internal static float Share { get { return .25f; } }
    }
}
