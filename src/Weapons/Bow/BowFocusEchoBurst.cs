/*
 * Turns one bow shot into a primary arrow plus echoes. Begin records the shooter, and each Setup
 * call for that shooter counts a projectile. The first projectile stores its damage and velocity.
 * Later ones get a quarter of that damage; reduced push, healing and eitr; no skill gain or status
 * hash; and a slowed copy of the stored velocity. A single static State is shared, so Suspend and
 * Restore let callers set it aside and put it back.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;

internal static class BowFocusEchoBurst
{
    private static State _state;

    internal static State Suspend()
    {
        State result = _state;
        _state = default;
        return result;
    }
    internal static void Restore(State state) => _state = state;
    internal static void Begin(Character owner) => _state = new State { Owner = owner };
    /// <summary>
    /// Created reaches 2 only once an echo (index 1) has been set up, so this is false for the
    /// primary alone.
    /// </summary>
    internal static bool IsEcho(Character owner) => owner != null && _state.Owner == owner && _state.Created > 1;

    internal static void Setup(Projectile projectile, Character owner, ref Vector3 velocity, HitData hit)
    {
        // Indices 0, 1 and 2 are accepted (the primary and two echoes); after that Created is 3
        // and further projectiles are left untouched.
        if (projectile == null || owner == null || owner != _state.Owner || hit == null || _state.Created > BowFocusRules.EchoCount) return;
        int index = _state.Created++;
        if (index == 0)
        {
            _state.Damage = hit.m_damage;
            _state.Velocity = velocity;
            return;
        }
        hit.m_damage = _state.Damage;
        hit.m_damage.Modify(BowFocusRules.ProjectileDamageShare(index));
        hit.m_pushForce *= 0.25f;
        hit.m_skillRaiseAmount = 0f;
        hit.m_statusEffectHash = 0;
        hit.m_healthReturn *= 0.25f;
        hit.m_eitrAdd *= 0.25f;
        float speed = BowFocusRules.EchoSpeed(index);
        velocity = _state.Velocity * speed;
        // Gravity is scaled by the square of the speed factor (for example 0.94² ≈ 0.884), so the
        // slower echo follows the same arc shape as the primary.
        projectile.m_gravity *= speed * speed;
        if (velocity.sqrMagnitude > 0.001f) projectile.transform.rotation = Quaternion.LookRotation(velocity);
    }

    internal struct State
    {
        internal Character Owner;
        internal int Created;
        internal Vector3 Velocity;
        internal HitData.DamageTypes Damage;
    }
}
