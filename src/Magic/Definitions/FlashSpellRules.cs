/*
 * Fixed tuning for the flash spell: its id, mana cost 18, cooldown 9.9, a one-second recite, and
 * speed multiplier 0.5.
 */
namespace PRIRONOR.Magic.Definitions
{
    public static class FlashSpellRules
    {
        public const string Id = "destello";
        public const float ManaCost = 18f;
        public const float Cooldown = 9.9f;
        public const float ReciteSeconds = 1f;
        public const float SpeedMultiplier = 0.5f;
    }
}
