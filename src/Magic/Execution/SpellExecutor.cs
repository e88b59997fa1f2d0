/*
 * Status effects used by spells: an arrow barrier configured through SetLevel, per-spell time
 * clocks for sustained utility spells, and a freeze that roots its target. The clocks are created
 * once by Register and switched on and off with Set. The freeze is built fresh by each Apply call.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.WorldParity;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Magic.Execution
{
    // The protection barrier: zeroes the damage of ranged hits that the barrier rules accept for the
    // hit direction measured against the character's facing. The skill level sets its duration.
    internal sealed class ArrowBarrierStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_ArrowBarrier";
        internal static readonly int Hash = EffectName.GetStableHashCode();

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Only a finite positive skill level replaces the time to live; any other value leaves
            // it unchanged.
            if (skillLevel > 0f && !float.IsNaN(skillLevel) && !float.IsInfinity(skillLevel))
                m_ttl = skillLevel;
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null || m_character == null) return;
            // The dot product is 1 when the hit travels the way the character faces and -1 when it
            // travels the opposite way.
            float facing = Vector3.Dot(m_character.transform.forward, hit.m_dir);
            if (!MagicBarrierRules.ShouldBlockRangedHit(hit.m_ranged, facing, hit.GetTotalDamage())) return;
            // Every damage type is scaled to zero; the hit itself is still processed.
            hit.m_damage.Modify(0f);
        }
    }

    // Status icon showing the time left on a sustained utility spell; one effect is registered per spell.
    // With an unlimited session the time is estimated from the current mana and its burn rate.
    internal sealed class FairyDurationStatusEffect : StatusEffect
    {
        private static bool _registered;
        /// <summary>
        /// Set ignores any spell id that is not in this list.
        /// </summary>
        private static readonly string[] Spells = { "hada_sanadora", "antorcha_viva" };
        private static string EffectName(string spell) { return "MT_Magic_FairyClock_" + spell; }

        /// <summary>
        /// Serialized so that Unity instantiated copies of this effect keep their spell id.
        /// </summary>
        [UnityEngine.SerializeField] private string _spell;
        /// <summary>
        /// Starts at -1 so the first GetIconText call always builds the text.
        /// </summary>
        private int _seconds = -1;
        private string _text = string.Empty;

        internal static void Register()
        {
            if (_registered || Jotunn.Managers.ItemManager.Instance == null) return;
            foreach (string spell in Spells)
            {
                var effect = ScriptableObject.CreateInstance<FairyDurationStatusEffect>();
                effect._spell = spell;
                effect.name = EffectName(spell);
                // A time to live of zero; the clock is removed through Set with active false.
                effect.m_ttl = 0f;
                effect.m_name = "$mtmagic_spell_" + spell + "_name";
                effect.m_tooltip = "$mtmagic_spell_" + spell + "_desc";
                var icon = PRIRONOR.Foundation.Public.Icons.IconService.GetIcon("hechizo_" + spell);
                if (icon != null) effect.m_icon = Sprite.Create(icon,
                    new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f));
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                    new Jotunn.Entities.CustomStatusEffect(effect, false));
            }
            _registered = true;
        }

        internal static void Set(Player player, string spell, bool active)
        {
            for (int index = 0; index < Spells.Length; index++)
            {
                if (Spells[index] != spell) continue;
                int hash = EffectName(spell).GetStableHashCode();
                // The hash is rebuilt from the same name used at registration, so it matches the
                // registered effect.
                if (active) player.GetSEMan().AddStatusEffect(hash, true, 0, 0f);
                else player.GetSEMan().RemoveStatusEffect(hash, false);
                return;
            }
        }

        public override string GetIconText()
        {
            var player = m_character as Player;
            if (player == null || !PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.Snapshot(
                player, _spell, out float remainingSeconds, out float burnPerSecond)) return string.Empty;
            // float.MaxValue marks a session with no time limit.
            bool infinite = remainingSeconds == float.MaxValue;
            if (infinite)
            {
                var mana = PRIRONOR.Magic.Kernel.MTMagicPlugin.Current?.CastCtrl?.Mana;
                if (mana == null || burnPerSecond <= 0f) return "∞";
                // The time is estimated from mana: 90 mana burning at 3 per second gives 30
                // seconds, shown as "~0:30".
                remainingSeconds = mana.CurrentMana / burnPerSecond;
            }
            int seconds = Mathf.CeilToInt(remainingSeconds);
            // The string is rebuilt only when the whole-second value changes. For example, 125.2
            // seconds rounds up to 126 and shows "2:06".
            if (seconds != _seconds)
            {
                _seconds = seconds;
                _text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    infinite ? "~{0}:{1:00}" : "{0}:{1:00}", seconds / 60, seconds % 60);
            }
            return _text;
        }
    }

    // Roots the character: speed, jump and walk velocity are zeroed while the ice body state is published.
    internal sealed class FrozenStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_Frozen_v1";
        internal static readonly int Hash = EffectName.GetStableHashCode();

        internal static void Apply(Character target, float seconds)
        {
            // Only the owning client applies the freeze, and only for a positive duration.
            if (target == null || !target.IsOwner() || target.IsDead() || seconds <= 0f) return;
            var effect = ScriptableObject.CreateInstance<FrozenStatusEffect>();
            effect.name = EffectName;
            effect.m_ttl = seconds;
            effect.m_name = PRIRONOR.Magic.Localization.Tr.Token("status_frozen_name");
            effect.m_tooltip = PRIRONOR.Magic.Localization.Tr.Token("status_frozen_description");
            target.GetSEMan().AddStatusEffect(effect, true);
            // The instance created here serves only as the template passed to AddStatusEffect and
            // is destroyed straight after.
            Object.Destroy(effect);
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            // The ice state is published with the full duration as soon as the effect is set up.
            IceBodyState.Publish(character, true, m_ttl);
        }

        public override void Stop()
        {
            // The owner withdraws the published ice state when the effect ends.
            if (m_character != null && m_character.IsOwner()) IceBodyState.Publish(m_character, true, 0f);
            base.Stop();
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Every movement input is zeroed, whatever the base values are.
            speed = 0f;
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            jump = Vector3.zero;
        }

        public override void ModifyWalkVelocity(ref Vector3 velocity)
        {
            velocity = Vector3.zero;
        }
    }
}
