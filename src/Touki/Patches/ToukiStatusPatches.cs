/*
 * Adjusts damage to and from the local player who has Touki, with ToukiState as the shared source
 * of level, Mantle power and charge. The RPC_Damage prefix drops hits outright while the step is
 * invulnerable. ResolveDefense scales an incoming hit by combat level and lets Mantle charge
 * absorb what remains, sending fall hits to AbsorbFall instead. The ApplyDamage prefix boosts the
 * player's outgoing hits with the Mantle and grants a rate-limited survival of lethal blows, timed
 * per player through a weak table.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using PRIRONOR.Touki.Resources;
using PRIRONOR.Touki.Step;
using UnityEngine;

namespace PRIRONOR.Touki.Patches
{
    [HarmonyPatch]
    public static class ToukiStatusPatches
    {
        // Mientras el paso es invulnerable, el golpe contra el jugador local se descarta
        // antes de aplicarse.
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        static bool RPC_DamagePrefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // If an earlier prefix already cancelled the original, or there is no hit, this patch
            // returns true and leaves the decision to the others.
            if (!__runOriginal || hit == null) return true;

            var local = Player.m_localPlayer;
            if (local == null || __instance != local || local.IsDead()) return true;

            // Returning false skips the original RPC_Damage, so the hit never lands.
            if (StepController.Invulnerable) return false;
            return true;
        }

        // El Touki reduce el daño recibido según el nivel de combate, y con el Manto
        // activo su carga absorbe lo que quede del golpe.
        internal static void ResolveDefense(Character victim, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (hit == null || hit.GetTotalDamage() <= 0f) return;
            if (player == null || victim != player || !player.IsOwner() || player.IsDead()) return;

            if (!ToukiState.HasTouki) return;

            // Falls return before MarkHit and the level reductions, so AbsorbFall applies its own
            // scaling.
            if (hit.m_hitType == HitData.HitType.Fall)
            {
                AbsorbFall(player, hit);
                return;
            }

            ToukiState.MarkHit(player);
            // Example at combat level 10: physical is scaled by 1 - 0.30 = 0.70 and elemental by 1
            // - 0.35 = 0.65, then both by a further 0.85, so physical ends near 0.595. Clamp01
            // stops the factors from going negative at high levels.
            var reductionFactor = Mathf.Clamp01(1f - ToukiState.CombatLevel * 0.03f);
            hit.m_damage.m_blunt *= reductionFactor;
            hit.m_damage.m_slash *= reductionFactor;
            hit.m_damage.m_pierce *= reductionFactor;

            var elementalFactor = Mathf.Clamp01(1f - ToukiState.CombatLevel * 0.035f);
            hit.m_damage.m_fire *= elementalFactor;
            hit.m_damage.m_frost *= elementalFactor;
            hit.m_damage.m_lightning *= elementalFactor;
            hit.m_damage.m_poison *= elementalFactor;
            hit.m_damage.m_spirit *= elementalFactor;

            if (ToukiState.CombatLevel >= 10)
            {
                hit.m_damage.m_blunt *= 0.85f;
                hit.m_damage.m_slash *= 0.85f;
                hit.m_damage.m_pierce *= 0.85f;
                hit.m_damage.m_fire *= 0.85f;
                hit.m_damage.m_frost *= 0.85f;
                hit.m_damage.m_lightning *= 0.85f;
                hit.m_damage.m_poison *= 0.85f;
                hit.m_damage.m_spirit *= 0.85f;
            }

            var total = hit.GetTotalDamage();
            if (total <= 0f || !ToukiState.IsMantleActive || ToukiState.Charge <= 0f) return;

            // Example: 30 damage left and 12 charge spends 12 and scales the hit by 1 - 12/30 =
            // 0.6, leaving 18; when charge covers the total, the factor is 0 and the hit is fully
            // absorbed.
            var absorbed = Mathf.Min(ToukiState.Charge, total);
            ToukiState.Spend(absorbed, player);
            hit.m_damage.Modify(Mathf.Clamp01(1f - absorbed / total));
        }

        /// <summary>
        /// Weakly keyed by Player, so each player object carries its own timestamp; the -9999 start
        /// makes the first save available at once.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, LethalSaveState> LethalSaveByPlayer = new();

        private sealed class LethalSaveState
        {
            public float LastSavedAt = -9999f;
        }

        // Con el Manto, los golpes del jugador hacen más daño. Un golpe mortal contra el
        // jugador lo deja con 5 de salud, como mucho una vez cada 60 s con Manto o cada
        // 120 s sin él.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static void ApplyDamagePrefix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return;

            var attacker = hit.GetAttacker();
            if (attacker != null && attacker == Player.m_localPlayer && ToukiState.MantlePower > 0f)
            {
                // Only physical and tool damage are boosted. Example: combat level 4 with
                // MantlePower 1 gives 1 + 0.45 = 1.45.
                var outgoing = 1f + (0.25f + ToukiState.CombatLevel * 0.05f) * ToukiState.MantlePower;
                hit.m_damage.m_blunt *= outgoing;
                hit.m_damage.m_slash *= outgoing;
                hit.m_damage.m_pierce *= outgoing;
                hit.m_damage.m_chop *= outgoing;
                hit.m_damage.m_pickaxe *= outgoing;
            }

            var local = Player.m_localPlayer;
            if (local == null || __instance != local || local.IsDead() || !ToukiState.HasTouki) return;

            if (hit.m_hitType == HitData.HitType.Fall) return;

            var total = hit.GetTotalDamage();
            const float survivalHealth = 5f;
            var window = ToukiState.MantlePower > 0f ? 60f : 120f;

            var state = LethalSaveByPlayer.GetValue(local, _ => new LethalSaveState());
            // Triggers only when the hit would kill and health is above 5. The factor (health - 5)
            // / total leaves 5 health: 40 health against 100 damage scales the hit by 0.35, down
            // to 35.
            if (total >= local.GetHealth() && local.GetHealth() > survivalHealth && Time.time - state.LastSavedAt >= window)
            {
                state.LastSavedAt = Time.time;
                hit.m_damage.Modify(Mathf.Clamp01((local.GetHealth() - survivalHealth) / total));
                local.Message(MessageHud.MessageType.Center, Localization.Tr.Value("touki_withstands_deadly_blow"),
                    0, null);
            }
        }

        // El Touki reduce el daño de caída según el nivel, el Manto paga lo que falte con
        // su carga, y la caída no baja la salud de 5.
        private static void AbsorbFall(Player p, HitData hit)
        {
            var falling = hit.GetTotalDamage();
            if (falling <= 0f) return;

            // Example at level 10: half the fall remains, and the other half already counts as
            // paid, so the cushion notice can appear even when no Mantle charge is spent.
            var damageLeft = falling * Mathf.Clamp01(1f - ToukiState.CombatLevel * 0.05f);
            var paidByMantle = falling - damageLeft;

            if (ToukiState.IsMantleActive && ToukiState.Charge > 0f && damageLeft > 0f)
            {
                var absorbed = Mathf.Min(ToukiState.Charge, damageLeft);
                ToukiState.Spend(absorbed, p);
                damageLeft -= absorbed;
                paidByMantle += absorbed;
            }

            // The notice needs more than 0.5 damage taken off; under 0.01 left counts as a full
            // cushion.
            if (paidByMantle > 0.5f)
            {
                var noticeKey = damageLeft <= 0.01f ? "touki_cushions_fall" : "touki_cushions_part_fall";
                p.Message(MessageHud.MessageType.TopLeft, Localization.Tr.Value(noticeKey), 0,
                    UI.ToukiNotificationIcons.FallCushion);
            }

            // Caps what remains at health minus 5, or 0 when health is already 5 or lower. The hit
            // is then scaled by that amount relative to the original fall.
            damageLeft = Mathf.Min(damageLeft, Mathf.Max(0f, p.GetHealth() - 5f));
            hit.m_damage.Modify(Mathf.Clamp01(damageLeft / falling));
        }
    }
}
