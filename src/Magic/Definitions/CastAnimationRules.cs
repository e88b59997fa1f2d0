/*
 * Picks the first cast trigger: null for no animation, and the name plus "0" for chains or random
 * sets.
 */
namespace PRIRONOR.Magic.Definitions
{
    internal static class CastAnimationRules
    {
        internal static string FirstTrigger(string animation, int chainLevels, int randomAnimations)
            => string.IsNullOrEmpty(animation) ? null : chainLevels > 1 || randomAnimations >= 2 ? animation + "0" : animation;
    }
}
