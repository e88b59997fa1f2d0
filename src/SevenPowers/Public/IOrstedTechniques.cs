/*
 * Technique calls for an actor: a targeted slash, a directional crescent, and an area effect
 * shaped by OrstedAreaShape; each returns a bool.
 */
using UnityEngine;

namespace PRIRONOR.SevenPowers.Public
{
    public enum OrstedAreaShape
    {
        Storm,
        Dance,
        Wave,
        Dome,
        Step
    }

    public interface IOrstedTechniques
    {
        bool Slash(Character actor, Character target, float power);
        bool Crescent(Character actor, Vector3 direction, float power);
        bool Area(Character actor, Vector3 center, float radius, OrstedAreaShape shape);
    }
}
