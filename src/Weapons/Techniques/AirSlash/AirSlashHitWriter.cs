/*
 * Writes every field of a caller-owned HitData for one air-slash wave strike, so a reused instance
 * carries nothing over from an earlier hit; the result is an undodgeable, unblockable melee hit
 * that carries the Rending status hash.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.AirSlash
{
    internal static class AirSlashHitWriter
    {
        internal static void Fill(HitData hit, Player attacker, HitData.DamageTypes damage,
            short toolTier, Vector3 point, Vector3 direction)
        {
            hit.m_damage = damage;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_ranged = false;
            hit.m_ignorePVP = false;
            hit.m_toolTier = toolTier;
            hit.m_pushForce = 10f;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = 1f;
            hit.m_point = point;
            hit.m_dir = direction;
            hit.m_statusEffectHash = RendingEffect.Hash;
            hit.m_attacker = ZDOID.None;
            hit.m_skill = Skills.SkillType.Swords;
            hit.m_skillRaiseAmount = 1f;
            // Skill level feeds the Rending bleed payment: 100 total physical damage gives 8,
            // while 20 gives 1.6, which is raised to the floor of 3.
            hit.m_skillLevel = Mathf.Max(3f, damage.GetTotalPhysicalDamage() * 0.08f);
            hit.m_itemLevel = 0;
            hit.m_itemWorldLevel = 0;
            hit.m_hitType = HitData.HitType.Undefined;
            hit.m_healthReturn = 0f;
            hit.m_eitrAdd = 0f;
            hit.m_radius = 0f;
            hit.m_weakSpot = -1;
            hit.m_variant = 0;
            hit.m_hitCollider = null;
            hit.SetAttacker(attacker);
        }
    }
}
