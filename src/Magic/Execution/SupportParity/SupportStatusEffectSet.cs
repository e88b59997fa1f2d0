/*
 * Defines the runtime status effect behind every support spell and two Harmony patches that read
 * it. A single class serves every kind: the Kind field selects which damage modifiers, speed or
 * jump changes, barrier pool, or regeneration ticks apply. SetLevel loads Value, which is the
 * barrier pool, the heal amount or the vigor percent. For barriers it also fixes InitialCapacity,
 * which the capacity bar and icon text measure against. UpdateStatusEffect expires a barrier whose
 * pool is spent and runs regeneration ticks. Setup and Stop start and tear down the bar, the
 * shared barrier dome and the regeneration visuals.
 */
namespace PRIRONOR.Magic.Execution.SupportParity
{
    using System.Collections.Generic;
    using PRIRONOR.Magic.Localization;
    using PRIRONOR.Magic.Runtime;
    using PRIRONOR.Magic.Talents;
    using UnityEngine;

    // Behavior of each support status: damage modifiers per kind, and speed/jump
    // overridden by each effect.
    internal sealed class SupportParityStatusEffect : StatusEffect
    {
        /// <summary>
        /// Set at registration from the index of the effect's name; it drives every branch below.
        /// </summary>
        public SupportStatusKind Kind;
        // only for Regeneration: the character whose care healing is applied on each tick
        internal Character CareSource;
        // current pool remaining
        internal float Value;
        /// <summary>
        /// Only barriers get a bar; it is bound in Setup and released in Stop.
        /// </summary>
        private ShieldCapacityBarView _capacityBar;
        private Vfx.BarrierIconText _iconText;
        /// <summary>
        /// Accumulated owner-side time toward the next one-second regeneration tick.
        /// </summary>
        private float _tick;
        internal bool Consumed;

        // maximum pool the capacity bar is measured against
        internal float InitialCapacity { get; private set; }

        /// <summary>
        /// Builds one modifier pair per damage type, all with the same modifier; it is used to fill
        /// the static tables below once.
        /// </summary>
        private static List<HitData.DamageModPair> Mods(HitData.DamageModifier modifier, params HitData.DamageType[] types)
        {
            List<HitData.DamageModPair> pairs = new List<HitData.DamageModPair>(types.Length);
            for (int i = 0; i < types.Length; i++)
                pairs.Add(new HitData.DamageModPair { m_type = types[i], m_modifier = modifier });
            return pairs;
        }

        private static readonly List<HitData.DamageModPair> Resist = Mods(HitData.DamageModifier.Resistant,
            HitData.DamageType.Fire, HitData.DamageType.Poison);
        private static readonly List<HitData.DamageModPair> Immune = Mods(HitData.DamageModifier.Immune,
            HitData.DamageType.Fire, HitData.DamageType.Poison);
        private static readonly List<HitData.DamageModPair> Warm = Mods(HitData.DamageModifier.Immune,
            HitData.DamageType.Frost);
        private static readonly List<HitData.DamageModPair> Corroded = Mods(HitData.DamageModifier.Weak,
            HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce);
        private static readonly List<HitData.DamageModPair> Disrupted = Mods(HitData.DamageModifier.Resistant,
            HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit);

        public override void Setup(Character character)
        {
            base.Setup(character);
            if (HasLife)
            {
                // Barriers get the capacity bar before the dome visual so the pool can be shown at
                // once.
                _capacityBar = ShieldCapacityBarView.Attach(character);
                if (_capacityBar != null) _capacityBar.Bind(this);
            }
            // the shell lasts the remaining duration
            if (HasShell(Kind) && character != null && character.IsOwner())
                SupportParityVisuals.BarrierShell(character, Kind, Mathf.Max(0.1f, m_ttl - m_time));
            if (Kind == SupportStatusKind.Regeneration && character.IsOwner())
                PRIRONOR.Magic.Execution.Vfx.CharacterMagicVisuals.Heal(character, m_ttl, default, true);
        }

        internal void Expire()
        {
            // Moves elapsed time one second past the duration so the effect counts as finished; a
            // spent barrier pool uses this.
            m_time = m_ttl + 1f;
        }

        internal bool HasLife
        {
            get { return IsBarrier(Kind); }
        }

        internal static bool IsBarrier(SupportStatusKind kind)
        {
            return kind == SupportStatusKind.Shield || kind == SupportStatusKind.ArrowBarrier
                || kind == SupportStatusKind.SacredBarrier || kind == SupportStatusKind.ReflectiveBarrier
                || kind == SupportStatusKind.Fortress;
        }

        // all barriers share one and the same dome
        private static bool HasShell(SupportStatusKind kind)
        {
            return IsBarrier(kind);
        }

        private static bool OtherShell(Character character, SupportStatusKind self)
        {
            SEMan sem = character.GetSEMan();
            if (sem == null) return false;
            // Walks every kind index up to Fortress, skipping its own kind, and reports whether
            // any other barrier effect on the character is still running.
            for (int k = 0; k <= (int)SupportStatusKind.Fortress; k++)
            {
                SupportStatusKind other = (SupportStatusKind)k;
                if (other == self || !HasShell(other)) continue;
                StatusEffect o = sem.GetStatusEffect(SupportStatusEffects.Hash(other));
                if (o != null && !o.IsDone()) return true;
            }
            return false;
        }

        private static float DefaultLife(SupportStatusKind kind)
        {
            switch (kind)
            {
                // These pools are used only when SetLevel receives no positive power. For example,
                // a Fortress applied with 0 starts at 1500.
                case SupportStatusKind.Shield: return 100f;
                case SupportStatusKind.ArrowBarrier: return 200f;
                case SupportStatusKind.SacredBarrier: return 400f;
                case SupportStatusKind.ReflectiveBarrier: return 600f;
                case SupportStatusKind.Fortress: return 1500f;
                default: return 0f;
            }
        }

        public override void Stop()
        {
            if (_capacityBar != null) _capacityBar.Release(this);
            _capacityBar = null;
            // the shell belongs to the whole dome: only break it when no other barrier holds
            if (HasShell(Kind) && m_character != null && m_character.IsOwner() && !OtherShell(m_character, Kind))
                SupportParityVisuals.AllyDomeBreak(m_character);
            if (Kind == SupportStatusKind.Regeneration && m_character != null && m_character.IsOwner())
                PRIRONOR.Magic.Execution.Vfx.CharacterMagicVisuals.StopRegeneration(m_character);
            base.Stop();
        }

        // a barrier with no applied power falls back to its default pool
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Value means something different for each kind: the pool for barriers, the per-tick
            // heal for Regeneration, the percent bonus for Vigor.
            Value = skillLevel;
            if (HasLife && Value <= 0f) Value = DefaultLife(Kind);
            // InitialCapacity is set only for barriers, so the bar measures the pool as it was at
            // this application.
            if (HasLife) InitialCapacity = Value;
            // every reapplication restarts the healing cadence
            if (Kind == SupportStatusKind.Regeneration && m_character != null && m_character.IsOwner())
                PRIRONOR.Magic.Execution.Vfx.CharacterMagicVisuals.Heal(m_character, m_ttl, default, true);
            // Resetting the tick accumulator makes the first heal land one full second after each
            // reapplication.
            _tick = 0f;
            Consumed = false;
        }

        public override void UpdateStatusEffect(float dt)
        {
            // frame time capped at the remaining duration
            float remaining = Mathf.Max(0f, m_ttl - m_time);
            // The capped step is taken before the base update advances the timer. With m_ttl 20,
            // m_time 19.7 and dt 0.5, it is 0.3, so no heal is counted for time past the end.
            float effectiveDt = Mathf.Min(Mathf.Max(0f, dt), remaining);
            // The base update still receives the full dt; only the regeneration accumulator uses
            // the capped value.
            base.UpdateStatusEffect(dt);
            // a spent pool removes its effect
            if (HasLife && Value <= 0f)
            {
                // Returning here skips the regeneration branch; barriers never reach it anyway.
                Expire();
                return;
            }
            // apply care healing once per whole second until the effect ends
            if (Kind != SupportStatusKind.Regeneration || m_character == null || !m_character.IsOwner()) return;
            _tick += effectiveDt;
            // The loop applies one heal per whole second and carries the remainder. For example,
            // _tick 0.8 plus 0.3 gives one heal and leaves 0.1.
            while (_tick >= 1f)
            {
                _tick -= 1f;
                SupportCareHealing.Apply(CareSource, m_character, Value);
            }
        }

        public override string GetIconText()
        {
            if (!HasLife) return base.GetIconText();
            // Barrier icons show the remaining pool together with the remaining time instead of
            // the base text.
            return _iconText.Get(Value, m_ttl - m_time);
        }

        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            // At most one table applies, chosen by Kind; other kinds leave the modifiers
            // untouched.
            if (Kind == SupportStatusKind.Resistance) modifiers.Apply(Resist);
            else if (Kind == SupportStatusKind.Immunity) modifiers.Apply(Immune);
            else if (Kind == SupportStatusKind.WarmBlood) modifiers.Apply(Warm);
            else if (Kind == SupportStatusKind.Disruption) modifiers.Apply(Disrupted);
            else if (Kind == SupportStatusKind.Corrosion) modifiers.Apply(Corroded);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Seal stops movement outright; Slow and Blind halve the speed already computed.
            if (Kind == SupportStatusKind.Seal) speed = 0f;
            else if (Kind == SupportStatusKind.Slow) speed = speed * 0.5f;
            else if (Kind == SupportStatusKind.Blind) speed = speed * 0.5f;
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            // only Seal prohibits jumping
            if (Kind == SupportStatusKind.Seal) jump = Vector3.zero;
        }
    }

    // Vigor raises total food health by Value percent
    [HarmonyLib.HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class SupportVigorFoodPatch
    {
        private static void Postfix(Player __instance, ref float hp)
        {
            // Only the owning peer applies the bonus.
            if (!__instance.IsOwner()) return;
            StatusEffect sev = __instance.GetSEMan().GetStatusEffect(SupportStatusEffects.Hash(SupportStatusKind.Vigor));
            SupportParityStatusEffect vigor = sev as SupportParityStatusEffect;
            // Value is read as a percent: a Value of 25 turns 200 food health into 250.
            if (vigor != null) hp = hp * (1f + vigor.Value / 100f);
        }
    }

    // a sealed unit cannot attack
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class SupportSealAttackPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // While Seal is present, the Harmony prefix returns false, which skips the game's
            // StartAttack and reports the attack as not started.
            if (!__instance.GetSEMan().HaveStatusEffect(SupportStatusEffects.Hash(SupportStatusKind.Seal))) return true;
            __result = false;
            return false;
        }
    }
}
