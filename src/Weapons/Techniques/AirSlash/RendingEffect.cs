/*
 * Bleed status that tracks each attacker separately. Contact records a strike into that attacker's
 * BloodChargeRules ledger and settles any burst it returns. UpdateStatusEffect pays from each
 * ledger once a second and drops attackers whose last contact is older than the effect's time to
 * live. Settle applies the damage through the character's ApplyDamage method. For player
 * attackers, a charge count is written to the character's ZDO under a per-player key, and it is
 * zeroed when the source expires or the effect stops.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Weapons.Bleeding;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.AirSlash
{
    /// <summary>
    /// Bleeding status that keeps a charge ledger per attacker and raises
    /// physical damage taken while it lasts by 20 percent.
    /// </summary>
    internal sealed class RendingEffect : StatusEffect
    {
        /// <summary>
        /// Delegate bound once through Harmony's AccessTools to Character.ApplyDamage, which Settle
        /// calls directly.
        /// </summary>
        private static readonly System.Action<Character, HitData, bool, bool, HitData.DamageModifier> ApplyDamage = HarmonyLib.AccessTools.MethodDelegate<System.Action<Character, HitData, bool, bool, HitData.DamageModifier>>(HarmonyLib.AccessTools.Method(typeof(Character), "ApplyDamage"));
        internal const string EffectName = "PRIRONOR.Sword.Rending";
        internal const float MinimumSkillLevel = 3f;
        internal const float StackFactorPerDamage = 0.08f;
        internal static readonly int Hash = EffectName.GetStableHashCode();
        /// <summary>
        /// Bleed payment per tick; SetLevel sets it from the hit's skill level, never below 3, and
        /// keeps the previous value for NaN or infinity.
        /// </summary>
        private float _damage = 3f;

        private sealed class Source
        {
            internal Character Attacker;
            internal int CounterKey;
            internal float ContactTime;
            internal float Payment;
            internal float FlashUntil;
            internal readonly BloodChargeRules Ledger = new BloodChargeRules();
            /// <summary>
            /// One HitData reused for every settlement from this attacker, with its stagger
            /// multiplier at zero.
            /// </summary>
            internal readonly HitData Tick = new HitData { m_dir = Vector3.up, m_staggerMultiplier = 0f };
        }

        private List<Source> _sources;
        private ZNetView _view;
        private float _timer;

        public override void Setup(Character character)
        {
            base.Setup(character);
            _sources = new List<Source>();
            _timer = 0f;
            _view = character.GetComponent<ZNetView>();
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (!float.IsNaN(skillLevel) && !float.IsInfinity(skillLevel))
            {
                _damage = Mathf.Max(3f, skillLevel);
            }
        }

        internal float CriticalMultiplier(Character attacker)
        {
            if (_sources == null)
            {
                return 1f;
            }

            for (int i = 0; i < _sources.Count; i++)
            {
                Source source = _sources[i];
                // Only a source for this attacker that is still inside the time-to-live window
                // counts; otherwise the multiplier is 1.
                if (source.Attacker == attacker && Time.time - source.ContactTime < m_ttl)
                {
                    return source.Ledger.NextMultiplier(true);
                }
            }

            return 1f;
        }

        internal void Contact(Character attacker, float actualDamage, Skills.SkillType skill)
        {
            if (!m_character.IsOwner() || attacker == null)
            {
                return;
            }

            Source source = null;
            for (int i = 0; i < _sources.Count; i++)
            {
                if (_sources[i].Attacker == attacker)
                {
                    source = _sources[i];
                    break;
                }
            }

            if (source == null)
            {
                // At 64 tracked attackers a new one is ignored, while the existing ones keep
                // accruing.
                if (_sources.Count >= 64)
                {
                    return;
                }

                // Non-player attackers get key 0, which makes Publish and ClearCounter skip them.
                source = new Source
                {
                    Attacker = attacker,
                    CounterKey = attacker is Player player
                        ? ("PRIRONOR.Weapons.Blood.Charges."
                            + player.GetPlayerID()).GetStableHashCode() : 0
                };
                source.Tick.SetAttacker(attacker);
                _sources.Add(source);
            }

            // Each contact restarts this attacker's expiry window and adopts the current payment
            // rate.
            source.ContactTime = Time.time;
            source.Payment = _damage;
            source.FlashUntil = 0f;
            // Credit the striking tool's skill with the settled damage.
            source.Tick.m_skill = skill;
            float reserve = source.Ledger.Contact(actualDamage);
            if (reserve > 0f)
            {
                // A burst briefly shows the counter as full.
                source.FlashUntil = Time.time + 0.2f;
            }

            Publish(source);

            if (reserve > 0f)
            {
                Settle(source, reserve, CombatNumberKind.BloodBurst);
            }
        }

        private void Publish(Source source)
        {
            if (source.CounterKey == 0 || _view == null || !_view.IsValid()
                || !_view.IsOwner())
            {
                return;
            }

            // The value is 10 until FlashUntil passes, then the ledger's charge count;
            // UpdateStatusEffect republishes once the flash ends.
            _view.GetZDO().Set(source.CounterKey,
                source.FlashUntil > Time.time
                    ? 10 : source.Ledger.Charges);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null || !m_character.IsOwner() || m_character.IsDead())
            {
                return;
            }

            _timer += dt;
            bool tick = _timer >= 1f;
            if (tick)
            {
                // Subtracting rather than zeroing keeps the remainder: two 0.7 second frames reach
                // 1.4, tick once and leave 0.4.
                _timer -= 1f;
            }

            // Walking backwards lets RemoveAt drop a source without skipping the next one.
            for (int i = _sources.Count - 1; i >= 0; i--)
            {
                Source source = _sources[i];
                if (source.FlashUntil > 0f && Time.time >= source.FlashUntil)
                {
                    source.FlashUntil = 0f;
                    Publish(source);
                }

                if (source.Attacker == null || Time.time - source.ContactTime >= m_ttl)
                {
                    ClearCounter(source);
                    _sources.RemoveAt(i);
                    continue;
                }

                if (!tick)
                {
                    continue;
                }

                // A payment is attempted only when more than 0.1 is in reserve, and amounts of 0.1
                // or less are not applied.
                float amount = source.Ledger.Reserve > 0.1f
                    ? source.Ledger.Pay(source.Payment) : 0f;
                if (amount > 0.1f)
                {
                    Settle(source, amount, CombatNumberKind.Bleeding);
                }

                // Once the character is dead the loop stops, and later updates return early.
                if (m_character.IsDead() || m_character.GetHealth() <= 0f)
                {
                    break;
                }
            }
        }

        private void Settle(Source source, float amount, CombatNumberKind kind)
        {
            if (m_character.IsDead() || m_character.GetHealth() <= 0f || Game.instance == null)
            {
                return;
            }

            // Divide by the rate the game applies so the settled amount lands as shown.
            float rate = m_character.IsPlayer()
                ? Game.m_localDamgeTakenRate
                : Game.instance.GetDifficultyDamageScaleEnemy(m_character.transform.position)
                    * Game.m_playerDamageRate;
            // For example, an enemy at difficulty scale 1 with a player damage rate of 1.5 and an
            // amount of 6 gets 4 written into the hit; a rate of zero or NaN skips the settlement.
            if (!(rate > 0f))
            {
                return;
            }

            // Applied directly, bypassing resistances.
            HitData tick = source.Tick;
            tick.m_damage = default;
            tick.m_damage.m_damage = amount / rate;
            tick.m_point = m_character.GetCenterPoint();
            CombatNumberContext.TagHit(tick, kind);
            float before = m_character.GetHealth();
            ApplyDamage(m_character, tick, false, false, HitData.DamageModifier.Normal);
            // Damage numbers appear only when health actually fell, so absorbed ticks show
            // nothing.
            if (m_character.GetHealth() >= before)
            {
                return;
            }

            if (DamageText.instance != null)
            {
                // CombatNumberKind values are cast straight to DamageText.TextType, so the two
                // enums must line up.
                DamageText.instance.ShowText((DamageText.TextType)kind, tick.m_point, amount);
            }
        }

        private void ClearCounter(Source source)
        {
            if (source.CounterKey == 0 || _view == null || !_view.IsValid()
                || !_view.IsOwner())
            {
                return;
            }

            _view.GetZDO().Set(source.CounterKey, 0);
        }

        public override void Stop()
        {
            // Zeroes every published counter before the base class stops the effect.
            if (_sources != null)
            {
                for (int i = 0; i < _sources.Count; i++)
                {
                    ClearCounter(_sources[i]);
                }
            }

            base.Stop();
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null)
            {
                return;
            }

            // Only blunt, slash and pierce are raised; all other damage types pass unchanged.
            hit.m_damage.m_blunt *= 1.2f;
            hit.m_damage.m_slash *= 1.2f;
            hit.m_damage.m_pierce *= 1.2f;
        }
    }
}
