/*
 * Decides when the knife Veil can be cast and applies it for the local player. KnifeVeilRules
 * holds fixed tuning values and pure checks: Evaluate ranks a cast attempt into one availability
 * result, and Remaining turns a millisecond end time into seconds left. KnifeVeilRuntime reads the
 * session's player and knife mastery rank, and on a ready cast adds the status effect, spends
 * stamina, sets the cooldown and starts the group cast.
 */
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives
{
    internal static class KnifeVeilRules
    {
        internal const string ActionId = "knife_veil";
        internal const int RequiredRank = 2;
        internal const float StaminaCost = 20f;
        internal const double CooldownSeconds = 25d;
        internal const float DurationSeconds = 20f;
        internal const float DetectionMultiplier = 0f;
        internal const float AmbushCritical = 2.5f;
        internal const float AmbushWindow = .8f;
        internal const float DamageTaken = 2f;

        internal static KnifeVeilAvailability Evaluate(bool knife, int rank, float stamina, double now, double availableAt)
        {
            // Checks run in order: invalid input, then rank, then cooldown, then stamina. So a
            // rank-2 player with 10 stamina at time 5 with availableAt 30 gets Cooldown, not
            // InsufficientStamina.
            if (!knife || rank < 0 || !Finite(stamina) || stamina < 0f || !Finite(now) || now < 0 || !Finite(availableAt) || availableAt < 0)
                return KnifeVeilAvailability.InvalidState;
            if (rank < RequiredRank) return KnifeVeilAvailability.NotLearned;
            if (now < availableAt) return KnifeVeilAvailability.Cooldown;
            return stamina >= StaminaCost ? KnifeVeilAvailability.Ready : KnifeVeilAvailability.InsufficientStamina;
        }

        internal static float Remaining(long until, double networkSeconds, float maximumSeconds = DurationSeconds)
        {
            // Returns 0 unless maximumSeconds lies between DurationSeconds and 22.
            if (until <= 0 || !Finite(networkSeconds) || networkSeconds < 0 || !Finite(maximumSeconds) ||
                maximumSeconds < DurationSeconds || maximumSeconds > 22f) return 0f;
            double seconds = until / 1000d - networkSeconds;
            // An end time further out than the cap plus 0.25 s counts as invalid and gives 0, not
            // the cap. Example: until 130000 at network time 112 gives 18 s, but at time 100 it
            // gives 30, above 20.25, so 0.
            if (seconds <= 0d || seconds > maximumSeconds + .25d) return 0f;
            return (float)System.Math.Min(seconds, maximumSeconds);
        }

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    internal sealed class KnifeVeilRuntime : System.IDisposable
    {
        readonly SwordPlayerSession _session;
        double _availableAt;
        bool _disposed;

        internal KnifeVeilRuntime(SwordPlayerSession session) { _session = session; }

        internal bool Active => ((Object)_session.Player != null && (_session.Player.GetSEMan()?.HaveStatusEffect(KnifeVeilEffect.Hash) ?? false)) || KnifeVeilGroup.Active(_session.Player);
        /// <summary>
        /// Measured against Unity's local Time.timeAsDouble, like _availableAt, not network time.
        /// </summary>
        internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

        internal KnifeVeilAvailability Availability
        {
            get
            {
                Player player = _session.Player;
                // Every disqualifying player state collapses into InvalidState before the rules
                // are consulted.
                if (_disposed || (Object)player == null || (Object)player != (Object)Player.m_localPlayer || !player.IsOwner() ||
                    player.IsDead() || player.IsTeleporting() || player.IsStaggering() || player.IsSwimming() || player.InAttack()) return KnifeVeilAvailability.InvalidState;
                // The knife flag passed here is only whether any weapon is currently equipped.
                return KnifeVeilRules.Evaluate(player.GetCurrentWeapon() != null, _session.WeaponMastery.Rank(WeaponMasteryKind.Knives), WeaponTalents.Available(player), Time.timeAsDouble, _availableAt);
            }
        }

        internal bool TryExecute(out KnifeVeilAvailability result)
        {
            result = Availability;
            if (result != KnifeVeilAvailability.Ready) return false;
            Player player = _session.Player;
            // The status effect is added before any cost. If the SEMan is missing or the add
            // returns null, no stamina is spent and no cooldown starts.
            if (player.GetSEMan()?.AddStatusEffect(KnifeVeilEffect.Hash, true, 0, 0f, -1) == null)
            {
                result = KnifeVeilAvailability.InvalidState;
                return false;
            }
            player.UseStamina(WeaponTalents.Cost(player, KnifeVeilRules.StaminaCost));
            WeaponTalents.StatusDuration(player, KnifeVeilEffect.Hash, KnifeVeilRules.DurationSeconds);
            // The cooldown comes from WeaponTalentTimingRules.Recovery, using the 25 s base, the
            // player's talent cooldown and the talent-adjusted duration, offset from the current
            // local time.
            _availableAt = Time.timeAsDouble + WeaponTalentTimingRules.Recovery(KnifeVeilRules.CooldownSeconds, WeaponTalents.For(player).Cooldown, WeaponTalents.Duration(player, KnifeVeilRules.DurationSeconds));
            KnifeVeilGroup.Cast(player);
            // Knife mastery is trained only on a successful cast.
            _session.TrainWeapon(WeaponMasteryKind.Knives, 2);
            return true;
        }

        internal void Cancel()
        {
            Player player = _session.Player;
            // Only the owner removes the effect and cancels the group cast, since the status
            // effect lives on the owned player.
            if ((Object)player != null && player.IsOwner())
            {
                KnifeVeilGroup.Cancel(player);
                player.GetSEMan()?.RemoveStatusEffect(KnifeVeilEffect.Hash);
            }
        }

        public void Dispose()
        {
            // Dispose runs once. Setting _disposed first makes Availability report InvalidState
            // from then on.
            if (_disposed) return;
            _disposed = true;
            Cancel();
        }
    }
}
