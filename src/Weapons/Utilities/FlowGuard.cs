/*
 * Tracks the one guard technique a sword session has prepared: the timed "flow" guard, backed by a
 * status effect, or the charge-based "bleeding_edge" or "spell_cut". Equip resets all state, fills
 * charges from the technique's style rank and, for flow, adds the duration status effect. OnBlock
 * and OnSwordHit spend charges or apply the flow effects, and EndTimed clears flow and starts its
 * cooldown. A block can leave a counter kind that ConsumeCounterKind hands out once. Every state
 * change ends with RefreshPreparationVisual.
 */
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Persistence;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal sealed class FlowGuard
    {
        internal const string Id = "flow";
        internal const string Bleed = "bleeding_edge";
        internal const string Spell = "spell_cut";
        internal const float PerfectRefund = 12f;
        internal const float CounterSeconds = 1.5f;
        internal const float CounterStagger = 2f;
        private readonly SwordPlayerSession _session;
        private string _counterKind;
        private FlowDurationEffect _timed;
        internal const float ReturnNormal = 0.5f;
        internal const float ReturnRange = 8f;

        /// <summary>
        /// Zero when no timed effect is held, and negative remaining time is clamped to zero.
        /// </summary>
        internal float Remaining => _timed != null ? Mathf.Max(0f, _timed.GetRemaningTime()) : 0f;

        /// <summary>
        /// Compares only the id, so this stays true after the timer has run out until EndTimed or
        /// Unequip clears ActiveId.
        /// </summary>
        internal bool IsTimed => ActiveId == Id;
        internal string ActiveId { get; private set; }
        internal int Charges { get; private set; }
        internal FlowGuard(SwordPlayerSession session) { _session = session; }
        internal static bool Is(string id) => id == Id || id == Bleed || id == Spell;
        /// <summary>
        /// A null id is never active. Flow counts as active while its timer has time left, and the
        /// other kinds while charges remain.
        /// </summary>
        internal bool IsActive(string id) => id != null && ActiveId == id && (id == Id ? Remaining > 0f : Charges > 0);
        internal int ChargesOf(string id) => !IsActive(id) ? 0 : Charges;
        /// <summary>
        /// Rank is clamped to 0..6 and integer-divided by 3, so ranks 0–2 give 3 charges, ranks 3–5
        /// give 4, and rank 6 gives 5.
        /// </summary>
        internal static int MaxCharges(int rank) => 3 + Mathf.Clamp(rank, 0, 6) / 3;
        internal int MaxChargesFor(string id)
        {
            // Flow is timed and never holds charges.
            if (id == Id) return 0;
            // An id missing from the catalog is treated as rank 0.
            int rank = SwordTechniqueCatalog.TryGet(id, out SwordTechniqueDefinition d) ? _session.Progress.RankFor(d.Style) : 0;
            if (id == Spell) return SpellCharges(rank);
            return MaxCharges(rank);
        }
        internal static int SpellCharges(int rank)
        {
            rank = Mathf.Clamp(rank, 0, 6);
            // Ranks 0–5 give 3 to 8 charges, and rank 6 jumps to 10.
            return rank < 6 ? 3 + rank : 10;
        }
        /// <summary>
        /// The fraction is 0.1 at rank 0 and rises by 0.025 per rank to 0.25 at rank 6.
        /// </summary>
        internal static float DrainFraction(int rank) => 0.1f + 0.025f * Mathf.Clamp(rank, 0, 6);

        internal void OnSwordHit(Player player, Character target)
        {
            // Drains only while spell_cut has charges, the target is a Humanoid, and the player
            // holds a sword with an empty left hand.
            if (!IsActive(Spell) || target == null || !(target is Humanoid) || !SwordOnly(player)) return;
            int rank = SwordTechniqueCatalog.TryGet(Spell, out SwordTechniqueDefinition d) ? _session.Progress.RankFor(d.Style) : 0;
            PRIRONOR.Foundation.Public.Combat.ManaDrain.Request(target, DrainFraction(rank));
            // Each qualifying hit spends one charge. At zero the cooldown starts, and IsActive
            // turns false even though ActiveId still names spell_cut.
            Charges--;
            if (Charges <= 0) _session.Techniques?.StartCooldown(Spell);
            _session.RefreshPreparationVisual();
        }

        /// <summary>
        /// 25% up to rank 3, then plus 1/12 per rank: rank 4 gives about 33% and rank 6 gives 50%.
        /// </summary>
        internal static float ReflectChance(int rank) => 0.25f + 0.25f * Mathf.Clamp01((Mathf.Clamp(rank, 0, 6) - 3) / 3f);
        internal string Equip(string id)
        {
            // Returns the displaced technique only if a different one was still active.
            // Re-equipping the same id returns null.
            string previous = IsActive(ActiveId) && ActiveId != id ? ActiveId : null;
            // ClearTimer nulls _timed before removing the old effect, so an EndTimed call for that
            // effect fails the identity check and starts no cooldown.
            ClearTimer();
            ActiveId = id;
            Charges = id == Id ? 0 : MaxChargesFor(id);
            _counterKind = null;
            if (id == Id)
            {
                // If the cast yields null, Remaining stays 0 and flow never counts as active.
                _timed = _session.Player.GetSEMan().AddStatusEffect(FlowDurationEffect.Hash, true) as FlowDurationEffect;
                if (_timed != null) _timed.Owner = this;
            }
            _session.RefreshPreparationVisual();
            return previous;
        }

        internal void Unequip()
        {
            ClearTimer();
            Charges = 0;
            ActiveId = null;
            _counterKind = null;
            _session.RefreshPreparationVisual();
        }

        private void ClearTimer()
        {
            if (_timed == null) return;
            _timed.Owner = null;
            _timed = null;
            if (_session.Player != null) _session.Player.GetSEMan()?.RemoveStatusEffect(FlowDurationEffect.Hash, false);
        }

        internal void ExpireDue()
        {
            // Removes the status effect once its time is up, but leaves ActiveId and _timed
            // unchanged. Only EndTimed or Unequip clears them.
            if (_timed != null && Remaining <= 0f && _session.Player != null) _session.Player.GetSEMan()?.RemoveStatusEffect(FlowDurationEffect.Hash, false);
        }

        internal void EndTimed(FlowDurationEffect effect)
        {
            // Ignores any effect other than the one currently held, such as one already detached
            // by ClearTimer.
            if (_timed != effect) return;
            _timed = null;
            ActiveId = null;
            Charges = 0;
            // The flow cooldown starts only here. Equip and Unequip do not start it.
            _session.Techniques?.StartCooldown(Id);
            _session.RefreshPreparationVisual();
        }

        internal static bool SwordOnly(Player player)
        {
            if (player == null) return false;
            var right = player.GetCurrentWeapon();
            // Needs a right-hand weapon using the Swords skill and nothing in the left hand, which
            // is read through the LeftItem field accessor.
            return right?.m_shared != null && right.m_shared.m_skillType == Skills.SkillType.Swords && LeftItem(player) == null;
        }

        internal static bool IsMagicProjectile(HitData hit, HitData.DamageTypes original)
        {
            // Checks the original damage types, not hit.m_damage, so a ranged hit counts as magic
            // if any fire, frost, lightning, spirit or poison was present.
            return hit != null && hit.m_ranged && (original.m_fire > 0f || original.m_frost > 0f || original.m_lightning > 0f || original.m_spirit > 0f || original.m_poison > 0f);
        }

        internal bool OnBlock(Player player, bool perfect, HitData hit, Character attacker, HitData.DamageTypes original)
        {
            // Returning false leaves the block unhandled, with no charge spent, no training, and
            // no VFX.
            if (!IsActive(ActiveId) || !SwordOnly(player)) return false;
            string kind = ActiveId;
            if (kind == Spell)
            {
                // spell_cut absorbs only magic projectiles. Any other blocked hit returns false
                // with charges untouched.
                if (!IsMagicProjectile(hit, original)) return false;
                hit.m_damage = default(HitData.DamageTypes);
                int rank = SwordTechniqueCatalog.TryGet(kind, out SwordTechniqueDefinition d) ? _session.Progress.RankFor(d.Style) : 0;
                if (attacker != null && !attacker.IsDead() && UnityEngine.Random.value < ReflectChance(rank)) Reflect(player, attacker, original);
            }
            else
            {
                // Only flow refunds the 12 stamina on a perfect block, and it repays the attacker
                // in full on a perfect block or half otherwise: 40 slash blocked normally returns
                // 20.
                if (perfect && kind == Id) player.AddStamina(PerfectRefund);
                if (kind == Id && attacker != null && !attacker.IsDead()) ReturnBlow(player, attacker, original, perfect ? 1f : ReturnNormal);
                // bleeding_edge and flow leave a counter kind for ConsumeCounterKind. spell_cut
                // does not.
                _counterKind = kind;
            }
            if (kind != Id) Charges--;
            SwordWaveVfxRpc.Send(player, -2, player.GetCenterPoint(), player.transform.forward, 1f, 24f, 1f, kind);
            // Trains the technique's style, or Water if the id is not in the catalog, with 4
            // points for a perfect block and 2 for a normal one.
            _session.Train(SwordTechniqueCatalog.TryGet(kind, out var d2) ? d2.Style : SwordStyle.Water, perfect ? 4 : 2);
            if (kind != Id && Charges <= 0) ActiveId = kind;
            _session.RefreshPreparationVisual();
            return true;
        }

        private static void ReturnBlow(Player player, Character attacker, HitData.DamageTypes original, float fraction)
        {
            // Skips non-enemies, players, and attackers farther than 8 units, compared as squared
            // distance against 64.
            if (!BaseAI.IsEnemy(player, attacker) || attacker.IsPlayer() || (attacker.transform.position - player.transform.position).sqrMagnitude > ReturnRange * ReturnRange) return;
            var damage = original; damage.Modify(fraction);
            var hit = new HitData { m_damage = damage, m_point = attacker.GetCenterPoint(), m_dir = (attacker.GetCenterPoint() - player.GetCenterPoint()).normalized, m_skill = Skills.SkillType.Swords };
            hit.SetAttacker(player);
            attacker.Damage(hit);
            SwordPassiveVisuals.Current(attacker.GetCenterPoint(), hit.m_dir, new Color(0.25f, 0.55f, 1f));
        }

        private static void Reflect(Player player, Character caster, HitData.DamageTypes original)
        {
            // 3600 is 60 squared, so reflection reaches casters within 60 units. The reflected hit
            // carries the full original damage and is marked ranged.
            if (!BaseAI.IsEnemy(player, caster) || caster.IsPlayer() || (caster.transform.position - player.transform.position).sqrMagnitude > 3600f) return;
            var hit = new HitData { m_damage = original, m_point = caster.GetCenterPoint(), m_dir = (caster.GetCenterPoint() - player.GetCenterPoint()).normalized, m_ranged = true, m_skill = Skills.SkillType.Swords };
            hit.SetAttacker(player);
            caster.Damage(hit);
            SwordBowVisuals.Piercing(player.GetCenterPoint(), caster.GetCenterPoint(), new Color(0.75f, 0.45f, 1f));
        }

        internal static void ShowDrain(Character target, float amount)
        {
            // Nothing is shown on a headless instance or when slash effects are turned off.
            if (target == null || GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
            var go = new GameObject("MT_ManaDrain");
            go.transform.position = target.GetCenterPoint();
            var ps = SwordVisualResources.Particles(go.transform, new Color(0.3f, 0.55f, 1f, 0.9f), 0.8f, 0.12f, 80, -0.3f);
            // The count is amount × 0.6 + 12, clamped to 12..40: amount 30 gives 30 particles, and
            // amount 50 gives 42, which is capped at 40.
            int count = Mathf.Clamp((int)(amount * 0.6f) + 12, 12, 40);
            for (int i = 0; i < count; i++) SwordVisualResources.Emit(ps, target.GetCenterPoint() + UnityEngine.Random.insideUnitSphere * 0.4f, UnityEngine.Random.insideUnitSphere * CounterSeconds + Vector3.up * 1.2f, 1);
            UnityEngine.Object.Destroy(go, CounterSeconds);
        }

        /// <summary>
        /// Read-and-clear, so each counter kind is consumed at most once.
        /// </summary>
        internal string ConsumeCounterKind() { var value = _counterKind; _counterKind = null; return value; }
        /// <summary>
        /// Field accessor for Humanoid's m_leftItem, used by SwordOnly to require an empty left
        /// hand.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    }
}
