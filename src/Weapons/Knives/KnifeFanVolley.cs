/*
 * Drives one fan of knives thrown by the local player. The constructor picks up to five visible
 * enemies nearest the player and aims each blade either at one of them, reusing targets
 * round-robin, or along a 50-degree horizontal fan, with launches staggered by 0.05 seconds.
 * Launch records the volley, broadcasts it, and starts Fly. Each frame, Fly retargets blades whose
 * target became invalid, steps them authoritatively, sends each change to peers, and applies
 * damage when a blade finishes on a valid target. Leaving the loop cancels whatever is still
 * flying.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Techniques;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Knives;

internal sealed class KnifeFanVolley
{
    /// <summary>
    /// Volleys still flying, so CancelAll can stop them all. Fly removes each volley when it ends.
    /// </summary>
    private static readonly HashSet<KnifeFanVolley> Active = new();
    /// <summary>
    /// Ids count up per process. Receivers key them together with the sender, so equal ids from
    /// different peers do not collide.
    /// </summary>
    private static int _nextId;
    internal readonly int Id;
    private readonly Player _player;
    private readonly HitData.DamageTypes _damage;
    internal readonly KnifeFanFlight[] Flights = new KnifeFanFlight[KnifeFanRules.BladeCount];
    /// <summary>
    /// Scratch buffers filled by Candidates, sorted by squared distance to the player, nearest
    /// first.
    /// </summary>
    private readonly Character[] _candidates = new Character[KnifeFanRules.BladeCount];
    private readonly float[] _distances = new float[KnifeFanRules.BladeCount];
    private readonly Vector3 _origin;

    internal KnifeFanVolley(Player player, Vector3 origin, Vector3 aim, HitData.DamageTypes damage)
    {
        Id = ++_nextId; _player = player; _origin = origin; _damage = damage;
        var candidates = Candidates(origin);
        for (var i = 0; i < Flights.Length; i++)
        {
            var slot = KnifeFanRules.TargetSlot(i, candidates);
            var target = slot < 0 ? null : _candidates[slot];
            // Blade i of 5 turns by lerp(-25, 25, i/4) degrees around world up, giving -25, -12.5,
            // 0, 12.5 and 25.
            var direction = Quaternion.AngleAxis(Mathf.Lerp(-KnifeFanRules.HalfAngleDegrees, KnifeFanRules.HalfAngleDegrees, i / (Flights.Length - 1f)), Vector3.up) * aim;
            Flights[i] = new KnifeFanFlight(origin, target != null ? target.GetCenterPoint() : origin + direction * KnifeFanRules.BaseRange,
                target, i * 0.05f);
        }
    }

    internal void Launch(int itemHash)
    {
        Active.Add(this);
        KnifeFanThrowRpc.Send(itemHash, _origin, this);
        MTSwordPlugin.Current.StartCoroutine(Fly());
    }

    internal static void CancelAll()
    {
        foreach (var volley in Active) volley.Cancel();
        Active.Clear();
    }

    private void Cancel()
    {
        for (var i = 0; i < Flights.Length; i++) if (!Flights[i].Done && !Flights[i].Cancelled)
        { Flights[i].Cancelled = true; KnifeFanThrowRpc.Change(Id, i, Flights[i]); }
    }

    /// <summary>
    /// A valid target is a living, untamed enemy of the player, other than the player, within 20
    /// units of the player.
    /// </summary>
    private bool Valid(Character target) => target != null && target != _player && !target.IsDead() &&
        !target.IsTamed() && BaseAI.IsEnemy(_player, target) &&
        KnifeFanRules.WithinRange((target.transform.position - _player.transform.position).sqrMagnitude);

    /// <summary>
    /// Keeps the five nearest valid characters that have a clear line from the given point, using
    /// an insertion sort into the fixed buffers, and returns how many slots are filled.
    /// </summary>
    private int Candidates(Vector3 from)
    {
        Array.Clear(_candidates, 0, _candidates.Length);
        var count = 0;
        var query = SwordQuery.All;
        for (var i = 0; i < query.Count; i++)
        {
            var candidate = query[i];
            if (!Valid(candidate)) continue;
            var point = candidate.GetCenterPoint();
            if (Physics.Linecast(from, point, KnifeFanFlight.ObstacleMask,
                QueryTriggerInteraction.Ignore)) continue;
            var distance = (candidate.transform.position - _player.transform.position).sqrMagnitude;
            // When the buffer is full, a candidate no nearer than the current fifth is skipped.
            // Otherwise it takes the last slot and shifts toward the front past every farther
            // entry; for example, distances 4 and 9 plus a new 6 end as 4, 6, 9.
            var insert = count < _candidates.Length ? count++ : count;
            if (insert == _candidates.Length && distance >= _distances[insert - 1]) continue;
            insert = Mathf.Min(insert, _candidates.Length - 1);
            while (insert > 0 && _distances[insert - 1] > distance)
            {
                _candidates[insert] = _candidates[insert - 1];
                _distances[insert] = _distances[insert - 1];
                insert--;
            }
            _candidates[insert] = candidate;
            _distances[insert] = distance;
        }
        return count;
    }

    private void Retarget(KnifeFanFlight blade)
    {
        // Picks the candidate, nearest first, that the fewest other blades already aim at; on a
        // tie the nearer one wins. With no candidate, the blade flies straight on for 20 units as
        // a ground knife.
        var count = Candidates(blade.Position); var best = -1; var bestUse = int.MaxValue;
        for (var i = 0; i < count; i++)
        {
            var use = 0;
            for (var j = 0; j < Flights.Length; j++) if (!ReferenceEquals(Flights[j], blade) && Flights[j].Target == _candidates[i]) use++;
            if (use < bestUse) { bestUse = use; best = i; }
        }
        blade.Target = best >= 0 ? _candidates[best] : null;
        blade.Mode = blade.Target != null ? (byte)1 : (byte)0;
        blade.End = blade.Target != null ? blade.Target.GetCenterPoint() : blade.Position + blade.Direction * 20f;
    }

    private IEnumerator Fly()
    {
        try
        {
            // The loop ends if the thrower dies, teleports, loses ownership or stops being the
            // local player. The finally block then cancels the remaining blades.
            while (_player != null && !_player.IsDead() && !_player.IsTeleporting() && _player.IsOwner() &&
                   _player == Player.m_localPlayer)
            {
                var any = false;
                for (var i = 0; i < Flights.Length; i++)
                {
                    var flight = Flights[i]; if (flight.Done || flight.Cancelled) continue;
                    any = true;
                    // A lost target is replaced before stepping, and the new aim is sent so peers
                    // follow it.
                    if (flight.Mode == 1 && !Valid(flight.Target)) { Retarget(flight); KnifeFanThrowRpc.Change(Id, i, flight); }
                    if (!flight.Step(Time.deltaTime, true)) continue;
                    KnifeFanThrowRpc.Change(Id, i, flight);
                    // Damage applies only when the finished blade is still in entity mode with a
                    // valid target. Blocked or timed-out blades have already dropped their target.
                    if (flight.Mode == 1 && Valid(flight.Target)) Hit(flight);
                }
                if (!any) yield break;
                yield return null;
            }
        }
        finally { Cancel(); Active.Remove(this); }
    }

    private void Hit(KnifeFanFlight blade)
    {
        // Each hit gets its own clone of the volley damage and carries the rending effect, fixed
        // knockback, no stagger, and a skill level of at least 3.
        var hit = new HitData { m_point = blade.Position, m_dir = blade.Direction, m_damage = _damage.Clone(), m_skill = Skills.SkillType.Knives, m_pushForce = KnifeFanRules.Knockback, m_staggerMultiplier = 0f, m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash, m_skillLevel = Mathf.Max(3f, _damage.GetTotalPhysicalDamage() * 0.08f) };
        // WeaponTalents.Hit receives the hit before the target's Damage call.
        hit.SetAttacker(_player); WeaponTalents.Hit(blade.Target, hit, false); blade.Target.Damage(hit);
    }
}
