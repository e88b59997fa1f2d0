/*
 * Value struct holding a situation's priority, cooldown, chance and ambient flag.
 */
using PRIRONOR.Dialogue.Core;

namespace PRIRONOR.Dialogue.Rules
{
    public struct SituationDef
    {
        public int Priority;
        public float Cooldown;
        public float Chance;
        public bool Ambient;
    }
}
