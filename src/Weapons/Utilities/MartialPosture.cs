/*
 * Defines the sword postures as a table of multiplier rules, registers one status effect per rule,
 * and applies the rules to movement, stamina, incoming hits and outgoing hits. Apply first removes
 * each posture that Replaces marks as conflicting. As a result true_strike can sit beside one
 * other non-feint posture, and feint replaces only itself. Setup binds the rule by RuleId and
 * fills charges for feint and true_strike. OnDamaged handles feint evasion and damage reduction,
 * and Compose changes the player's outgoing physical non-bow hits for each active posture.
 */
using System;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Persistence;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Techniques.Runtime;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    /// <summary>
    /// Multipliers default to 1, which leaves the matching value unchanged.
    /// </summary>
    internal sealed class MartialPostureRule
    {
        internal readonly string Id;
        internal readonly float Duration, Incoming, Speed, AttackCost, BlockCost, Stagger, Damage;
        internal readonly bool ConsumeOnHit, Bleed, LowHealth;
        internal MartialPostureRule(string id, float duration, float incoming = 1f, float speed = 1f, float attackCost = 1f, float blockCost = 1f, float stagger = 1f, float damage = 1f, bool consumeOnHit = false, bool bleed = false, bool lowHealth = false)
        {
            Id = id; Duration = duration; Incoming = incoming; Speed = speed; AttackCost = attackCost; BlockCost = blockCost; Stagger = stagger; Damage = damage; ConsumeOnHit = consumeOnHit; Bleed = bleed; LowHealth = lowHealth;
        }
    }

    internal static class MartialPostureRules
    {
        internal static float AuraDuration(string id)
        {
            // berserk and breath are not in the table and get fixed durations. Unknown ids get 0.
            if (id == "berserk") return BerserkerDuration;
            if (id == "breath") return 30f;
            foreach (var rule in All) if (rule.Id == id) return rule.Duration;
            return 0f;
        }

        internal static bool AcceptAuraDuration(string id, float duration)
        {
            float maximum = AuraDuration(id);
            // Rejects NaN, infinite, negative and over-maximum values. An unknown id has maximum
            // 0, so every duration is rejected for it.
            return maximum > 0f && !float.IsNaN(duration) && !float.IsInfinity(duration) && duration >= 0f && duration <= maximum;
        }
    internal const float SustainedDuration = 30f;
    internal const float BerserkerDuration = 30f;
    internal const float DesperateShare = 0.35f;
        /// <summary>
        /// Compose walks this array in order, so the damage multipliers of all active postures
        /// multiply together.
        /// </summary>
        internal static readonly MartialPostureRule[] All =
        {
            new MartialPostureRule("bleeding_edge", SustainedDuration, damage:1f, bleed:true),
            new MartialPostureRule("flow", SustainedDuration, blockCost:.8f),
            new MartialPostureRule("last_stand", SustainedDuration, incoming:.65f, lowHealth:true),
            new MartialPostureRule("true_strike", SustainedDuration),
            new MartialPostureRule("feint", 20f)
        };
        internal static bool Replaces(string incoming, string active)
        {
            // Feint replaces only feint. Otherwise true_strike replaces true_strike, and any other
            // posture replaces every other non-strike posture: applying flow removes
            // bleeding_edge, flow and last_stand.
            if (incoming == "feint" || active == "feint") return incoming == active;
            bool newStrike = incoming == "true_strike";
            bool oldStrike = active == "true_strike";
            return newStrike == oldStrike;
        }
        internal static int TrueStrikeCharges(int rank)
        {
            // 4 charges up to rank 2, plus 1.5 per rank up to four ranks, with round-half-to-even:
            // rank 3 gives 6, rank 4 gives 7, rank 5 gives 8 (4.5 rounds to 4), and rank 6 or more
            // gives 10.
            return 4 + (int)Math.Round(1.5 * Math.Max(0, Math.Min(4, rank - 2)));
        }
        /// <summary>
        /// Desperate means alive at no more than 35% of maximum health: with max 200, that is 70 or
        /// less.
        /// </summary>
        internal static bool IsDesperate(float health, float maximum) => maximum > 0f && health > 0f && health <= maximum * DesperateShare;
    }

    internal sealed class MartialPostureEffect : StatusEffect
    {
        internal MartialPostureRule Rule;
        public string RuleId;
        private MartialAuraVisual _visual;
        internal int Charges;
        internal int MaxCharges;
        /// <summary>
        /// Must build the same string that RegisterAll uses as the effect name, or lookups will
        /// miss the registered effect.
        /// </summary>
        internal static int HashFor(string id) => ("PRIRONOR.Sword.Posture." + id).GetStableHashCode();
        /// <summary>
        /// Treated as available when ObjectDB does not exist yet.
        /// </summary>
        internal static bool Available(string id) => ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(HashFor(id)) != null;
        internal static void RegisterAll()
        {
            foreach (var rule in MartialPostureRules.All)
            {
                var effect = ScriptableObject.CreateInstance<MartialPostureEffect>();
                effect.name = "PRIRONOR.Sword.Posture." + rule.Id;
                effect.RuleId = rule.Id; effect.Rule = rule;
                // Feint reuses the smoke utility's text keys and icon. The other postures use
                // technique keys with a "_d" tooltip suffix.
                string key = rule.Id == "feint" ? "util_smoke" : ("espada_tech_" + rule.Id);
                effect.m_name = "$mtsword_" + key;
                effect.m_tooltip = "$mtsword_" + key + (rule.Id == "feint" ? "_description" : "_d");
                effect.m_ttl = rule.Duration;
                UtilityStatusRegistration.SetIcon(effect, rule.Id == "feint" ? "util_smoke" : "tecnica_" + rule.Id);
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            }
        }
        internal static void Apply(Player player, string id)
        {
            foreach (var rule in MartialPostureRules.All)
                if (MartialPostureRules.Replaces(id, rule.Id)) player.GetSEMan().RemoveStatusEffect(HashFor(rule.Id), false);
            player.GetSEMan().AddStatusEffect(HashFor(id), true);
        }
        public override void Setup(Character character)
        {
            foreach (var rule in MartialPostureRules.All)
                if (rule.Id == RuleId) { Rule = rule; break; }
            // Charges come from the session rank, falling back to rank 2 when there is no session.
            if (RuleId == "feint") MaxCharges = Charges = SmokeBomb.Charges(MTSwordPlugin.Current?.Session?.Progress.Rank ?? 2);
            else if (RuleId == "true_strike") MaxCharges = Charges = MartialPostureRules.TrueStrikeCharges(MTSwordPlugin.Current?.Session?.Progress.Rank ?? 2);
            base.Setup(character);
            // Only the owner sends the wave VFX, so it is not repeated by other clients.
            if (character is Humanoid caster && caster.IsOwner()) SwordWaveVfxRpc.Send(caster, -2, caster.GetCenterPoint(), caster.transform.forward, 1f, 24f, 1f, Rule.Id);
            _visual = MartialAuraVisual.Attach(character, Rule.Id, m_ttl);
            // Announces the aura with its lifetime. Stop sends 0 to clear it.
            MartialAuraRpc.Send(character, Rule.Id, m_ttl);
        }
        public override void Stop()
        {
            MartialAuraRpc.Send(m_character, Rule.Id, 0f);
            if (_visual != null) UnityEngine.Object.Destroy(_visual);
            base.Stop();
        }
        /// <summary>
        /// Each posture scales speed, attack stamina and block stamina by its rule's multipliers.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed *= Rule.Speed; }
        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float use) { use *= Rule.AttackCost; }
        public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float use) { use *= Rule.BlockCost; }
        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null || m_character == null || !m_character.IsOwner()) return;
            if (Rule.Id == "feint")
            {
                var damage = hit.m_damage;
                float physical = damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_chop + damage.m_pickaxe;
                // Feint evades only blockable hits that carry physical damage while charges
                // remain. Elemental parts of the hit still land.
                if (Charges <= 0 || !hit.m_blockable || physical <= 0f) return;
                hit.m_damage.m_blunt = hit.m_damage.m_slash = hit.m_damage.m_pierce = hit.m_damage.m_chop = hit.m_damage.m_pickaxe = 0f;
                hit.m_damage.m_damage = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_pushForce = 0f;
                MartialAuraRpc.Evade(m_character);
                // Spending the last charge sets the elapsed time to the lifetime, which ends the
                // effect.
                if (--Charges <= 0) m_time = m_ttl;
                return;
            }
            // The other postures scale incoming damage by their rule. last_stand applies only
            // while desperate: at 0.65, a 100-damage hit becomes 65.
            if (!Rule.LowHealth || MartialPostureRules.IsDesperate(m_character.GetHealth(), m_character.GetMaxHealth())) hit.m_damage.Modify(Rule.Incoming);
        }
        internal static void Compose(Player player, HitData hit)
        {
            var sem = player.GetSEMan();
            // Bow and crossbow hits and hits without physical damage are left unchanged.
            if (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows || hit.m_damage.GetTotalPhysicalDamage() <= 0f) return;
            foreach (var rule in MartialPostureRules.All)
            {
                int hash = HashFor(rule.Id);
                if (!sem.HaveStatusEffect(hash)) continue;
                if (rule.Id == "true_strike")
                {
                    // true_strike makes one hit unblockable per charge and removes itself when the
                    // last charge is spent.
                    if (sem.GetStatusEffect(hash) is MartialPostureEffect stance && stance.Charges > 0)
                    {
                        hit.m_blockable = false;
                        WeaponTrailGlow.Apply(player, UnityEngine.Color.white, 1.15f, 0.2f, false, 2.2f);
                        if (--stance.Charges <= 0) sem.RemoveStatusEffect(hash, false);
                    }
                    continue;
                }
                // Stagger is only raised, never lowered below the hit's own multiplier.
                if (rule.Stagger > 1f) hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, rule.Stagger);
                hit.m_damage.Modify(rule.Damage);
                // Bleeding replaces only an empty status hash or the wave marker, so other on-hit
                // effects are kept.
                if (rule.Bleed && (hit.m_statusEffectHash == 0 || hit.m_statusEffectHash == SwordWaveRuntime.HitMarker)) hit.m_statusEffectHash = RendingEffect.Hash;
                if (rule.ConsumeOnHit) sem.RemoveStatusEffect(hash, false);
            }
        }
        internal static void OnPerfectBlock(Player player)
        {
            // Under the flow posture, a perfect block refunds 12 stamina and trains Water by 2.
            if (!player.GetSEMan().HaveStatusEffect(HashFor("flow"))) return;
            player.AddStamina(12f);
            MTSwordPlugin.Current?.Session?.Train(SwordStyle.Water, 2);
        }
    }
}
