/*
 * Keeps a fixed table of tint colours for five aura ids and checks each request before it is drawn
 * locally or sent to other clients. Accept gates every path: the id must be in the table, and the
 * seconds must be finite and between 0 and MaximumSeconds. Show tints ArcaneAuraParticles with the
 * id's colour. Broadcast also sends the same id and seconds through MartialAuraRpc. When slash
 * effects are turned off, Show still draws the aura but passes zero seconds.
 */
using System.Collections.Generic;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal static class AdditionalAuraLooks
    {
        internal const float MaximumSeconds = 120f;
        private static readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>
        {
            { "axe_fury", new Color(1f, .16f, .12f) },
            { "atgeir_gale", new Color(.45f, .95f, .75f) },
            { "atgeir_sweep", new Color(.25f, .65f, 1f) },
            { "atgeir_lightning", new Color(.35f, .75f, 1f) },
            { "atgeir_fire", new Color(1f, .35f, .08f) },
        };

        internal static bool Supports(string id)
        {
            return id != null && Colors.ContainsKey(id);
        }

        internal static bool Accept(string id, float seconds)
        {
            return Supports(id) && !float.IsNaN(seconds) && !float.IsInfinity(seconds)
                && seconds >= 0 && seconds <= MaximumSeconds;
        }

        internal static void Show(Character actor, string id, float seconds)
        {
            if (actor == null || !Accept(id, seconds))
                return;
            ArcaneAuraParticles.Show(actor, id, Colors[id],
                Presentation.SwordPresentationConfig.SlashEffects ? seconds : 0f);
        }

        internal static void Broadcast(Character actor, string id, float seconds)
        {
            // Only the id and seconds are checked here, so the RPC goes out even when actor is
            // null; Show alone returns early on a null actor.
            if (!Accept(id, seconds))
                return;
            Show(actor, id, seconds);
            MartialAuraRpc.Send(actor, id, seconds);
        }
    }
}
