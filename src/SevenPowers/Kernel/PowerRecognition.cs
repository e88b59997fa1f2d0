/*
 * Runs a check once per second for the local player. Every ten seconds it rereads which monument
 * seat, 1 to 7, the player holds. While they hold one, it picks the first nearby NPC that
 * qualifies, turns it toward the player with a bow and shows a localized greeting above it. Two
 * timers throttle this: each NPC, keyed by ZDOID, reacts at most once per 300 s, and any two
 * reactions are at least 2.5 s apart.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kernel
{
    /// <summary>
    /// Võimu äratundmine: kui mängija hoiab monumendil kohta, kummardab lähedal olev rahulik
    /// NPC tema poole ja ütleb tervituse.
    /// </summary>
    internal sealed class PowerRecognition : MonoBehaviour
    {
        /// <summary>
        /// Random.Range(0, Lines) picks a key from recognition_0 to recognition_5.
        /// </summary>
        private const int Lines = 6;
        private const float Every = 1f, Radius = 8f, PerNpcCooldown = 300f, BetweenReactions = 2.5f;

        private float _next;
        private float _nextReaction;
        private float _nextSeat;
        private int _seat;
        /// <summary>
        /// Maps each NPC's ZDOID to the time it may react again; entries are only ever overwritten.
        /// </summary>
        private readonly Dictionary<ZDOID, float> _seen = new Dictionary<ZDOID, float>();
        private readonly List<Character> _near = new List<Character>();
        /// <summary>Kui tihti mängija kohta monumendil uuesti loetakse.</summary>
        private const float SeatEvery = 10f;

        private void Update()
        {
            float now = Time.time;
            if (now < _next) return;
            _next = now + Every;
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            // Because the seat is reread only every 10 s, a newly gained or lost claim can take
            // that long to show. A seat of 0 means no claim and stops here.
            if (now >= _nextSeat) { _nextSeat = now + SeatEvery; _seat = SeatOf(player); }
            if (_seat <= 0 || now < _nextReaction) return;

            _near.Clear();
            Character.GetCharactersInRange(player.transform.position, Radius, _near);
            for (int i = 0; i < _near.Count; i++)
            {
                var npc = _near[i];
                if (!Recognises(player, npc)) continue;
                // An NPC still cooling down is skipped, so another nearby NPC can react in the
                // same pass.
                if (_seen.TryGetValue(npc.GetZDOID(), out float ready) && now < ready) continue;
                _seen[npc.GetZDOID()] = now + PerNpcCooldown;
                // Both cooldowns are stamped before React, so they hold even if React shows
                // nothing.
                _nextReaction = now + BetweenReactions;
                React(player, npc);
                break;
            }
        }

        private static int SeatOf(Player player)
        {
            string me = player.GetPlayerName();
            // Seats are scanned from 1 to 7, and the first claim whose owner name equals the
            // player's name wins. Only the name ties a claim to the player.
            for (int monument = 1; monument <= 7; monument++)
                if (Ranking.PowerRanking.TryReadClaim(monument, out var owner, out _) && owner == me) return monument;
            return 0;
        }

        /// <summary>Elus, mitte-vaenulik ja rahulik humanoid-NPC, kes pole boss ega Orsted.</summary>
        private static bool Recognises(Player player, Character npc)
        {
            if (npc == null || npc == (Character)player || npc.IsPlayer() || npc.IsDead() || npc.IsBoss()) return false;
            // Requiring both MonsterAI and VisEquipment limits this to equipped, AI-driven
            // characters.
            if (npc.GetComponent<MonsterAI>() == null || npc.GetComponent<VisEquipment>() == null) return false;
            if (npc.GetComponent<Orsted.OrstedBrain>() != null) return false;
            if (BaseAI.IsEnemy(player, npc)) return false;
            var ai = npc.GetComponent<BaseAI>();
            // An NPC without BaseAI counts as calm.
            return ai == null || !ai.IsAlerted();
        }

        private void React(Player player, Character npc)
        {
            var view = npc.GetComponent<ZNetView>();
            // Only the owner of the network object turns and animates it; the greeting text below
            // is shown either way.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                var toward = player.transform.position - npc.transform.position;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f) npc.SetLookDir(toward.normalized, 0f);
                npc.GetComponent<ZSyncAnimation>()?.SetTrigger("emote_bow");
            }
            // The format arguments are the seat number, that seat's title and the player's name.
            string line = Localization.Tr.Get("recognition_" + Random.Range(0, Lines), _seat, Ranking.PowerRanking.Title(_seat), player.GetPlayerName());
            Chat.instance?.SetNpcText(npc.gameObject, Vector3.up * 2.2f, 20f, 5f, string.Empty, line, false);
        }
    }
}
