/*
 * Adds one chronicle entry for a player under an event id prefixed with "sevenpowers.", using a
 * localization token as its text. Nothing happens when the player is null or the foundation's
 * journal chronicle cannot be obtained.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Journal;

namespace PRIRONOR.SevenPowers.Kernel
{
    /// <summary>
    /// Kirjutab seitsme võimu sündmuse mängija päevikukroonikasse, kui kroonikateenus on saadaval.
    /// </summary>
    internal static class SevenPowersChronicle
    {
        internal static void RecordOnce(Player player, string eventId, string textKey)
        {
            if (player == null) return;
            if (!MTFoundationPlugin.TryGetJournalChronicle(out var registry)) return;
            if (!registry.TryGet(out var chronicle)) return;
            chronicle.Record(player.GetPlayerID(), "sevenpowers." + eventId, Localization.Tr.Token(textKey));
        }
    }
}
