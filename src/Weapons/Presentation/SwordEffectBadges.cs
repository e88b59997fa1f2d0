/*
 * Registers a fixed set of actor effect definitions under the "sword" group with
 * ActorEffectRegistry and keeps the returned lease; Enable replaces any earlier registration and
 * Disable withdraws it by disposing that lease.
 */
using PRIRONOR.Foundation.Public.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// Holds at most one live registration at a time in the static _lease field.
    /// </summary>
    internal static class SwordEffectBadges
    {
        internal static void Enable()
        {
            // Dispose any previous lease first so repeated calls never register twice.
            Disable();
            // The lease returned by Register is the only handle kept to these definitions, so
            // disposing it in Disable is the sole way this class withdraws them.
            _lease = ActorEffectRegistry.Register(
                "sword", new[] {
                new ActorEffectDefinition("veil", "knife_veil", 95, new[] { "PRIRONOR.Weapons.KnifeVeil" }),
                new ActorEffectDefinition("paralysis", "effect_paralysis", 99, new[] { "PRIRONOR.Weapons.ThunderStun" }),
                new ActorEffectDefinition("bind", "effect_root", 98, new[] { "MT_Sword_BowBind_v2" }),
                new ActorEffectDefinition("bleed", "effect_bleeding", 95, new[] { "PRIRONOR.Sword.Rending" }).WithPlayerCounter("PRIRONOR.Weapons.Blood.Charges.", 8),
                new ActorEffectDefinition("wind", "effect_speed", 45, new[] { "PRIRONOR.Sword.WindStance", "PRIRONOR.Sword.SupersonicStance" }),
                new ActorEffectDefinition("breath", "effect_breath", 45, new[] { "PRIRONOR.Sword.CombatBreath" }),
                new ActorEffectDefinition("berserk", "effect_fury", 55, new[] { "PRIRONOR.Sword.Berserker" }),
                new ActorEffectDefinition("last_breath", "effect_rebirth", 60, new[] { "PRIRONOR.Sword.LastBreath" }),
                new ActorEffectDefinition("guard", "effect_guard", 55, new[] { "PRIRONOR.Weapons.Stoneward", "MT_Sword_ClubStand_v2", "MT_ArmaGuardiaPuas", "MT_ArmaContracorte", "PRIRONOR.Sword.Posture.flow" }),
                new ActorEffectDefinition("last_stand", "effect_guard", 55, new[] { "PRIRONOR.Sword.Posture.last_stand" }),
                new ActorEffectDefinition("prepared", "effect_empower", 45, new[] { "PRIRONOR.Sword.Posture.true_strike", "PRIRONOR.Sword.Posture.bleeding_edge" }),
                new ActorEffectDefinition("feint", "effect_evasion", 50, new[] { "PRIRONOR.Sword.Posture.feint" }) });
        }

        internal static void Disable()
        {
            // The null-conditional call lets Disable run before any Enable without error.
            _lease?.Dispose();
            // Clearing the field makes a second Disable a no-op instead of disposing the same
            // lease twice.
            _lease = null;
        }

        /// <summary>
        /// Null whenever nothing is registered.
        /// </summary>
        private static System.IDisposable _lease;
    }
}
