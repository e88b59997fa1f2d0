/*
 * Lets the local player harden while holding a club, and defines the rules and damage-reducing
 * status effects for the club reinforce and club stand arts. ClubReinforceRuntime gates the art
 * through Reason. TryExecute re-runs those checks, then applies ClubReinforceEffect, charges
 * stamina, sets the effect's duration, starts the cooldown, trains club mastery and plays
 * feedback. Each effect scales incoming damage only on the instance that owns the character.
 * ClubStandRules.Evaluate is a pure check over values the caller passes in, so its result depends
 * only on those arguments.
 */
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    /// <summary>
    /// Stoneward: the club wielder hardens for a few seconds and takes a quarter less damage.
    /// </summary>
    internal sealed class ClubReinforceRuntime
    {
        /// <summary>
        /// The state lookup in SwordActionProvider compares against the literal "club_reinforce",
        /// not this constant, so a rename has to change both.
        /// </summary>
        internal const string ActionId = "club_reinforce";
        internal const int RequiredRank = 5;
        internal const float StaminaCost = 30f;
        internal const double CooldownSeconds = 0d;
        internal const float DurationSeconds = 4f;
        private readonly SwordPlayerSession _session;
        /// <summary>
        /// Absolute Time.timeAsDouble at which the art may run again; it starts at 0, so a new
        /// runtime is off cooldown.
        /// </summary>
        private double _availableAt;

        internal ClubReinforceRuntime(SwordPlayerSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Clamped so a passed deadline reads 0; for example, _availableAt 105.5 at time 103 gives
        /// 2.5.
        /// </summary>
        internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));
        internal double CooldownTotal => WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Clubs, CooldownSeconds);
        internal bool Ready => Reason() == null;

        /// <summary>
        /// Null when the art may start; otherwise the localization key of the first failing check:
        /// state, weapon, rank, cooldown, then stamina.
        /// </summary>
        private string Reason()
        {
            Player player = _session.Player;
            // Because && binds tighter than ||, the effect lookup fails only when
            // ObjectDB.instance exists and does not know the hash; with no ObjectDB this check
            // passes.
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead()
                || player.IsTeleporting() || player.IsStaggering()
                || ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(ClubReinforceEffect.Hash) == null)
                return "club_reinforce_unavailable";
            // With no weapon the null-conditional chain yields null, which is not Clubs, so an
            // empty hand reports unavailable.
            if (player.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Clubs)
                return "club_reinforce_unavailable";
            if (_session.WeaponMastery.Rank(WeaponMasteryKind.Clubs) < RequiredRank)
                return "club_reinforce_locked";
            if (Time.timeAsDouble < _availableAt) return "club_reinforce_cooldown";
            // The check uses the base cost of 30, while TryExecute charges
            // WeaponTalents.Cost(player, StaminaCost).
            return WeaponTalents.Available(player) < StaminaCost ? "club_reinforce_stamina" : null;
        }

        internal bool TryExecute(out string reason)
        {
            // Checks run again at execution, so a Ready value read earlier is never relied on.
            reason = Reason();
            if (reason != null) return false;
            Player player = _session.Player;
            // The effect is added before anything is spent, so a null result returns with no
            // stamina used, no cooldown started and no training.
            if (player.GetSEMan()?.AddStatusEffect(ClubReinforceEffect.Hash, true, 0, 0f, -1) == null)
            {
                reason = "club_reinforce_unavailable";
                return false;
            }
            player.UseStamina(WeaponTalents.Cost(player, StaminaCost));
            // Runs after the effect exists, so WeaponTalents.StatusDuration works on the newly
            // added instance.
            WeaponTalents.StatusDuration(player, ClubReinforceEffect.Hash, DurationSeconds);
            // The deadline is set after success only; CooldownTotal derives from the 0-second base
            // through WeaponTalents.Cooldown.
            _availableAt = Time.timeAsDouble + CooldownTotal;
            _session.TrainWeapon(WeaponMasteryKind.Clubs, RequiredRank);
            HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(player);
            MacePowerPresentation.Pulse(player, player.GetCenterPoint(), 0.7f);
            return true;
        }
    }

    internal sealed class ClubReinforceEffect : StatusEffect
    {
        internal const string EffectName = "PRIRONOR.Weapons.Stoneward";
        internal static readonly int Hash = EffectName.GetStableHashCode();
        internal const float DamageTaken = 0.75f;

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // Only the owning instance scales the hit, so non-owners pass it through unchanged; a
            // 40-damage hit becomes 30.
            if (hit == null || m_character == null || !m_character.IsOwner()) return;
            hit.m_damage.Modify(DamageTaken);
        }
    }

    internal static class ClubStandRules
    {
        internal const int RequiredRank = 3;
        internal const float StaminaCost = 18f;

        /// <summary>
        /// Check order sets the reported reason: weapon, rank, state, cooldown, then stamina.
        /// </summary>
        internal static ClubStandAvailability Evaluate(bool clubEquipped, int masteryRank, float stamina,
            bool effectAvailable, double now, double availableAt)
        {
            // Returns the first failing check, so a player with no club and no stamina sees
            // WrongWeapon, not InsufficientStamina.
            if (!clubEquipped) return ClubStandAvailability.WrongWeapon;
            if (masteryRank < RequiredRank) return ClubStandAvailability.NotLearned;
            // Non-finite times are treated as an invalid state before the cooldown comparison,
            // because any comparison involving NaN is false.
            if (!effectAvailable || double.IsNaN(now) || double.IsInfinity(now)
                || double.IsNaN(availableAt) || double.IsInfinity(availableAt))
                return ClubStandAvailability.InvalidState;
            // For example, now 10 with availableAt 12 gives Cooldown; equal values pass.
            if (now < availableAt) return ClubStandAvailability.Cooldown;
            // NaN or infinite stamina is reported as insufficient; 17.9 stamina also fails against
            // the cost of 18.
            if (float.IsNaN(stamina) || float.IsInfinity(stamina) || stamina < StaminaCost)
                return ClubStandAvailability.InsufficientStamina;
            return ClubStandAvailability.Ready;
        }
    }

    /// <summary>
    /// The club stand: while it lasts the wielder takes 35% less damage; during its first seconds it
    /// is still capturing the enemies it taunted, and no second stand or gravity pulse may start.
    /// </summary>
    internal sealed class ClubStandEffect : StatusEffect
    {
        internal const string EffectName = "MT_Sword_ClubStand_v2";
        internal static readonly int Hash = EffectName.GetStableHashCode();
        internal const float DamageTaken = 0.65f;
        internal const float CaptureSeconds = 3f;

        /// <summary>
        /// True while m_time is in [0, 3) and the effect is not done; m_time 2.9 captures, 3.0 does
        /// not.
        /// </summary>
        internal bool IsCapturing => m_time < CaptureSeconds && !IsDone();

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // Same owner rule as the reinforce effect; a 100-damage hit becomes 65.
            if (hit == null || m_character == null || !m_character.IsOwner()) return;
            hit.m_damage.Modify(DamageTaken);
        }
    }
}
