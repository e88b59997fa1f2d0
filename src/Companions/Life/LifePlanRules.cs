using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Companions.Life
{
    // Decisiones puras de la vida cotidiana (contratos dos-capas: sin Unity).
    // Actividades como FASES de un plan: el cuerpo elige, el plan ejecuta.
    internal enum LifeGoal { None, Forage, Camp, Cook, Seat, Bed, Deck, Gather, Work, Fire, Fish, Chat, Solo, Morning, Patrol, Mourn }

    internal static class LifePlanRules
    {
        // Cuánto lleva el líder sin moverse para liberar al grupo.
        internal const float LeaderStillSeconds = 12f;
        // Cuánto debe moverse el líder para retomar las comodidades que deja.
        internal const float LeaderMovedDistance = 2.5f;
        // Llegada y radio de búsqueda — mismas escalas que la vida normal.
        internal const float Arrive = 1.6f;
        internal const float SearchRadius = 18f;
        // Tras un combate no se toma panorama enseguida.
        internal const float AfterFightCooldown = 3f;
        internal const float BlockedCooldown = 20f;
        // Progreso real hacia la meta.
        internal const float StuckSeconds = 6f;
        internal const float ProgressStep = 0.5f;
        internal const float ForageMeal = 0.15f;

        internal static int Tier(LifeGoal goal)
        {
            switch (goal)
            {
                case LifeGoal.None: return 0;
                // El luto va por encima del ocio corriente.
                case LifeGoal.Mourn: return 2;
                case LifeGoal.Camp:
                case LifeGoal.Cook: return 3;
                case LifeGoal.Seat:
                case LifeGoal.Bed: return 4;
                case LifeGoal.Deck: return 5;
                default: return 1;
            }
        }

        // Un plan de más prioridad en la misma tanda sustituye al de menos; empate
        // o menos, no.
        internal static bool ShouldReplace(LifeGoal current, LifeGoal candidate)
        {
            return candidate != LifeGoal.None && Tier(candidate) > Tier(current);
        }

        // Elige el ocio entre las comodidades disponibles. Devuelve el objetivo
        // abstracto; el cuerpo decide CÓMO.
        internal static LifeGoal ChooseLeisure(bool hasStation, bool hasFire, bool hasShore,
            bool hasPartner, bool guard, bool resting, float roll, List<LifeGoal> scratch)
        {
            // Older overload; it never offers foraging.
            return ChooseLeisure(hasStation, hasFire, hasShore, hasPartner, false,
                guard, resting, roll, scratch);
        }

        internal static LifeGoal ChooseLeisure(bool hasStation, bool hasFire, bool hasShore,
            bool hasPartner, bool hasForage, bool guard, bool resting, float roll,
            List<LifeGoal> scratch)
        {
            // Solo is always available, so there is always something to pick. Resting removes
            // every option except Solo, Fire and Fish.
            int comodidades = NpcLeisureRules.Bit(NpcLeisureActivity.Solo) |
                (hasForage && !resting ? NpcLeisureRules.Bit(NpcLeisureActivity.Gather) : 0) |
                (hasStation && !guard && !resting ? NpcLeisureRules.Bit(NpcLeisureActivity.Work) : 0) |
                (hasFire ? NpcLeisureRules.Bit(NpcLeisureActivity.Fire) : 0) |
                (hasShore && !guard ? NpcLeisureRules.Bit(NpcLeisureActivity.Fish) : 0) |
                (hasPartner && !resting ? NpcLeisureRules.Bit(NpcLeisureActivity.Chat) : 0) |
                (guard && !resting ? NpcLeisureRules.Bit(NpcLeisureActivity.Patrol) : 0);
            // Solo is passed as the fallback activity for the pick.
            return Goal(NpcLeisureRules.PickAvailable(roll, FreeTime, comodidades, NpcLeisureActivity.Solo));
        }

        internal static LifeGoal Goal(NpcLeisureActivity activity)
        {
            if (activity == NpcLeisureActivity.Gather) return LifeGoal.Gather;
            if (activity == NpcLeisureActivity.Work) return LifeGoal.Work;
            if (activity == NpcLeisureActivity.Fish) return LifeGoal.Fish;
            if (activity == NpcLeisureActivity.Fire) return LifeGoal.Fire;
            if (activity == NpcLeisureActivity.Chat) return LifeGoal.Chat;
            return activity == NpcLeisureActivity.Patrol ? LifeGoal.Patrol : LifeGoal.Solo;
        }

        private static readonly NpcLeisureOption[] FreeTime =
        {
            new NpcLeisureOption(NpcLeisureActivity.Gather, 1f),
            new NpcLeisureOption(NpcLeisureActivity.Work, 1f),
            new NpcLeisureOption(NpcLeisureActivity.Fire, 1f),
            new NpcLeisureOption(NpcLeisureActivity.Fish, 1f),
            new NpcLeisureOption(NpcLeisureActivity.Chat, 1f),
            new NpcLeisureOption(NpcLeisureActivity.Solo, 1f),
            // La patrulla pesa el triple que cada una de las demás.
            new NpcLeisureOption(NpcLeisureActivity.Patrol, 3f),
        };

        // Cuánto dura el plan elegido, según la actividad.
        internal static float Duration(LifeGoal goal, float roll)
        {
            switch (goal)
            {
                case LifeGoal.Gather: return 7f + 4f * Clamp(roll, 0f, 1f);   // 7–11 s recogiendo
                // SearchRadius doubles as the 18 s minimum patrol time.
                case LifeGoal.Patrol: return SearchRadius + 17f * Clamp(roll, 0f, 1f); // 18–35 s de patrulla
                default: return 25f + 25f * Clamp(roll, 0f, 1f);          // 25–50 s otras actividades
            }
        }

        // Espera al soltar, repartida para que el grupo no vaya al mismo ritmo.
        internal static float ReleaseDelay(float roll)
        {
            // 0.6 s to 3.5 s.
            return 0.6f + 2.9f * Clamp(roll, 0f, 1f);
        }

        // Si el líder lleva quieto lo bastante.
        internal static bool LeaderStill(float stillSince, float now, float jitter)
        {
            // Negative stillSince means the leader is not still; jitter is added as is, so a
            // negative value shortens the wait.
            return stillSince >= 0f && now - stillSince >= LeaderStillSeconds + jitter;
        }

        internal static float Clamp(float v, float min, float max)
        {
            return v < min ? min : (v > max ? max : v);
        }
    }
}
