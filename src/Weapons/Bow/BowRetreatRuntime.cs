/*
 * Decides whether the bow retreat can fire and then performs it. BowRetreatRules holds pure checks
 * on rank, stamina and cooldown times. BowRetreatRuntime feeds those checks the local player's
 * live state. On success it installs the Windrun status effect, spends stamina, starts the
 * cooldown, trains bow mastery and broadcasts the visual. Disposing removes the effect again.
 */
using System;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal static class BowRetreatRules
    {
        internal const int RequiredRank = 2;
        internal const float StaminaCost = 20f;
        internal const double CooldownSeconds = 12d;
        internal const float DurationSeconds = 10f;
        internal const float SpeedMultiplier = 1.6f;

        internal static double Cooldown(int rank) => BowMasteryRules.Cooldown(CooldownSeconds, rank);

        internal static BowRetreatAvailability Evaluate(int rank, float stamina,
            double now, double availableAt)
        {
            // Any negative or non-finite input yields InvalidState before the other checks, so bad
            // time or stamina values never read as a cooldown or a stamina shortage.
            if (rank < 0 || !IsFinite(stamina) || stamina < 0f || !IsFinite(now) ||
                !IsFinite(availableAt) || now < 0d || availableAt < 0d)
                return BowRetreatAvailability.InvalidState;
            // The checks run in a fixed order: rank, then cooldown, then stamina. For example,
            // rank 2, now 5 and availableAt 8 give Cooldown whatever the stamina is.
            if (rank < RequiredRank) return BowRetreatAvailability.NotLearned;
            if (now < availableAt) return BowRetreatAvailability.Cooldown;
            if (stamina < StaminaCost) return BowRetreatAvailability.InsufficientStamina;
            return BowRetreatAvailability.Ready;
        }

        /// <summary>
        /// Negative components are clamped to zero so they cannot cancel positive ones; blunt -5
        /// with pierce 12 sums to 12, not 7.
        /// </summary>
        internal static float PhysicalDamage(float blunt, float slash, float pierce, float chop, float pickaxe) =>
            Math.Max(0f, blunt) + Math.Max(0f, slash) + Math.Max(0f, pierce) +
            Math.Max(0f, chop) + Math.Max(0f, pickaxe);

        internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    internal sealed class BowRetreatRuntime : IDisposable
    {
        internal const string ActionId = "bow_retreat";
        internal static readonly int HitMarker = "MT.Sword.BowRetreat".GetStableHashCode();

        private readonly SwordPlayerSession _session;
        private double _availableAt;
        private bool _disposed;

        internal BowRetreatRuntime(SwordPlayerSession session) => _session = session;

        internal BowRetreatAvailability Availability
        {
            get
            {
                var player = _session.Player;
                // After disposal, or for a player who fails the bow checks, rank and cooldown are
                // not consulted at all.
                if (_disposed || !CanUseBow(player)) return BowRetreatAvailability.InvalidState;
                int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
                return BowRetreatRules.Evaluate(rank,
                    WeaponTalents.Available(player),
                    Time.timeAsDouble, _availableAt);
            }
        }

        internal bool HasBowEquipped => CanUseBow(_session.Player);

        internal double CooldownTotal
        {
            get
            {
                int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
                // The base cooldown is first scaled by bow mastery rank, then passed through the
                // talent recovery rule together with the bows tree's cooldown tuning.
                return WeaponTalentTimingRules.Recovery(BowRetreatRules.Cooldown(rank),
                    WeaponTalentProvider.Instance.ForTree(_session.Player,
                    "weapon.bows").Cooldown, 10f);
            }
        }

        internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

        internal bool TryExecute(out BowRetreatAvailability result)
        {
            result = Availability;
            if (_disposed || result != BowRetreatAvailability.Ready) return false;
            var player = _session.Player;
            // The effect is added before any cost is paid. If the SE manager is missing or returns
            // no effect, the player keeps their stamina and no cooldown starts.
            var effect = player.GetSEMan()?.AddStatusEffect(WindrunEffect.Hash);
            if (effect == null) { result = BowRetreatAvailability.InvalidState; return false; }

            player.UseStamina(WeaponTalents.Cost(player, BowRetreatRules.StaminaCost));
            // The cooldown end is fixed at activation, so later rank or talent changes do not
            // alter a cooldown that is already running.
            _availableAt = Time.timeAsDouble + CooldownTotal;
            _session.TrainWeapon(WeaponMasteryKind.Bows, 2);
            WindrunVfxRpc.Broadcast(player, BowRetreatRules.DurationSeconds);
            return true;
        }

        /// <summary>
        /// Only the local, owning, living player qualifies, and only while not teleporting,
        /// staggering or swimming and while holding a weapon whose skill is Bows.
        /// </summary>
        private static bool CanUseBow(Player player) => player != null && player == Player.m_localPlayer && player.IsOwner() &&
                                                        !player.IsDead() && !player.IsTeleporting() && !player.IsStaggering() && !player.IsSwimming() &&
                                                        player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Bows;

        public void Dispose()
        {
            // Repeated calls do nothing. The effect is removed only when this client owns the
            // player.
            if (_disposed) return;
            _disposed = true;
            var player = _session.Player;
            if (player != null && player.IsOwner()) player.GetSEMan()?.RemoveStatusEffect(WindrunEffect.Hash);
        }
    }
}
