/*
 * Fixed assault tuning: id util_king_assault, rank 2, 20 stamina, 12-second cooldown, 0.25-second
 * duration and untargeted distance 6.
 */
namespace PRIRONOR.Weapons.Techniques.Definitions
{
    internal static class AssaultDefinition
    {
        internal const string AbilityId = "util_king_assault";
        internal const int RequiredRank = 2;
        internal const float StaminaCost = 20f;
        internal const float CooldownSeconds = 12f;
        internal const float DurationSeconds = 0.25f;
        internal const float UntargetedDistance = 6f;
    }
}
