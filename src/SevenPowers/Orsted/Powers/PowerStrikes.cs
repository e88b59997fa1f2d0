using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Public;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Powers;

/// <summary>
/// Common damage helpers. A strike applies a standard hit (HitData.Damage) to every enemy
/// character in a sphere. It skips the caster, the dead and anyone already hit by the same call,
/// or by the calls it joins.
/// </summary>
public static class PowerStrikes
{
    /// <summary>
    /// Shared by every call, so strikes must not overlap or run on other threads; at most 64
    /// colliders are seen per call.
    /// </summary>
    private static readonly Collider[] Buffer = new Collider[64];
    private static readonly HashSet<Character> Seen = new();

    public static int Area(
        OrstedBrain brain, Vector3 center, float radius,
        float blunt, float slash, float fire, float push, float stagger, bool joined = false)
    {
        Character self = brain != null ? brain.Character : null;
        if (self == null || self.IsDead())
        {
            return 0;
        }

        // A missing brain already returned above, since self is null then.
        float factor = brain.DamageMultiplier;
        bool inside = brain.IsAllied;
        int count = Physics.OverlapSphereNonAlloc(center, radius, Buffer);
        int hit = 0;
        // Cleared before unless joined to the previous call, so one target is hit at most once per
        // call or joined strike, even with several colliders.
        if (!joined) Seen.Clear();

        for (int i = 0; i < count; i++)
        {
            Character target = Buffer[i] != null ? Buffer[i].GetComponentInParent<Character>() : null;
            if (target == null || target == self || target.IsDead() || !Seen.Add(target))
            {
                continue;
            }

            // While allied, players, the players' faction and tamed creatures are spared.
            bool sparedAlly = inside &&
                (target is Player || target.m_faction == Character.Faction.Players || target.IsTamed());
            // Allies are skipped first; the faction check then decides the rest.
            if (sparedAlly || !BaseAI.IsEnemy(self, target))
            {
                continue;
            }

            HitData hit_data = new()
            {
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - center).normalized,
                m_pushForce = push,
                m_staggerMultiplier = stagger,
                m_damage = new HitData.DamageTypes
                {
                    m_blunt = blunt * factor,
                    m_slash = slash * factor,
                    m_fire = fire * factor
                }
            };
            // Sets the caster as attacker, so credit and aggro go to the boss.
            hit_data.SetAttacker(self);
            target.Damage(hit_data);
            hit++;
        }

        return hit;
    }

    /// <summary>Starts an attack toward the target when the caster holds no weapon, a sword or
    /// fists, so the technique is shown with a swing.</summary>
    public static void Swing(Character self, Character target)
    {
        if (self is not Humanoid humanoid || humanoid.IsDead() || humanoid.IsSwimming())
        {
            return;
        }

        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_skillType == Skills.SkillType.Swords ||
            weapon.m_shared.m_skillType == Skills.SkillType.Unarmed)
        {
            humanoid.StartAttack(target, false);
        }
    }

    /// <summary>Moves a point onto the ground height; the point is left unchanged where the
    /// ground height is not known.</summary>
    public static Vector3 Ground(Vector3 p)
    {
        if (ZoneSystem.instance != null &&
            ZoneSystem.instance.GetGroundHeight(p, out float height))
        {
            p.y = height;
        }

        return p;
    }

    private static int _wallMask = -1;

    /// <summary>Whether nothing solid lies between the point and the target's centre.</summary>
    public static bool ClearLine(Vector3 from, Character target)
    {
        if (target == null)
        {
            return false;
        }

        // The mask is built once and cached; -1 marks it as not yet built.
        if (_wallMask < 0)
        {
            _wallMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }

        Vector3 delta = target.GetCenterPoint() - from;
        float length = delta.magnitude;
        // Points closer than half a metre count as clear without a ray.
        if (length < 0.5f)
        {
            return true;
        }

        // The ray stops 0.6 m short of the centre, so the target's own body does not block it; at
        // 5 m only 4.4 m are tested.
        return !Physics.Raycast(from, delta / length, length - 0.6f, _wallMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>True when a point is indoors, or on loaded ground that is not lava.</summary>
    public static bool NoLava(Vector3 point)
    {
        if (Character.InInterior(point))
        {
            return true;
        }

        Heightmap map = Heightmap.FindHeightmap(point);
        // Unloaded ground counts as lava, so the point is refused.
        return map != null && !map.IsLava(point, 0.01f);
    }
}
