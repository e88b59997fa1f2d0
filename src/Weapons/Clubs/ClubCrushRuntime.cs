/*
 * Runs the crush art for the local player. TryExecute re-checks availability, spends stamina,
 * starts the cooldown and trains club mastery. It then starts a coroutine on the plugin that fires
 * up to Waves(rank) pulses, spaced by PulseIntervalSeconds. Each pulse damages the hostile
 * characters inside its band and broadcasts the visual. A ClubCrushSequenceGate generation ties
 * each coroutine to the cast that started it, so after Cancel or a newer cast an old coroutine
 * stops and leaves _sequence alone. The sequence also ends once the player changes weapon, dies,
 * teleports, staggers or stops being the local owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    internal sealed class ClubCrushRuntime : IDisposable
    {
        /// <summary>
        /// Layers that block the line from the player to a target. A target behind any of them is
        /// not hit.
        /// </summary>
        private static readonly int Obstacles = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// A single static wait object reused between pulses, since the interval is constant.
        /// </summary>
        private static readonly WaitForSeconds WaveDelay = new WaitForSeconds(
            (float)ClubCrushRules.PulseIntervalSeconds);

        private readonly SwordPlayerSession _session;
        private readonly ClubCrushSequenceGate _gate = new ClubCrushSequenceGate();
        /// <summary>
        /// Weapon held when the cast starts. Pulse damage is taken from it, and CanContinue ends
        /// the sequence once the current weapon differs.
        /// </summary>
        private ItemDrop.ItemData _committedWeapon;
        /// <summary>
        /// Time at which the cooldown ends. It stays zero until the first cast, so the Cooldown
        /// state cannot appear before then.
        /// </summary>
        private double _availableAt;
        private bool _disposed;
        /// <summary>
        /// Handle of the running coroutine, kept so Cancel can stop it.
        /// </summary>
        private Coroutine _sequence;

        internal ClubCrushRuntime(SwordPlayerSession session)
        {
            _session = session;
        }

        internal float CooldownRemaining
        {
            get
            {
                return Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));
            }
        }

        internal double CooldownTotal
        {
            get
            {
                return Talents.WeaponTalents.Cooldown(_session.Player,
                    Skills.SkillType.Clubs,
                    ClubCrushRules.CooldownSeconds);
            }
        }

        internal ClubCrushAvailability Availability
        {
            get
            {
                Player player = _session.Player;
                // Runtime conditions are checked before the pure rules, and any failure reports
                // InvalidState. These include being disposed, a sequence still running, not being
                // the owning local player, death, teleporting and staggering. All other outcomes
                // come from ClubCrushRules.Evaluate with the current clock.
                if (_disposed || _gate.Busy || player == null || player != Player.m_localPlayer
                    || !player.IsOwner() || player.IsDead()
                    || player.IsTeleporting() || player.IsStaggering())
                {
                    return ClubCrushAvailability.InvalidState;
                }
                // A missing weapon or missing shared data makes the null-conditional chain yield
                // null, which counts as no club.
                bool clubEquipped = player.GetCurrentWeapon()?.m_shared?.m_skillType
                    == Skills.SkillType.Clubs;
                int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Clubs);
                float stamina = Talents.WeaponTalents.Available(player);
                return ClubCrushRules.Evaluate(
                    clubEquipped, rank, stamina, Time.timeAsDouble, _availableAt);
            }
        }

        /// <summary>
        /// Returns false without side effects when availability is not Ready. If the plugin
        /// instance is missing, it returns false while result still reads Ready.
        /// </summary>
        internal bool TryExecute(out ClubCrushAvailability result)
        {
            result = Availability;
            if (_disposed || result != ClubCrushAvailability.Ready)
            {
                return false;
            }
            MTSwordPlugin plugin = MTSwordPlugin.Current;
            if (plugin == null)
            {
                return false;
            }
            Player player = _session.Player;
            // Captured before the coroutine starts, so HitPulse and CanContinue both work against
            // the weapon held at cast time.
            _committedWeapon = player.GetCurrentWeapon();
            player.UseStamina(Talents.WeaponTalents.Cost(player, ClubCrushRules.StaminaCost));
            _availableAt = Time.timeAsDouble + CooldownTotal;
            _session.TrainWeapon(WeaponMasteryKind.Clubs, 3);
            // Begin marks the gate busy, so Availability reports InvalidState until the sequence
            // finishes or is cancelled.
            int generation = _gate.Begin();
            // Unity runs a coroutine up to its first yield inside StartCoroutine. The sequence may
            // therefore have already ended and called Finish here, and the IsCurrent check keeps
            // that dead handle from being stored.
            Coroutine sequence = plugin.StartCoroutine(ExecuteWaves(player, generation));
            if (_gate.IsCurrent(generation))
            {
                _sequence = sequence;
            }
            return true;
        }

        private IEnumerator ExecuteWaves(Player player, int generation)
        {
            int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Clubs);
            // Origin and facing are fixed when the coroutine starts, so later player movement does
            // not move the waves.
            Vector3 origin = player.transform.position;
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            // Looking straight up or down flattens the facing to zero length, so world forward is
            // used in that case.
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }
            try
            {
                // The wave count, the gate and the player state are re-checked before every pulse.
                for (int pulse = 0; pulse < ClubCrushRules.Waves(rank) && _gate.IsCurrent(generation) && CanContinue(player); pulse++)
                {
                    float radius = ClubCrushRules.WaveDistance(pulse, rank)
                        * MasteryArts.SaintChoiceEffects.CrushReach();
                    // The inner edge uses the previous pulse's distance with the same reach
                    // multiplier, so consecutive bands meet. Pulse 0 starts at zero, which covers
                    // everything from the caster outward.
                    HitPulse(player, _committedWeapon, rank, forward, origin, radius,
                        pulse == 0 ? 0f : ClubCrushRules.WaveDistance(pulse - 1, rank)
                            * MasteryArts.SaintChoiceEffects.CrushReach());
                    ClubCrushVfxRpc.Broadcast(origin, forward, radius, pulse);
                    // There is no wait after the last pulse, so the finally block runs right after
                    // it.
                    if (pulse + 1 < ClubCrushRules.Waves(rank))
                    {
                        yield return WaveDelay;
                    }
                }
            }
            finally
            {
                // Only the current generation clears _sequence, so an older coroutine finishing
                // cannot wipe the handle of a newer cast. Finish likewise ignores stale
                // generations.
                if (_gate.IsCurrent(generation))
                {
                    _sequence = null;
                }
                _gate.Finish(generation);
            }
        }

        private void HitPulse(Player player, ItemDrop.ItemData weapon, int rank,
            Vector3 forward, Vector3 origin, float radius, float previousRadius)
        {
            // Pulse damage is built once from the committed weapon and scaled by the crush
            // multiplier for the rank and Clubs skill factor.
            HitData.DamageTypes master = weapon.GetDamage();
            master.Modify(ClubCrushRules.DamageMultiplier(
                rank, player.GetSkillFactor(Skills.SkillType.Clubs)));
            List<Character> characters = SwordQuery.All;
            for (int index = 0; index < characters.Count; index++)
            {
                Character target = characters[index];
                if (!IsHostile(player, target))
                {
                    continue;
                }
                Vector3 center = target.GetCenterPoint();
                Vector3 offset = center - origin;
                Vector3 flat = new Vector3(offset.x, 0f, offset.z);
                // A target is skipped when it is outside the band or the forward cone, more than
                // 2.8 units above or below the origin, or blocked by an obstacle on the line from
                // the player's centre.
                if (!ClubCrushRules.InWave(flat.magnitude, Vector3.Dot(flat, forward), radius,
                        target.GetRadius(), previousRadius)
                    || Mathf.Abs(offset.y) > 2.8f
                    || Physics.Linecast(player.GetCenterPoint(), center, Obstacles, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                HitData hit = new HitData();
                // Cloned for each target, so every hit starts from the same master values.
                hit.m_damage = master.Clone();
                hit.m_point = center;
                hit.m_dir = forward;
                hit.m_skill = Skills.SkillType.Clubs;
                // There is no push on the hit itself, and target motion comes from
                // ClubEnemyMotion.Trigger instead.
                hit.m_pushForce = 0f;
                hit.m_statusEffectHash = ClubShatteredEffect.Hash;
                // Players take no stagger from the crush. Other targets get a stagger of 3 scaled
                // by the CrushStagger choice effect.
                hit.m_staggerMultiplier = target.IsPlayer() ? 0f
                    : ClubCrushRules.Stagger * MasteryArts.SaintChoiceEffects.CrushStagger();
                // Skill level is 8% of total physical damage, with a floor of 3. For example, 100
                // physical damage gives 8, and 20 gives 3.
                hit.m_skillLevel = Mathf.Max(3f, master.GetTotalPhysicalDamage() * 0.08f);
                hit.SetAttacker(player);
                Talents.WeaponTalents.Hit(target, hit, false);
                target.Damage(hit);
                ClubEnemyMotion.Trigger(target, ClubEnemyMotion.Kind.EarthSpikeLaunch,
                    origin, 0.52f, player);
                // Re-checked after each target, so a state change during the loop ends the pulse
                // early.
                if (!CanContinue(player))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The same player conditions as Availability, plus the current weapon must still be the
        /// one committed at cast time.
        /// </summary>
        private bool CanContinue(Player player)
        {
            return player != null
                && player == Player.m_localPlayer
                && player.IsOwner()
                && !player.IsDead()
                && !player.IsTeleporting()
                && !player.IsStaggering()
                && player.GetCurrentWeapon() == _committedWeapon;
        }

        private static bool IsHostile(Player player, Character target)
        {
            return ClubHostility.Hostile(player, target);
        }

        /// <summary>
        /// Stops the running coroutine if there is one. It then advances the gate generation, so
        /// any coroutine still alive finds itself stale at its next check and ends.
        /// </summary>
        internal void Cancel()
        {
            if (_sequence != null && MTSwordPlugin.Current != null)
            {
                MTSwordPlugin.Current.StopCoroutine(_sequence);
            }
            _sequence = null;
            _gate.Cancel();
            _committedWeapon = null;
        }

        /// <summary>
        /// Safe to call more than once. Afterwards _disposed keeps Availability at InvalidState and
        /// TryExecute refusing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Cancel();
        }
    }
}
