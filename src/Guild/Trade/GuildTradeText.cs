/*
 * Builds the healer's player-facing messages. Spanish is used when the game's selected language is
 * "Spanish"; English is used otherwise, including when Localization has no instance.
 */
namespace PRIRONOR.Guild.Trade
{
    internal static class GuildTradeText
    {
        /// <summary>
        /// Checked on every call, so a language change applies to the next message.
        /// </summary>
        private static bool Spanish => global::Localization.instance != null && global::Localization.instance.GetSelectedLanguage() == "Spanish";

        internal static string NotEnoughCoins(int cost, int carried)
        {
            return Spanish
                ? "Necesitas " + cost + " monedas (llevas " + carried + ")."
                : "You need " + cost + " coins (you carry " + carried + ").";
        }

        internal static string Healed(int cost)
        {
            return Spanish
                ? "El curandero del Gremio atiende a tu grupo (" + cost + " monedas)."
                : "The Guild healer tends to your party (" + cost + " coins).";
        }
    }
}
