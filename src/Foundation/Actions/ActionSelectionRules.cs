namespace PRIRONOR.Foundation.Actions
{
    public static class ActionSelectionRules
    {
        public const int DefaultSlotCount = 8;

        /// <summary>
        /// Valid slots are zero through maxSlots minus one; negative indices are always rejected.
        /// </summary>
        public static bool IsSlotInRange(int slotIndex, int maxSlots = DefaultSlotCount)
        {
            return slotIndex >= 0 && slotIndex < maxSlots;
        }

        // AltAttack and an active quick action are mutually exclusive for a primary-attack
        // press. The one exception is an action that owns alternate-action presentation,
        // which has its own config and therefore must retain priority.
        public static bool ShouldUseSkill(bool altHeld,
                                          bool hasActivePresenter,
                                          bool skillsWithAltConfig)
        {
            // Without an active presenter the skill claims the alt-held press; with one, it keeps
            // the alt press only when configured for it, otherwise taking the plain press.
            bool skillWantsAlt = !hasActivePresenter || skillsWithAltConfig;
            return altHeld == skillWantsAlt;
        }
    }
}
