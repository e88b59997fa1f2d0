/*
 * Defines the two elemental atgeir coatings, lightning and fire. Each entry carries an id, kind,
 * unlock rank, stamina cost and an Eikthyr requirement. Lookups are by id or kind, and there is an
 * unlock test, a charge count and the physical-to-elemental damage split.
 */
using PRIRONOR.Weapons.Techniques.Rules;

namespace PRIRONOR.Weapons.Polearms
{
    internal static class AtgeirElementRules
    {
        internal const int Lightning = 3;
        internal const int Fire = 4;
        internal const float DamageShare = 0.25f;
        internal const float Cooldown = 18.0f;

        internal static readonly Definition[] All =
        {
            new Definition("atgeir_lightning", Lightning, 2, 26.0f, true),
            new Definition("atgeir_fire", Fire, 4, 26.0f, false)
        };

        internal static Definition Find(string id)
        {
            // Linear search; an unknown id returns null.
            for (int i = 0; i < All.Length; i++)
                if (All[i].Id == id) return All[i];
            return null;
        }

        internal static Definition ForKind(int kind)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i].Kind == kind) return All[i];
            return null;
        }

        internal static bool Unlocked(Definition definition, int rank, bool eikthyrDefeated)
        {
            // A null definition is never unlocked. Lightning needs rank 2 and Eikthyr defeated,
            // while fire needs only rank 4.
            return definition != null && rank >= definition.Rank && (!definition.NeedsEikthyr || eikthyrDefeated);
        }

        internal static int Charges(int rank)
        {
            return ChargedArtRules.PhysicalCharges(rank);
        }

        internal static float ConvertPhysical(ref float blunt, ref float slash, ref float pierce)
        {
            // A quarter of all physical damage becomes elemental and each physical type keeps 75%.
            // For example, 40 slash becomes 30 slash plus 10 elemental.
            float elemental = (blunt + slash + pierce) * DamageShare;
            blunt *= 0.75f;
            slash *= 0.75f;
            pierce *= 0.75f;
            return elemental;
        }

        internal sealed class Definition
        {
            internal readonly string Id;
            internal readonly int Kind;
            internal readonly int Rank;
            internal readonly float Cost;
            internal readonly bool NeedsEikthyr;

            internal Definition(string id, int kind, int rank, float cost, bool needsEikthyr)
            {
                Id = id;
                Kind = kind;
                Rank = rank;
                Cost = cost;
                NeedsEikthyr = needsEikthyr;
            }
        }
    }
}
