/*
 * Maps the game clock's day fraction to a villager activity and gives each role a fixed offset on
 * the village plane for each activity. Also holds the squared-distance checks for the return leash
 * and arrival, and names each role's prefab and its key in localization strings.
 */
using System;

namespace PRIRONOR.Villages.Villagers
{
    /// <summary>
    /// A villager's day from the game clock's fraction: which activity the hour calls
    /// for, and where each role stands for it.
    /// </summary>
    internal static class VillagerRoutineRules
    {
        /// <summary>
        /// The dialogue key walk loops role values 0 to RoleCount-1, so this must match the number
        /// of roles.
        /// </summary>
        internal const int RoleCount = 4; // VillagerRole: Farmer, Woodcutter, Innkeeper, Elder
        /// <summary>
        /// The day splits as Rest until 0.27, Work until 0.62, Gather until 0.78, then Rest again
        /// through midnight.
        /// </summary>
        internal const float WorkStart = 0.27f;
        internal const float GatherStart = 0.62f;
        internal const float RestStart = 0.78f;
        internal const float ReturnLeash = 40f; // metres: past this a post brings them home
        internal const float ArrivalRadius = 1.5f; // inside this a hand is at their spot

        internal static VillagerActivity Activity(float dayFraction)
        {
            // Values outside 0–1 keep only their fraction: 1.3 becomes 0.3 (Work) and -0.2 becomes
            // 0.8 (Rest). Exactly 1 is left as is and falls to Rest.
            if (dayFraction < 0f || dayFraction > 1f) { dayFraction -= (float)Math.Floor(dayFraction); }
            if (dayFraction >= WorkStart && dayFraction < GatherStart) { return VillagerActivity.Work; }
            if (dayFraction >= GatherStart && dayFraction < RestStart) { return VillagerActivity.Gather; }
            return VillagerActivity.Rest;
        }

        // Offsets on the village plane for each role and activity. North is +Z.
        internal static void Spot(VillagerRole role, VillagerActivity activity,
            out float x, out float z)
        {
            // Work offsets reach up to 15 m from the origin (Farmer at 9, -12), while every Gather
            // offset stays within 2.5 m. Elder and any unlisted role take each default branch.
            if (activity == VillagerActivity.Work)
            {
                switch (role)
                {
                    case VillagerRole.Farmer: x = 9f; z = -12f; return;
                    case VillagerRole.Woodcutter: x = -8f; z = 4f; return;
                    case VillagerRole.Innkeeper: x = 0f; z = 14f; return;
                    default: x = 0f; z = -4f; return;
                }
            }
            if (activity == VillagerActivity.Gather)
            {
                switch (role)
                {
                    // Farmer and Woodcutter gather mirrored across the Z axis, at a z equal to the
                    // arrival radius.
                    case VillagerRole.Farmer: x = -1.8f; z = ArrivalRadius; return;
                    case VillagerRole.Woodcutter: x = 1.8f; z = ArrivalRadius; return;
                    case VillagerRole.Innkeeper: x = 0f; z = 2.5f; return;
                    default: x = 1.2f; z = -1.8f; return;
                }
            }
            switch (role)
            {
                case VillagerRole.Farmer: x = 12f; z = 2f; return;
                case VillagerRole.Woodcutter: x = -16f; z = 2f; return;
                case VillagerRole.Innkeeper: x = -2f; z = 14f; return;
                default: x = 2f; z = 14f; return;
            }
        }

        internal static bool IsOutsideLeash(float distanceSquared)
        {
            // Squared comparison: 41 m (1681) is outside and exactly 40 m (1600) is not.
            return distanceSquared > 40f * 40f;
        }

        internal static bool IsArrived(float distanceSquared)
        {
            // A 1.5 m radius means squared distances up to 2.25 count as arrived.
            return distanceSquared <= ArrivalRadius * ArrivalRadius;
        }

        internal static string PrefabFor(VillagerRole role)
        {
            // Any value other than the three named roles falls back to the Elder prefab.
            switch (role)
            {
                case VillagerRole.Farmer: return "MT_Village_Farmer";
                case VillagerRole.Woodcutter: return "MT_Village_Woodcutter";
                case VillagerRole.Innkeeper: return "MT_Village_Innkeeper";
                default: return "MT_Village_Elder";
            }
        }

        internal static string RoleKey(VillagerRole role)
        {
            // Lower-case names build keys such as talk_greet_farmer_first and name_farmer; any
            // unnamed role reads as elder.
            switch (role)
            {
                case VillagerRole.Farmer: return "farmer";
                case VillagerRole.Woodcutter: return "woodcutter";
                case VillagerRole.Innkeeper: return "innkeeper";
                default: return "elder";
            }
        }
    }
}
