/*
 * Reacts to enemy animation triggers for the eye of foresight. The static OnAnimationTrigger takes
 * a creature's ZSyncAnimation and trigger name, keeps only living, untamed, hostile creatures that
 * threaten the local player, ignores repeats from the same creature within 0.15 s, charges eitr,
 * wears the eye by creature threat and spawns a ghost silhouette. If eitr also covers the
 * slowdown, it slows the creature's animator. The component instance only clears the ghost pool
 * and the repeat table when destroyed.
 */
using System.Collections.Generic;
using PRIRONOR.Eyes.Durability;
using PRIRONOR.Eyes.FarSight;
using PRIRONOR.Eyes.Items;
using UnityEngine;

namespace PRIRONOR.Eyes.Foresight
{
    public sealed class ForesightController : MonoBehaviour
    {
        /// <summary>
        /// Creature instance ID mapped to the Time.time it last caused a notification.
        /// </summary>
        private static readonly Dictionary<int, float> LastNotified = new();

        public static void OnAnimationTrigger(ZSyncAnimation syncAnim, string trigger)
        {
            if (string.IsNullOrEmpty(trigger) || !EyeItems.IsOperational("MT_EyeForesight"))
            {
                return;
            }

            var player = Player.m_localPlayer;

            if (player == null || player.IsDead())
            {
                return;
            }

            var creature = syncAnim != null ? syncAnim.GetComponent<Character>() : null;

            if (creature == null || creature.IsPlayer() || creature.IsDead() || creature.IsTamed())
            {
                return;
            }

            var baseAI = creature.GetBaseAI();
            if (baseAI == null || !BaseAI.IsEnemy(creature, player))
            {
                return;
            }

            var toPlayer = player.transform.position - creature.transform.position;
            var distance = toPlayer.magnitude;
            var isTargetingPlayer = baseAI.GetTargetCreature() == player;
            var angle = Vector3.Angle(creature.transform.forward, toPlayer);

            if (!ForesightRules.IsValidThreat(distance, isTargetingPlayer, angle))
            {
                return;
            }

            var creatureId = creature.GetInstanceID();

            // A second trigger from the same creature within 0.15 s returns before anything is
            // charged.
            if (LastNotified.TryGetValue(creatureId, out var lastTime) &&
                Time.time - lastTime < 0.15f)
            {
                return;
            }

            LastNotified[creatureId] = Time.time;
            // The table is wiped whole past 64 entries to bound its size; after a wipe any
            // creature can notify again at once.
            if (LastNotified.Count > 64)
            {
                LastNotified.Clear();
            }

            var currentMana = player.GetEitr();

            // slow-down é opt-in; a silhueta sempre custa 1 mana
            if (currentMana < ForesightRules.BaseManaCost)
            {
                return;
            }

            // The slowdown is taken whenever it is affordable: with 5 eitr the player pays 4 and
            // the creature is slowed, with 2 eitr only 1 is paid.
            var willSlow = currentMana >= (ForesightRules.BaseManaCost + ForesightRules.SlowdownManaCost);
            var manaUsed = willSlow
                ? ForesightRules.BaseManaCost + ForesightRules.SlowdownManaCost
                : ForesightRules.BaseManaCost;

            player.UseEitr(manaUsed);

            var isBoss = creature.IsBoss();
            // A non-boss counts as elite at level 3 or above or at 1000 max health or more, and
            // goes in as the mini-boss flag: a level 3 elite wears (1 + 1) * 2 = 4.
            var isElite = !isBoss && (creature.GetLevel() >= 3 || creature.GetMaxHealth() >= 1000f);
            var durabilityCost = EyeDurabilityRules.CalculateForesightHitWear(
                creature.GetLevel(),
                isBoss,
                isElite
            );

            EyeItems.ConsumeDurability("MT_EyeForesight", durabilityCost);

            ForesightGhost.Spawn(creature, trigger, distance);

            if (willSlow)
            {
                var slowFactor = ForesightRules.CalculateSlowFactor(isBoss, isElite);
                ForesightSlowdown.Apply(creature, syncAnim, slowFactor);
            }
        }

        private void OnDestroy()
        {
            ForesightGhost.DisposePool();
            LastNotified.Clear();
        }
    }
}
