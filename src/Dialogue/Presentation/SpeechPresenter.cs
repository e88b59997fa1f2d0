/*
 * Turns a received dialogue key into a floating bubble on this client. Show finds the NPC instance
 * here and resolves the text: raw: lines are escaped plain text, while other keys go through Tr
 * with an optional argument that is first localized if it starts with $. It fills any remaining
 * placeholders and drops lines beyond TextRange from the local player. It then shows the bubble,
 * sized and timed from config, and may echo the line to the leader's top-left message area and to
 * chat.
 */
using PRIRONOR.Dialogue.Kernel;
using PRIRONOR.Dialogue.Localization;
using PRIRONOR.Dialogue.Rules;
using PRIRONOR.Dialogue.Runtime;
using UnityEngine;

namespace PRIRONOR.Dialogue.Presentation
{
    /// <summary>Shows dialogue lines locally. They float above the NPC’s head like
    /// traders’ shouts; urgent lines can also hit the top-left screen of the leader, and
    /// nearby lines can be copied to chat. CALIDAD_CODIGO: 20-SHOW-ONLY-PRESENTER.</summary>
    internal static class SpeechPresenter
    {
        internal static void Show(ZDOID npc, string key, string arg, int priority)
        {
            if (!DialogueConfig.Enabled.Value || ZNetScene.instance == null || Chat.instance == null)
            {
                return;
            }

            // An NPC not instanced on this client is skipped, so each peer shows only the speakers
            // it has loaded.
            GameObject go = ZNetScene.instance.FindInstance(npc);
            if (go == null)
            {
                return;
            }

            string text;
            if (key.StartsWith("raw:", System.StringComparison.Ordinal))
            {
                text = AsPlainText(key.Substring(4));
            }
            else
            {
                string a = string.IsNullOrEmpty(arg) ? null : arg.StartsWith("$") ? Tr.Localize(arg) : arg;
                text = !string.IsNullOrEmpty(a) ? Tr.Get(key, a) : Tr.Get(key);
            }
            // A result equal to the key counts as a failed lookup, unless the key contains a
            // space.
            if (string.IsNullOrEmpty(text) || (text == key && !key.Contains(" ")))
            {
                return; // no local text: better silent than the raw key
            }

            // Resolve placeholders here (every client) so the bubble reads properly.
            if (text.IndexOf('{') >= 0)
            {
                text = ResolvePlaceholders(go, key, text);
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
            }

            Player local = Player.m_localPlayer;
            if (local == null || Vector3.Distance(local.transform.position, go.transform.position) > DialogueConfig.Distance.Value)
            {
                return;
            }

            var who = go.GetComponent<Character>();
            string name = who != null ? who.GetHoverName() : string.Empty;
            if (string.IsNullOrEmpty(name) && who != null) name = who.m_name;
            if (!string.IsNullOrEmpty(name) && name.StartsWith("$")) name = global::Localization.instance != null ? global::Localization.instance.Localize(name) : name;
            // Priority 70 or more is urgent: such a line can use large text and the top-left
            // message.
            bool urgent = priority >= 70;
            // The bubble sits 0.9 m above the character's top point, measured from its root, or at
            // 2.6 m when there is no Character.
            float head = who != null ? who.GetTopPoint().y - go.transform.position.y + 0.9f : 2.6f;
            // The base time from text length is multiplied by the TextDuration setting.
            float seconds = DialogueRules.Duration(text.Length) * DialogueConfig.Duration.Value;
            bool large = DialogueConfig.Large.Value || (urgent && DialogueConfig.LargeUrgent.Value);

            Chat.instance.SetNpcText(go, Vector3.up * head, DialogueConfig.Distance.Value, seconds, string.Empty, text, large);

            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            float distance = Vector3.Distance(me.transform.position, go.transform.position);
            // The top-left copy goes only to the NPC's own leader, only within 30 m, and only when
            // UrgentOnScreen is on.
            if (DialogueConfig.UrgentOnScreen.Value && urgent && distance < 30f
                && who != null && ProfileRecognizer.LeaderOf(who) == me.GetPlayerID())
            {
                me.Message(MessageHud.MessageType.TopLeft, "<color=#E8C872>" + name + "</color>: " + text);
            }
            if (DialogueConfig.InChat.Value && distance < DialogueConfig.Distance.Value)
            {
                Chat.instance.AddString("<color=#E8C872>" + name + "</color>: " + text);
            }
        }

        /// <summary>Raw lines are plain text: any tag in them is shown as written rather
        /// than read as rich text.</summary>
        private static string AsPlainText(string raw)
        {
            // Each '<' is wrapped in noparse, so a tag inside a raw line shows as written.
            return string.IsNullOrEmpty(raw) ? raw : raw.Replace("<", "<noparse><</noparse>");
        }

        private static string ResolvePlaceholders(GameObject go, string key, string text)
        {
            // Keys containing "lanzo" get fixed lines regardless of their text: one for an orsted
            // key, one for keys ending in lanzo_2, and one for all others.
            if (key.IndexOf("lanzo", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (key.IndexOf("orsted", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Que el maná responda.";
                }
                return key.EndsWith("lanzo_2", System.StringComparison.OrdinalIgnoreCase) ? "¡Atento!" : "¡Toma esto!";
            }
            var who = go.GetComponent<Character>();
            long owner = who != null ? ProfileRecognizer.LeaderOf(who) : 0L;
            // {0} takes the leader's name, or the local player's name when the local player is
            // within 30 m. Otherwise it takes a fixed word chosen by whether the key contains
            // bioma, jefe or recuerdo, with a default for all other keys.
            Player worn = owner != 0L ? Player.GetPlayer(owner) : null;
            if (worn == null && Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, go.transform.position) < 30f)
            {
                worn = Player.m_localPlayer;
            }
            string owner_name = worn != null ? worn.GetPlayerName() : null;
            if (!string.IsNullOrEmpty(owner_name))
            {
                text = text.Replace("{0}", owner_name);
            }
            else if (key.IndexOf("bioma", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                text = text.Replace("{0}", "Este lugar");
            }
            else if (key.IndexOf("jefe", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                text = text.Replace("{0}", "el monstruo");
            }
            else if (key.IndexOf("recuerdo", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                text = text.Replace("{0}", "muchos");
            }
            else
            {
                text = text.Replace("{0}", "camarada");
            }
            // Leftover {0} and {1} are removed and double spaces collapsed. If only punctuation
            // remains, a fixed line replaces it.
            text = text.Replace("{0}", string.Empty).Replace("{1}", string.Empty).Replace("  ", " ").Trim();
            if (text == "¡!" || text == "!") text = "¡Toma esto!";
            if (text.StartsWith("¡…") || text.StartsWith("!...")) text = "¡Atento!";
            return text;
        }
    }
}
