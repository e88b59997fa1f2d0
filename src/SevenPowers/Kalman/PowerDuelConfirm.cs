/*
 * Two-step confirmation for a lethal duel. The first call shows a prompt and stores a 4 s deadline
 * in until. A second call within that window returns true and resets until to 0; a later call
 * restarts the window.
 */
using PRIRONOR.SevenPowers.Localization;

namespace PRIRONOR.SevenPowers.Kalman
{
    internal static class PowerDuelConfirm
    {
        private const float Window = 4f;

        internal static bool Confirmed(Player player, ref float until, string powerName)
        {
            if (UnityEngine.Time.time <= until)
            {
                until = 0;
                return true;
            }

            until = UnityEngine.Time.time + Window;
            player.Message(MessageHud.MessageType.Center,
                Tr.Get("duel_lethal_confirm", powerName));
            return false;
        }
    }
}
