/*
 * Runs the air-slash technique for the local player. Prepare arms a set of charges, and each
 * OnSwing spends stamina and one charge, then starts a coroutine on the plugin host. Release moves
 * the wave one physics step at a time and strikes hostile characters along its path until the
 * range runs out or an obstacle is met. _availableAt holds both the short gap between charged
 * waves and the full cooldown. Only one wave flies at a time, because arming and firing refuse
 * while _flight is set.
 */
using System.Collections;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Techniques.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.AirSlash
{
    internal sealed class AirSlashRuntime
    {
        private readonly SwordPlayerSession _session;
        private Coroutine _flight;
        /// <summary>
        /// Plugin behaviour that started the coroutine, kept so Dispose can stop it on the same
        /// object.
        /// </summary>
        private MTSwordPlugin _host;
        /// <summary>
        /// Time.timeAsDouble at which the next wave may fire; both the 0.35 second gap and the full
        /// cooldown are written here.
        /// </summary>
        private double _availableAt;
        private bool _disposed;
        private static readonly WaitForSeconds ReleaseDelay =
            new WaitForSeconds(AirSlashRules.Delay);
        private static readonly WaitForFixedUpdate PhysicsStep = new WaitForFixedUpdate();
        /// <summary>
        /// Layers that stop the wave and hide targets from it; every query that uses this mask
        /// ignores triggers.
        /// </summary>
        private static readonly int Obstacles = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        // Delay between charged waves.
        private const double Between = 0.35;
        internal bool Prepared { get; private set; }
        internal int Charges { get; private set; }
        private int MaxCharges
        {
            get { return _session.Techniques == null ? 3 : _session.Techniques.MaxCharges("air_slash"); }
        }

        internal float CooldownRemaining
        {
            get { return Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble)); }
        }

        private readonly PRIRONOR.Weapons.Techniques.Runtime.ReusableTargetBuffer<Character> _targets =
            new PRIRONOR.Weapons.Techniques.Runtime.ReusableTargetBuffer<Character>(32);
        private readonly HitData _hit = new HitData();

        internal AirSlashRuntime(SwordPlayerSession session)
        {
            _session = session;
        }

        internal bool Prepare()
        {
            if (_disposed)
            {
                return false;
            }

            // A second Prepare while armed disarms instead, and it still reports success.
            if (Prepared)
            {
                Unload();
                return true;
            }

            if (!CanRelease() || Time.timeAsDouble < _availableAt || _flight != null)
            {
                return false;
            }

            Prepared = true;
            Charges = MaxCharges;
            return true;
        }

        internal void Cancel()
        {
            if (Prepared)
            {
                Unload();
            }
        }

        private void Unload()
        {
            // Cooldown starts only when some but not all charges were spent: with three charges,
            // disarming after one wave (two left) starts it, while disarming unused (three left)
            // costs nothing.
            if (Charges < MaxCharges && Charges > 0)
            {
                _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Swords, AirSlashRules.Cooldown);
            }

            Prepared = false;
            Charges = 0;
        }

        private bool CanRelease()
        {
            Player player = _session.Player;
            // Only the local, owning, living player who holds a sword-skill weapon at rank 1 or
            // more may release; teleporting or staggering also blocks it.
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead()
                || player.IsTeleporting() || player.IsStaggering()
                || _session.Progress.Rank < 1 || player.GetCurrentWeapon() == null
                || player.GetCurrentWeapon().m_shared.m_skillType != Skills.SkillType.Swords)
            {
                return false;
            }

            return true;
        }

        internal bool CanFireNow
        {
            get { return Prepared && !_disposed && CanRelease() && Time.timeAsDouble >= _availableAt && _flight == null; }
        }

        internal bool OnSwing()
        {
            if (!Prepared || !CanRelease())
            {
                return false;
            }

            Player player = _session.Player;
            // The base 16 stamina is scaled by ChargeCostFactor for the current charge count, then
            // passed through the talent cost adjustment.
            float cost = WeaponTalents.Cost(player, AirSlashRules.Stamina * Techniques.Rules.TechniqueParityRules.ChargeCostFactor(MaxCharges));
            // Stamina is checked before cooldown, so an exhausted player gets the bar flash even
            // during the gap; stamina is spent only after every check passes, so a refused swing
            // costs nothing.
            if (!player.HaveStamina(cost))
            {
                global::Hud.instance?.StaminaBarEmptyFlash();
                return false;
            }

            if (Time.timeAsDouble < _availableAt || _flight != null)
            {
                return false;
            }

            _host = MTSwordPlugin.Current;
            if (_host == null)
            {
                return false;
            }

            // Charges drops before the wave flies: the last charge disarms and starts the full
            // talent-adjusted cooldown, while any earlier one starts only the 0.35 second gap.
            bool final = --Charges <= 0;
            if (final)
            {
                Prepared = false;
                Charges = 0;
                _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(player, Skills.SkillType.Swords, AirSlashRules.Cooldown);
            }
            else
            {
                _availableAt = Time.timeAsDouble + Between;
            }

            _session.RefreshPreparationVisual();
            player.UseStamina(cost);
            _flight = _host.StartCoroutine(Release());
            _session.Train(SwordStyle.Sword, 2);
            return true;
        }

        private IEnumerator Release()
        {
            // The 0.14 second wind-up passes first, so player state and disposal are tested again
            // afterwards.
            yield return ReleaseDelay;

            if (_disposed || !CanRelease())
            {
                _flight = null;
                yield break;
            }

            try
            {
                Player player = _session.Player;
                player.GetSEMan().AddStatusEffect(WindStanceEffect.Hash, true, 0, 0f, -1);
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                HitData.DamageTypes damage = weapon.GetDamage();
                // Damage is the weapon's own damage scaled by rank and sword skill: rank 1 with
                // skill factor 0 gives 0.55 × 1 × 1.08 × 0.6 ≈ 0.356, and rank 6 with factor 1
                // gives 0.55 × 1.5 × 1.48 × 1 ≈ 1.22.
                damage.Modify(AirSlashRules.Power(_session.Progress.Rank, player.GetSkillFactor(Skills.SkillType.Swords)));
                // Range is 14 metres at rank 1 and grows by 2 per rank, up to 24 at rank 6.
                float range = AirSlashRules.Range(_session.Progress.Rank);
                Vector3 direction = player.GetLookDir();
                direction.Normalize();
                Vector3 position = player.transform.position + Vector3.up * 1.1f + player.transform.forward * 0.6f;
                SwordWaveVfxRpc.Send(player, 0, position, direction, range, AirSlashRules.Speed, AirSlashRules.Width, "air_slash");

                // Candidates are gathered once at launch, within range plus 5 metres of the start
                // point; characters that come into reach later are never struck by this wave.
                System.Collections.Generic.List<Character> candidates = SwordQuery.All;
                _targets.Clear();
                _targets.EnsureCapacity(candidates.Count);
                for (int i = 0; i < candidates.Count; i++)
                {
                    Character candidate = candidates[i];
                    if (!Hostile(player, candidate))
                    {
                        continue;
                    }

                    if ((candidate.GetCenterPoint() - position).sqrMagnitude
                        > (range + 5f) * (range + 5f))
                    {
                        continue;
                    }

                    _targets.Add(candidate);
                }

                while (range > 0f && !_disposed)
                {
                    if (player == null || player != Player.m_localPlayer || player.IsDead()
                        || !player.IsOwner() || player.IsTeleporting())
                    {
                        break;
                    }

                    yield return PhysicsStep;
                    if (_disposed || player == null || player != Player.m_localPlayer || player.IsDead() || !player.IsOwner() || player.IsTeleporting())
                    {
                        break;
                    }

                    // Advance by at most the remaining range. The wave continues
                    // after hitting and stops at the first terrain, wall or
                    // maximum range.
                    float travel = AirSlashRules.Step(range, Time.fixedDeltaTime);
                    // Step returns 0 for non-positive or non-finite input, which ends the flight.
                    // At Speed 24 and a 0.02 second physics step the wave moves 0.48 metres per
                    // step, so a 14 metre shot takes about 30 steps, and the last step is clipped
                    // to the remaining range.
                    if (travel <= 0f)
                    {
                        break;
                    }

                    bool blocked = Physics.Raycast(position, direction, out RaycastHit obstacle, travel, Obstacles, QueryTriggerInteraction.Ignore);
                    if (blocked)
                    {
                        // A hit shortens this step to the obstacle, so targets past the wall are
                        // not tested, and the loop ends after this step.
                        travel = obstacle.distance;
                    }

                    Vector3 next = position + direction * travel;
                    for (int i = 0; i < _targets.Count; i++)
                    {
                        Character target = _targets.Get(i);
                        if (!Hostile(player, target))
                        {
                            continue;
                        }

                        Vector3 point = target.GetCenterPoint();
                        Vector3 offset = point - position;
                        // The allowed distance is half the wave width (0.8) plus the target's
                        // radius, passed to SwordWaveRules.Intersects with this step's segment.
                        float halfWidth = AirSlashRules.Width * 0.5f + target.GetRadius();
                        if (!SwordWaveRules.Intersects(offset.x, offset.y, offset.z,
                                direction.x, direction.y, direction.z, travel, halfWidth))
                        {
                            continue;
                        }

                        // Obstructed targets stay eligible for a later,
                        // unobstructed simulation step.
                        if (Physics.Linecast(position, point, Obstacles, QueryTriggerInteraction.Ignore))
                        {
                            continue;
                        }

                        _targets.Take(i);
                        // Fill rewrites the shared _hit for each target, because the effect,
                        // talent and damage calls below all receive that same instance.
                        AirSlashHitWriter.Fill(_hit, player, damage, (short)weapon.m_shared.m_toolTier, point, direction);
                        SwordStyleEffects.Apply(_hit, player, target, SwordStyle.Sword);
                        WeaponTalents.Hit(target, _hit, false);
                        target.Damage(_hit);
                        SwordWaveRemoteVisual.Impact(player, 0, point);
                        if (_disposed || player == null || player.IsDead() || !player.IsOwner())
                        {
                            break;
                        }
                    }

                    position = next;
                    range -= travel;
                    if (blocked)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Cleanup runs whether the flight ended by range, an obstacle or a failed check;
                // clearing _flight lets the next swing fire.
                SwordWaveVfxRpc.Stop(_session.Player, 0);
                _targets.Clear();
                _hit.m_hitCollider = null;
                _hit.m_attacker = ZDOID.None;
                _flight = null;
            }
        }

        private static bool Hostile(Player player, Character target)
        {
            // Players, tamed creatures, the caster and the dead are never targets; the rest must
            // also be enemies of the player by BaseAI's check.
            return target != null && target != player && !target.IsDead()
                && !target.IsPlayer() && !target.IsTamed() && BaseAI.IsEnemy(player, target);
        }

        internal void Dispose()
        {
            // Setting _disposed first makes Prepare, CanFireNow and a running Release loop refuse
            // from now on; the coroutine is stopped, and the same cleanup as Release's finally is
            // repeated here.
            _disposed = true;
            Prepared = false;
            SwordWaveVfxRpc.Stop(_session.Player, 0);
            if (_flight != null && _host != null)
            {
                _host.StopCoroutine(_flight);
            }

            _targets.Clear();
            _hit.m_hitCollider = null;
            _hit.m_attacker = ZDOID.None;
            _flight = null;
            _host = null;
        }
    }

}
