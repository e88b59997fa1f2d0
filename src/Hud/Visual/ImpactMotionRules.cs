/*
 * Supplies the on-screen motion profile that the impact-number pool uses for each combat-number
 * kind.
 */
using PRIRONOR.Foundation.Public.Combat;

namespace PRIRONOR.Hud.Visual;

internal static class ImpactMotionRules
{
    private static readonly ImpactMotion[] Profiles =
    {
        new(48f, 28f, 44f, .9f, 1.35f), new(76f, 45f, 68f, 1.15f, 2f),
        new(30f, 32f, 26f, .85f, 1.35f), new(46f, 18f, 16f, 1.25f, 2.4f),
        new(23f, 24f, 20f, 1f, 1.35f), new(38f, -28f, 22f, .85f, 1.35f),
        new(20f, 12f, 12f, 1.1f, 1.35f),
    };

    internal static ImpactMotion For(CombatNumberKind kind)
    {
        int i = (int)kind - 1000;
        // Kind 1003 maps to index 3; kinds below 1000 or past the seven entries use the first
        // profile.
        return Profiles[i >= 0 && i < Profiles.Length ? i : 0];
    }
}
