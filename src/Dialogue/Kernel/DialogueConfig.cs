/*
 * Binds the dialogue module's settings under the "Dialogues" section so the other dialogue classes
 * can read them through these static fields. Bind must run before any field is read, because each
 * field stays null until then.
 */
using BepInEx.Configuration;

namespace PRIRONOR.Dialogue.Kernel
{
    /// <summary>The module's own switches (CALIDAD_CODIGO: 10-CONFIG). Read at the point
    /// of use, never cached.</summary>
    internal static class DialogueConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> InChat;
        internal static ConfigEntry<bool> Large;
        internal static ConfigEntry<bool> LargeUrgent;
        internal static ConfigEntry<bool> UrgentOnScreen;
        internal static ConfigEntry<float> Chattiness;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> Distance;

        /// <summary>
        /// The ranged entries carry an AcceptableValueRange, so BepInEx keeps them within bounds:
        /// Chattiness 0 to 2, TextDuration 0.5 to 3 and TextRange 5 to 80 metres.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Dialogues", "Enabled", true, "Companions and known NPCs react to events and player emotes with text and their native NPC voice.");
            Chattiness = config.Bind("Dialogues", "Chattiness", 1.2f, new ConfigDescription("How much they talk. 0 = only important lines, 0.7 = quiet, 1.2 = default (chatty), 2 = very chatty.", new AcceptableValueRange<float>(0f, 2f)));
            InChat = config.Bind("Dialogues", "ShowInChat", false, "Also copy the lines of nearby NPCs to the chat window.");
            Large = config.Bind("Dialogues", "LargeText", false, "Large text above the NPC's head. false = the same bubble Valheim's traders use.");
            LargeUrgent = config.Bind("Dialogues", "LargeUrgentText", false, "Urgent lines (healing, retreat, asking for help, a boss…) use large text.");
            Duration = config.Bind("Dialogues", "TextDuration", 1.2f, new ConfigDescription("How long the text stays above the head, as a multiplier (1 = 3 to 7 seconds depending on length).", new AcceptableValueRange<float>(0.5f, 3f)));
            Distance = config.Bind("Dialogues", "TextRange", 15f, new ConfigDescription("Up to how many meters away an NPC's line appears above its head.", new AcceptableValueRange<float>(5f, 80f)));
            // SpeechPresenter uses this only for urgent lines (priority 70 or more), within 30 m,
            // and only on the local player who leads that NPC.
            UrgentOnScreen = config.Bind("Dialogues", "UrgentOnScreen", false, "Also show urgent lines at the top left of the screen of the NPC's leader. Off by default: only above the head.");
        }
    }
}
