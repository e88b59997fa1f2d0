using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Companions.Life
{
    // Quién es presa y a qué da derecho haberlo perseguido.
    internal static class Prey
    {
        // La orden de cazar solo vale un rato: sin este tope, perseguir
        // y matar a uno la convertía en "perseguir presa" para siempre y el
        // grupo no volvía a montar campamento nunca más.
        private const float HuntOrderSeconds = 30f;
        /// <summary>
        /// Keyed by the Character instance; a dead or unloaded creature stays in here until the map
        /// is cleared.
        /// </summary>
        private static readonly Dictionary<Character, Mark> Struck = new Dictionary<Character, Mark>();

        private sealed class Mark
        {
            internal long Player;
            internal float Until;
        }

        // Marca la presa que ha golpeado un jugador.
        internal static void StruckBy(Character victim, Character attacker)
        {
            Player p = attacker as Player;
            if (p == null || victim == null || !IsGame(victim)) return;
            // El mapa de marcas no debe crecer para siempre.
            if (Struck.Count > 64) Struck.Clear();
            // A new hit replaces the mark: the latest player to strike owns it and the 30 s window
            // starts again.
            Struck[victim] = new Mark { Player = p.GetPlayerID(), Until = Time.time + HuntOrderSeconds };
        }

        internal static bool OrderedToHunt(Character game, long leaderId)
        {
            Mark m;
            // Leader ID 0 never has a hunt order.
            return leaderId != 0 && game != null && Struck.TryGetValue(game, out m) &&
                   m.Player == leaderId && Time.time < m.Until;
        }

        // Venado, lobo solitario: esto no es ningún jefe ni enfurecido.
        internal static bool IsPeaceful(Character c)
        {
            if (c == null || c.IsBoss() || c is Player) return false;
            BaseAI ai = c.GetBaseAI();
            if (ai == null) return false;
            if (ai is AnimalAI) return true;
            MonsterAI m = ai as MonsterAI;
            // Passive-aggressive monsters count as peaceful only while they have no target and are
            // not alerted.
            return m != null && m.m_passiveAggresive && m.GetTargetCreature() == null && !m.IsAlerted();
        }

        internal static bool IsGame(Character c)
        {
            BaseAI ai = c != null ? c.GetBaseAI() : null;
            if (ai is AnimalAI) return true;
            MonsterAI m = ai as MonsterAI;
            // Unlike IsPeaceful, being a boss or currently aggressive does not stop something from
            // being game.
            return m != null && m.m_passiveAggresive;
        }
    }
}
