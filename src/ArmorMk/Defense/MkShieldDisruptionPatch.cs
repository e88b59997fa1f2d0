/*
 * Handles incoming hits on the local player while the Mk shield is in the left hand and has
 * durability left. While blocking, it strips elemental damage and status effects, fully absorbs
 * ranged or purely elemental hits, removes listed status effects, staggers non-player attackers
 * and wears the shield slightly. While not blocking, it cuts elemental damage to a quarter. A
 * ranged hit can then be fully absorbed for an Eitr payment, which starts a cooldown and wears the
 * shield. The cooldown and the player it belongs to live in two static fields, and Clear resets
 * both.
 */
using PRIRONOR.ArmorMk.Equipment;
using PRIRONOR.ArmorMk.Runtime;
using PRIRONOR.ArmorMk.Weapons;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Defense
{
    /// <summary>
    /// Shield defence for the local player: blocking strips elements and status
    /// effects, and ranged hits can be absorbed for Eitr.
    /// </summary>
    internal static class MkShieldDisruptionPatch
    {
        static Player _bound;
        static float _ready;
        internal static void ResolveDefense(Character __instance, HitData hit)
        {
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || hit == null
                || hit.GetTotalDamage() <= 0f) return;
            var shield = MkEquipment.ShieldItem(player); if (shield == null || shield.m_durability <= 0f) return;
            // A different local player instance (for example after respawn) starts with no
            // cooldown left over from the previous one.
            if (_bound != player) { _bound = player; _ready = 0f; }
            // Summed before any clearing and read only on the non-blocking path.
            float elemental = hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning + hit.m_damage.m_poison + hit.m_damage.m_spirit;
            if (player.IsBlocking())
            {
                ClearElements(hit);
                hit.m_statusEffectHash = 0;
                // Free full absorb while blocking: ranged hits, or hits whose physical part is at
                // most 0.01, so a pure fire bolt deals nothing.
                if (hit.m_ranged || hit.GetTotalPhysicalDamage() <= .01f) Absorb(hit);
                var manager = player.GetSEMan();
                if (manager != null)
                    for (int index = 0; index < Dispellable.Length; index++)
                        if (manager.HaveStatusEffect(Dispellable[index])) manager.RemoveStatusEffect(Dispellable[index], true);
                Character attacker = hit.GetAttacker();
                if (attacker != null && !attacker.IsPlayer()) attacker.Stagger(-player.transform.forward);
                // Each blocked hit costs a flat 0.25 durability, never going below zero.
                shield.m_durability = Mathf.Max(0f, shield.m_durability - .25f);
                MkWeaponVfx.Broadcast(player, Contact(player, hit), true);
                return;
            }
            if (elemental > .01f)
            { hit.m_statusEffectHash = 0; hit.m_damage.m_fire *= .25f; hit.m_damage.m_frost *= .25f; hit.m_damage.m_lightning *= .25f; hit.m_damage.m_poison *= .25f; hit.m_damage.m_spirit *= .25f; }
            // Melee hits and hits during the cooldown keep their reduced damage.
            if (!hit.m_ranged || Time.time < _ready) return;
            ArmorMkSession session = Kernel.ArmorMkPlugin.Current?.Session;
            if (session == null || session.Player != player || session.Variant == null) return;
            // Example: a configured 20 on Mark II (multiplier 0.75) costs 15 Eitr; if payment
            // fails nothing is absorbed.
            float cost = Configuration.ArmorMkConfig.ShieldDisruptionMana.Value * session.Variant.EitrMultiplier;
            if (!session.TryPay(cost)) return;
            // A negative configured cooldown is clamped to zero, allowing an absorb on every
            // ranged hit.
            _ready = Time.time + Mathf.Max(
                0f, Configuration.ArmorMkConfig.ShieldDisruptionCooldown.Value);
            // Wear is a fraction of max durability, e.g. 0.05 of 1000 removes 50.
            shield.m_durability = Mathf.Max(0f, shield.m_durability
                - shield.GetMaxDurability() * Mathf.Max(
                    0f, Configuration.ArmorMkConfig.ShieldDisruptionWear.Value));
            Absorb(hit);
            hit.m_statusEffectHash = 0;
            MkWeaponVfx.Broadcast(player, Contact(player, hit), true);
        }
        static Vector3 Contact(Player player, HitData hit)
        {
            // The hit point is used only within 3 units of the player's centre (9 is 3 squared),
            // otherwise the centre is used.
            return (hit.m_point - player.GetCenterPoint()).sqrMagnitude <= 9f ? hit.m_point : player.GetCenterPoint();
        }
        static void ClearElements(HitData hit)
        { hit.m_damage.m_fire = 0f; hit.m_damage.m_frost = 0f; hit.m_damage.m_lightning = 0f; hit.m_damage.m_poison = 0f; hit.m_damage.m_spirit = 0f; }
        static void Absorb(HitData hit) { hit.m_damage.Modify(0f); hit.m_pushForce = 0f; hit.m_staggerMultiplier = 0f; }
        internal static void Clear() { _bound = null; _ready = 0f; }
        /// <summary>
        /// Hashes of the status effect names removed while blocking, computed once when the type
        /// initialises.
        /// </summary>
        static readonly int[] Dispellable = {
            "Burning".GetStableHashCode(), "Frost".GetStableHashCode(), "Poison".GetStableHashCode(), "Tared".GetStableHashCode(),
            "Lightning".GetStableHashCode(), "Smoked".GetStableHashCode(), "MT_Lento".GetStableHashCode(), "MT_Paralisis".GetStableHashCode()
        };
    }
}
