using UnityEngine;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.WorldParity;

namespace PRIRONOR.Magic.Npc
{
    // Los efectos de la magia de mundo del NPC, con los mismos estados y visuales que ve el jugador.

    internal static class NpcUtilitySpells
    {
        private const float ImpulseSpeed = 22f;
        private const float ImpulseLift = 7f;

        // Impulso de viento: salto horizontal en la dirección dada, con su estado de aterrizaje.
        internal static bool Impulse(Humanoid actor, Vector3 direction)
        {
            // The vertical part is dropped before the length check, so an almost vertical
            // direction is rejected.
            direction.y = 0f;
            if (actor == null || direction.sqrMagnitude < 0.01f || actor.IsSwimming() || actor.IsStaggering()) return false;
            direction.Normalize();
            WorldStatusEffects.Restart(actor, "MT_Magic_WorldLanding");
            // Lift is fixed at 7 whatever the direction, and horizontal speed is 22 once the
            // direction is normalised.
            actor.ForceJump(new Vector3(direction.x * ImpulseSpeed, ImpulseLift, direction.z * ImpulseSpeed));
            WindImpulseVisual.Spawn(actor, direction, true);
            return true;
        }

        internal static bool Steps(Humanoid actor)
        {
            if (actor == null || !WorldStatusEffects.Apply(actor, "MT_Magic_WorldSteps")) return false;
            WindVfx.Wind(actor.transform.position, Vector3.up, 6f, 50f, new Color(0.6f, 0.9f, 0.7f, 0.8f), true);
            WindVfx.Leaves(actor.transform.position + Vector3.up * 0.3f, Vector3.up, 4f, 40);
            return true;
        }

        // Aligerar: aplica el estado de mundo con la duración que da su rango y el visual fx_land
        // sobre el propio lanzador.
        internal static bool Lighten(Humanoid actor, int schoolRank)
        {
            if (actor == null) return false;
            int status = "MT_Magic_WorldLight".GetStableHashCode();
            SEMan statuses = actor.GetSEMan();
            // Lighten does not refresh an active effect. Recasting while it is active fails.
            if (statuses == null || statuses.HaveStatusEffect(status)) return false;
            // The level passed is schoolRank + 1, so rank 0 applies level 1.
            StatusEffect applied = statuses.AddStatusEffect(status, true, 0, schoolRank + 1, -1);
            if (applied == null) return false;
            // The lifetime is set after the effect is added, so the value from the rank replaces
            // the default.
            applied.m_ttl = WorldLightStatus.Seconds(schoolRank);
            MagicFx.Visual("fx_land", actor.transform.position);
            return true;
        }

        internal static bool Active(Humanoid actor, string statusName)
        {
            SEMan statuses = actor != null ? actor.GetSEMan() : null;
            return statuses != null && statuses.HaveStatusEffect(statusName.GetStableHashCode());
        }
    }
}
