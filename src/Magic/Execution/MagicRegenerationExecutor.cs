/*
 * Casts regeneration on the caster and on at most one nearby ally, healing over time through a
 * custom status effect. TryExecute asks MagicRegenerationRules who needs healing, picks the
 * nearest living non-enemy player inside the spell radius, and passes each target to TryApply.
 * TryApply routes the local player to ApplyLocal and everyone else through MagicRegenerationRpc,
 * so each target's own client applies its effect. The effect receives its healing rate through the
 * skill-level argument and its duration through SetDuration, and it heals in whole-second steps on
 * the owning client. Register must run before any apply, because every path checks ObjectDB for
 * the effect.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Localization;
using UnityEngine;
using Jotunn.Managers;

namespace PRIRONOR.Magic.Execution
{
    internal static class MagicRegenerationExecutor
    {
        private static bool _registered;
        /// <summary>
        /// Overlap queries match both the local and the networked character layers.
        /// </summary>
        private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");

        internal static void Register()
        {
            // The flag is set only after a successful add, so an early call before ItemManager
            // exists is retried later.
            if (_registered || ItemManager.Instance == null) return;
            var status = ScriptableObject.CreateInstance<MagicRegenerationStatusEffect>();
            status.name = MagicRegenerationStatusEffect.EffectName;
            status.m_name = Tr.Token("status_regeneration_name");
            status.m_tooltip = Tr.Token("status_regeneration_description");
            status.m_ttl = 120f;
            var icon = PRIRONOR.Foundation.Public.Icons.IconService.GetIcon("hechizo_regeneracion");
            if (icon != null) status.m_icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f);
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(status, false));
            _registered = true;
        }

        internal static bool TryExecute(Player caster, MagicSpellDefinition spell, float powerMultiplier)
        {
            if (caster == null || caster.IsDead() || spell == null) return false;
            // The rate is computed once and shared by the caster and the chosen ally.
            float healingPerSecond = MagicRegenerationRules.HealingPerSecond(powerMultiplier);
            bool cast = false;
            // An unhurt caster receives nothing, and the result stays false unless an ally is
            // healed below.
            if (MagicRegenerationRules.NeedsHealing(caster.GetHealth(), caster.GetMaxHealth()))
                cast = TryApply(caster, spell.Duration, healingPerSecond);

            float radius = spell.Radius;
            // A zero or negative radius makes the spell self-only.
            if (radius <= 0f) return cast;
            var colliders = Physics.OverlapSphere(caster.transform.position, radius, CharacterMask);
            if (colliders == null || colliders.Length == 0) return cast;
            Player best = null;
            // Squared distances avoid square roots. Starting at radius squared keeps only players
            // strictly inside the radius. With radius 10 the start is 100; an ally at 6 m (36)
            // becomes best, and one at 8 m (64) is then skipped.
            float bestDist = radius * radius;
            for (int i = 0; i < colliders.Length; i++)
            {
                var collider = colliders[i];
                // Hits can land on child colliders, so the Player is looked up on the parents.
                var candidate = collider != null ? collider.GetComponentInParent<Player>() : null;
                if (candidate == null || candidate == caster || candidate.IsDead()) continue;
                if (!MagicRegenerationRules.NeedsHealing(candidate.GetHealth(), candidate.GetMaxHealth()) ||
                    BaseAI.IsEnemy(caster, candidate)) continue;
                float sqr = (candidate.transform.position - caster.transform.position).sqrMagnitude;
                if (sqr >= bestDist) continue;
                bestDist = sqr;
                best = candidate;
            }
            // The OR keeps the result true if either the caster or the ally received the effect.
            if (best != null) cast |= TryApply(best, spell.Duration, healingPerSecond);
            return cast;
        }

        internal static bool TryApply(Player target, float duration, float healingPerSecond)
        {
            if (target == null || target.IsDead() || !MagicRegenerationRules.IsValidEffect(duration, healingPerSecond) ||
                ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(
                    MagicRegenerationStatusEffect.Hash) == null) return false;
            if (target == Player.m_localPlayer) return ApplyLocal(target, duration, healingPerSecond);
            return MagicRegenerationRpc.Request(target, duration, healingPerSecond);
        }

        internal static bool ApplyLocal(Player target, float duration, float healingPerSecond)
        {
            // These checks are repeated because this method is also entered from the RPC handler
            // with values sent by another client.
            if (target == null || target != Player.m_localPlayer || target.IsDead() ||
                !MagicRegenerationRules.IsValidEffect(duration, healingPerSecond) ||
                ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(
                    MagicRegenerationStatusEffect.Hash) == null) return false;
            var seMan = target.GetSEMan();
            if (seMan == null) return false;
            // The healing rate is passed as the skill level, which SetLevel below stores as the
            // per-second heal.
            var added = seMan.AddStatusEffect(MagicRegenerationStatusEffect.Hash, true, 0, healingPerSecond);
            // When the add returns nothing, the already running instance is used, so a recast
            // still gets its duration and visuals reset.
            return (added ?? seMan.GetStatusEffect(MagicRegenerationStatusEffect.Hash)) is MagicRegenerationStatusEffect status &&
                status.SetDuration(duration);
        }
    }

    internal sealed class MagicRegenerationStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_Regeneration";
        internal static readonly int Hash = EffectName.GetStableHashCode();
        private float _healingPerSecond;
        private float _elapsed;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // The 1 only satisfies the duration half of the shared check. An invalid rate is
            // stored as 0, which turns off healing in UpdateStatusEffect.
            _healingPerSecond = MagicRegenerationRules.IsValidEffect(1f, skillLevel) ? skillLevel : 0f;
        }

        internal bool SetDuration(float duration)
        {
            if (!MagicRegenerationRules.IsValidEffect(duration, _healingPerSecond)) return false;
            m_ttl = duration;
            // Visuals start only on the owning client, which matches where healing is applied.
            if (m_character != null && m_character.IsOwner())
                PRIRONOR.Magic.Execution.Vfx.CharacterMagicVisuals.Heal(m_character, duration, default, true);
            return true;
        }

        public override void Stop()
        {
            if (m_character != null && m_character.IsOwner())
                PRIRONOR.Magic.Execution.Vfx.CharacterMagicVisuals.StopRegeneration(m_character);
            base.Stop();
        }

        public override void UpdateStatusEffect(float dt)
        {
            // The usable time is measured before the base update advances m_time. It is clamped to
            // what remains: with ttl 120, m_time 119.8 and dt 0.5, only 0.2 counts.
            float applied = 0f;
            if (dt > 0f && !float.IsNaN(dt) && !float.IsInfinity(dt) && m_time < m_ttl)
                applied = Mathf.Min(dt, m_ttl - m_time);
            base.UpdateStatusEffect(dt);
            if (m_character == null || !m_character.IsOwner() || applied <= 0f || _healingPerSecond <= 0f) return;
            _elapsed += applied;
            // Fractions carry over between frames: three frames of 0.4 give one heal at 1.2 with
            // 0.2 left. A single 2.5-second frame heals twice.
            while (_elapsed >= 1f)
            {
                _elapsed -= 1f;
                m_character.Heal(_healingPerSecond, true);
            }
        }
    }
}
