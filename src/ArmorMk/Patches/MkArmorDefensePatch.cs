/*
 * Adjusts a hit taken by the armor session's own living player before the Mk shield step sees it.
 * Dash invulnerability, or fall protection against a fall hit, removes the hit's damage and
 * returns at once. Such a hit then reaches neither the damage time stamp nor the shield.
 * Otherwise, with a variant worn and damage above zero, the hit time is stored and the body
 * support's factors scale physical and elemental damage. Hits on other characters go straight to
 * the shield.
 */
using PRIRONOR.ArmorMk.Defense;
using PRIRONOR.ArmorMk.Kernel;
using PRIRONOR.ArmorMk.Public;
using PRIRONOR.ArmorMk.Runtime;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Patches
{
    /// <summary>
    /// The armor's personal hit defense: the dash's invulnerability, fall protection after an
    /// ejection, the body support's damage factors while the armor is worn, then the Mk shield.
    /// </summary>
    internal static class MkArmorDefensePatch
    {
        internal static void ResolveDefense(Character __instance, HitData hit)
        {
            ArmorMkSession session = ArmorMkPlugin.Current?.Session;
            if (hit != null && session != null && session.Player == __instance && !session.Player.IsDead())
            {
                if (Time.time < session.InvulnerableUntil ||
                    session.FallProtected && hit.m_hitType == HitData.HitType.Fall)
                {
                    hit.m_damage.Modify(0f);
                    return;
                }
                if (session.Variant != null && hit.GetTotalDamage() > 0f)
                {
                    session.LastDamageAt = Time.time;
                    IMkBodySupport body = MkBodySupport.Current;
                    if (body != null)
                    {
                        float physical = body.PhysicalDamageFactor, elemental = body.ElementalDamageFactor;
                        // Blunt, slash and pierce take the physical factor, and the five elemental
                        // types take the other. With a physical factor of 0.5, 40 slash becomes
                        // 20.
                        hit.m_damage.m_blunt *= physical; hit.m_damage.m_slash *= physical; hit.m_damage.m_pierce *= physical;
                        hit.m_damage.m_fire *= elemental; hit.m_damage.m_frost *= elemental; hit.m_damage.m_lightning *= elemental;
                        hit.m_damage.m_poison *= elemental; hit.m_damage.m_spirit *= elemental;
                    }
                }
            }
            MkShieldDisruptionPatch.ResolveDefense(__instance, hit);
        }
    }
}
