/*
 * Decides which damaging hits feed the rending bleed and turns the health actually lost into bleed
 * contact. Capture records target health and the physical share of a qualifying hit. Confirm
 * measures the drop from that recorded health, so Capture must run before the damage is applied,
 * and passes it to the rending effect, adding the effect if absent. A default Snapshot has no
 * attacker, and Confirm treats that as nothing to do.
 */
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Bleeding
{
    internal static class BloodDamageReceipt
    {
        /// <summary>
        /// The stored value is a time in milliseconds compared against network time; while it lies
        /// in the future, the attacker's hits count as marked.
        /// </summary>
        internal const string KnifeWindow = "PRIRONOR.Weapons.Blood.KnifeUntil";
        internal const string CounterPrefix = "PRIRONOR.Weapons.Blood.Charges.";

        private static bool RelentlessActive(Character attacker)
        {
            var player = attacker as Player;
            // Only a live, unstaggered, non-teleporting player can have the window active, and
            // only while networking is running.
            if (player == null || player.IsDead() || player.IsTeleporting() || player.IsStaggering() || ZNet.instance == null) return false;
            var view = attacker.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetLong(KnifeWindow) > ZNet.instance.GetTimeSeconds() * 1000d;
        }

        internal static float CriticalMultiplier(Character target, Character attacker)
        {
            // Without an active window, or without rending on the target, the critical multiplier
            // is 1.
            if (!RelentlessActive(attacker)) return 1f;
            var effect = target.GetSEMan().GetStatusEffect(Techniques.AirSlash.RendingEffect.Hash) as Techniques.AirSlash.RendingEffect;
            return effect == null ? 1f : effect.CriticalMultiplier(attacker);
        }

        internal struct Snapshot
        {
            internal float Health;
            internal float PhysicalShare;
            internal Character Attacker;
            internal Skills.SkillType Skill;
        }

        internal static Snapshot Capture(Character target, HitData hit)
        {
            if (target == null || hit == null || !target.IsOwner() || target.IsDead())
            {
                return default(Snapshot);
            }
            var attacker = hit.GetAttacker();
            var physical = hit.m_damage.GetTotalPhysicalDamage();
            var total = hit.GetTotalDamage();
            // Players hitting other players or tamed creatures are excluded, as are non-enemies
            // and hits with no physical or no total damage.
            if (attacker == null || attacker.IsPlayer() && (target.IsPlayer() || target.IsTamed()) ||
                !BaseAI.IsEnemy(attacker, target) || physical <= 0f || total <= 0f)
            {
                return default(Snapshot);
            }

            var axeSource = hit.m_skill == Skills.SkillType.Axes && attacker is Player player && WeaponTalentProvider.Instance.For(player, 1).AxeBleed;
            // A hit qualifies through the AxeBleed talent on an axe, through the rending status
            // effect, or as an axe hit tagged with the breached hash; failing these, the
            // attacker's knife window decides.
            var marked = axeSource || hit.m_statusEffectHash == Techniques.AirSlash.RendingEffect.Hash ||
                         hit.m_skill == Skills.SkillType.Axes && hit.m_statusEffectHash == "PRIRONOR.Weapons.Breached".GetStableHashCode();
            if (!marked && ZNet.instance != null)
            {
                var view = attacker.GetComponent<ZNetView>();
                // Unlike RelentlessActive, this check applies to any attacker with a valid network
                // view, not only to players.
                marked = view != null && view.IsValid() && view.GetZDO().GetLong(KnifeWindow) > ZNet.instance.GetTimeSeconds() * 1000d;
            }
            if (!marked) return default(Snapshot);
            return new Snapshot
            {
                Health = target.GetHealth(), PhysicalShare = Mathf.Clamp01(physical / total),
                Attacker = attacker, Skill = hit.m_skill
            };
        }

        internal static void Confirm(Character target, Snapshot snapshot)
        {
            // Targets killed by the hit or not owned by this peer get no bleed.
            if (snapshot.Attacker == null || target == null || target.IsDead() || target.GetHealth() <= 0f || !target.IsOwner()) return;
            // Only the physical part of the lost health counts: health 100 before and 70 after
            // with a 0.5 physical share gives 15. Healing since the capture clamps the result to
            // 0, which is then ignored.
            var actual = Mathf.Max(0f, snapshot.Health - Mathf.Max(0f, target.GetHealth())) * snapshot.PhysicalShare;
            if (actual <= .001f) return;
            var effect = target.GetSEMan().GetStatusEffect(Techniques.AirSlash.RendingEffect.Hash) as Techniques.AirSlash.RendingEffect;
            if (effect == null)
            {
                effect = target.GetSEMan().AddStatusEffect(Techniques.AirSlash.RendingEffect.Hash, true) as Techniques.AirSlash.RendingEffect;
            }
            if (effect == null) return;
            // The effect's duration is refreshed before the new contact is added.
            effect.ResetTime();
            effect.Contact(snapshot.Attacker, actual, snapshot.Skill);
        }
    }
}
