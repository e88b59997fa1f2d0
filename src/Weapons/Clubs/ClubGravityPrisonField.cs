/*
 * Applies an area hold around a caster, a pulse at a time. After Initialize, the first pulse fires
 * on the next Update and later ones follow at one-second steps, at most four. Each pulse recentres
 * on the caster and hits hostile characters within a short cylinder who are not behind walls.
 * Status effects are added only on the instance that owns the target, and the pull motion is
 * triggered only on the instance that owns the caster. The field destroys itself at expiry or when
 * the caster is gone, dead or teleporting.
 */
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

internal sealed class ClubGravityPrisonField : MonoBehaviour
{
    private static readonly int Walls = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
    private Player _caster;
    private Vector3 _center;
    private float _radius, _expiresAt, _nextPulse;
    private int _pulses;

    internal void Initialize(Player caster, Vector3 center, float radius, float duration)
    {
        _caster = caster; _center = center; _radius = radius;
        _expiresAt = Time.time + duration; _nextPulse = Time.time; _pulses = 0;
    }

    private void Update()
    {
        var now = Time.time;
        if (now >= _expiresAt || _caster == null || _caster.IsDead() || _caster.IsTeleporting()) { Destroy(gameObject); return; }
        if (now < _nextPulse || _pulses >= 4) return;
        _pulses++;
        _center = _caster.transform.position;
        _nextPulse += 1f;
        var status = "PRIRONOR.Weapons.HuntingPin".GetStableHashCode();
        var targets = SwordQuery.All;
        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            if (!ClubHostility.Hostile(_caster, target)) continue;
            var delta = target.transform.position - _center;
            var flat = new Vector3(delta.x, 0f, delta.z);
            // A target counts if its edge is within the radius horizontally and within 3.2 m
            // vertically. For example, with radius 5 and target radius 0.5 the centre must lie
            // within 5.5 m.
            var max = _radius + target.GetRadius();
            if (flat.sqrMagnitude > max * max || Mathf.Abs(delta.y) > 3.2f ||
                Physics.Linecast(_caster.GetCenterPoint(), target.GetCenterPoint(), Walls, QueryTriggerInteraction.Ignore)) continue;
            if (target.IsOwner())
            {
                target.GetSEMan()?.AddStatusEffect(ClubDazedEffect.Hash, true);
                target.GetSEMan()?.AddStatusEffect(status, true);
            }
            if (_caster.IsOwner()) ClubEnemyMotion.Trigger(target, ClubEnemyMotion.Kind.GravityWellPull, _center, 0.55f, _caster);
        }
    }
}
