using PRIRONOR.Dialogue.Rules;

namespace PRIRONOR.Dialogue.Runtime
{
    /*
     * Remembers on a companion's zdo when an ally last fell, so a later question can be
     * answered with that loss in mind.
     */
    internal static class RecentLossMemory
    {
        private static readonly int FallenAt = StringExtensionMethods.GetStableHashCode("mt_dlg_ally_fallen_at");

        /* Only the owner writes; the time is kept on the companion's own zdo. */
        internal static void Remember(ZNetView view)
        {
            // Non-owners never write, so one writer keeps the zdo value consistent.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null)
            {
                return;
            }

            view.GetZDO().Set(FallenAt, ZNet.instance.GetTime().Ticks);
        }

        internal static bool HasRecentLoss(ZNetView view)
        {
            if (view == null || !view.IsValid() || ZNet.instance == null)
            {
                return false;
            }

            // A missing value reads as 0, which RecentLoss treats as no loss.
            return ConversationStateRules.RecentLoss(view.GetZDO().GetLong(FallenAt, 0L), ZNet.instance.GetTime().Ticks);
        }
    }
}
