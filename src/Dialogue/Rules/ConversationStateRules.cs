/*
 * Pure gates over sampled conversation state: they decide whether talk is blocked, who counts as
 * witnessing a fall, whether a loss is recent, and which wording key and gesture fit.
 */
using System;

namespace PRIRONOR.Dialogue.Rules
{
    /*
     * Pure gates for interrupted conversations. These stay behind the rule barrier:
     * the Unity files sample game state, these decide whether that sample is allowed
     * to start speech or choose its wording.
     */
    internal static class ConversationStateRules
    {
        internal const double RecentLossSeconds = 105.0;
        internal const float WitnessRadius = 25.0f;

        internal static bool BlocksTalk(bool inAttack, bool hasLivingTarget, int hostilesNear)
        {
            return inAttack || hasLivingTarget || hostilesNear > 0;
        }

        /// <summary>
        /// Both radius checks use squared distance, so 25 units allow up to 625, and a negative
        /// distanceSquared never passes.
        /// </summary>
        internal static bool WitnessesLoss(long witnessLeader, long fallenLeader, float distanceSquared,
            int witnessGroup = 0, int fallenGroup = 0, bool hostile = false)
        {
            return distanceSquared >= 0f && distanceSquared <= WitnessRadius * WitnessRadius &&
                   SharesParty(witnessLeader, fallenLeader, witnessGroup, fallenGroup, hostile);
        }

        /// <summary>
        /// Leader ids outrank groups. If either leader is nonzero, both must be the same nonzero
        /// id, so leaders 0 and 7 fail even with equal groups.
        /// </summary>
        internal static bool SharesParty(long witnessLeader, long fallenLeader, int witnessGroup, int fallenGroup, bool hostile)
        {
            if (hostile)
            {
                return false;
            }
            if (witnessLeader != 0L || fallenLeader != 0L)
            {
                return witnessLeader != 0L && witnessLeader == fallenLeader;
            }
            return witnessGroup != 0 && witnessGroup == fallenGroup;
        }

        /// <summary>
        /// The limit here is 3600 in squared distance, that is 60 units.
        /// </summary>
        internal static bool WitnessesLeaderLoss(long witnessLeader, long playerId, float distanceSquared, bool hostile)
        {
            return !hostile && playerId != 0L && witnessLeader == playerId &&
                   distanceSquared >= 0f && distanceSquared <= 3600f;
        }

        /// <summary>
        /// 105 seconds is 1,050,000,000 ticks. A loss 100 seconds ago (1,000,000,000 ticks) still
        /// counts, and an at of 0 never does.
        /// </summary>
        internal static bool RecentLoss(long at, long now)
        {
            /* One DateTime tick is 100 ns. */
            return at > 0L && now >= at && now - at < (long)(RecentLossSeconds * 10000000d);
        }

        /// <summary>
        /// Health of 0.4 and below is hurt or low, and above 0.75 is high, so 0.5 without a loss
        /// gives ask_how_hp_mid.
        /// </summary>
        internal static string Key(float health, bool recentLoss)
        {
            if (recentLoss)
            {
                return health <= 0.4f ? "ask_how_loss_hurt" : "ask_how_loss";
            }
            return health > 0.75f ? "ask_how_hp_high" : health > 0.4f ? "ask_how_hp_mid" : "ask_how_hp_low";
        }

        internal static string Gesture(float health, bool recentLoss)
        {
            return !recentLoss && health > 0.4f ? "thumbsup" : "despair";
        }
    }
}
