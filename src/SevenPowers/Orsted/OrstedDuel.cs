using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Ranking;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Duels with Orsted.
    ///   Friendly: a friendly bout. When a blow would take either side below a tenth of
    ///             its health the bout ends, the blow is clamped to that floor, and a
    ///             winning player is remembered as his friend.
    ///   Death:    to the death, started only after a second confirming press.
    /// Done on the owner's client because health and zdos belong to it, and relayed from
    /// there through the duel-end and duel-result commands.
    /// </summary>
    internal static class OrstedDuel
    {
        internal const string FriendKey = "mt_orsted_duel_won";
        internal const float FloorShare = 0.1f;
        internal const float MaxDistance = 60f;

        private const string ModeKey = "mt_orsted_duel";
        private const string PlayerKey = "mt_orsted_duel_player";
        internal const string EndRpc = "MT_OrstedDuelEnd";
        internal const string ResultRpc = "MT_OrstedDuelResult";

        /// <summary>
        /// Shared by all Orsteds on this client; the confirmation window is not per NPC.
        /// </summary>
        private static float _deathConfirmUntil;

        internal static OrstedDuelMode Mode(OrstedBrain brain)
        {
            var data = brain != null ? brain.Data : null;
            // The mode is stored as an int in the zdo; a missing key reads 0, taken as None.
            return data != null ? (OrstedDuelMode)data.GetInt(ModeKey) : OrstedDuelMode.None;
        }

        internal static long Opponent(OrstedBrain brain)
        {
            return brain != null && brain.Data != null ? brain.Data.GetLong(PlayerKey) : 0;
        }

        internal static bool WonFriendly(Player player)
        {
            return player != null && player.m_customData.ContainsKey(FriendKey);
        }

        /// <summary>
        /// A death duel needs a second press within ten seconds of the first.
        /// </summary>
        internal static string AskDeath(OrstedBrain brain, Player player)
        {
            // First press, or a press after the window lapsed, only opens a ten-second window.
            if (Time.time > _deathConfirmUntil)
            {
                _deathConfirmUntil = Time.time + 10f;
                return Tr.Get("duel_death_confirm");
            }
            // Resets the window so a third press starts over.
            _deathConfirmUntil = 0f;
            return Start(brain, player, OrstedDuelMode.Death);
        }

        internal static string Start(OrstedBrain brain, Player player, OrstedDuelMode mode)
        {
            if (brain == null || player == null || brain.Character == null || brain.Character.IsDead())
                return null;
            if (Mode(brain) != OrstedDuelMode.None) return Tr.Get("duel_busy");

            var view = brain.View;
            if (view == null || !view.IsValid()) return null;
            // Claims ownership first so the zdo writes and hostility below happen on the owner.
            if (!view.IsOwner()) view.ClaimOwnership();

            brain.Data.Set(ModeKey, (int)mode);
            brain.Data.Set(PlayerKey, player.GetPlayerID());
            brain.SetHostile();
            OrstedAiFields.AssignTarget(brain.Ai, player);

            return Tr.Get(mode == OrstedDuelMode.Friendly ? "duel_friendly_start" : "duel_death_start");
        }

        internal static void Finish(OrstedBrain brain, bool playerWon)
        {
            // Does nothing when no duel runs, so a duplicate end request is harmless.
            if (brain == null || brain.Data == null || Mode(brain) == OrstedDuelMode.None) return;

            // Read before clearing, since the result message needs the opponent id.
            var opponent = Opponent(brain);
            brain.Data.Set(ModeKey, (int)OrstedDuelMode.None);
            brain.Data.Set(PlayerKey, 0L);
            OrstedAiFields.ClearTarget(brain.Ai);
            brain.SetNeutral();

            // Broadcast so the opponent's own client records the result on its player.
            brain.View.InvokeRPC(ZNetView.Everybody, ResultRpc, opponent, playerWon);

            // When he wins, he leaves for now.
            if (!playerWon) brain.LeaveForNow();
        }

        internal static void OnResult(OrstedBrain brain, long opponent, bool playerWon)
        {
            var local = Player.m_localPlayer;
            // Only the opponent's client acts; the others ignore the broadcast.
            if (local == null || local.GetPlayerID() != opponent) return;

            if (playerWon)
            {
                // The flag persists on the player and unlocks recruiting in the conversation.
                local.m_customData[FriendKey] = "1";
                PowerRanking.RegisterDefeat(2, local);
                SevenPowersChronicle.RecordOnce(local, "orsted.defeated", "chronicle_orsted_defeated");
            }
            local.Message(MessageHud.MessageType.Center,
                Tr.Get(playerWon ? "duel_won" : "duel_lost"));
        }

        /// <summary>
        /// A friendly duel ends when a blow between Orsted and his opponent would take the
        /// victim below a tenth of its health: the blow is reduced to that floor and the
        /// result is settled on the owner.
        /// </summary>
        internal static void Clamp(Character victim, HitData hit)
        {
            // Runs on every damage application, so it leaves early when no Orsted is loaded.
            if (victim == null || hit == null || Loaded.Count == 0) return;
            var attacker = hit.GetAttacker();
            if (attacker == null) return;

            foreach (var brain in Loaded)
            {
                if (brain == null || brain.Character == null || Mode(brain) != OrstedDuelMode.Friendly)
                    continue;
                var opponent = Opponent(brain);
                var involved = (victim == brain.Character && attacker is Player a && a.GetPlayerID() == opponent) ||
                               (attacker == brain.Character && victim is Player v && v.GetPlayerID() == opponent);
                if (!involved) continue;

                var floor = victim.GetMaxHealth() * FloorShare;
                var lethalAt = victim.GetHealth() - floor;
                var total = hit.GetTotalDamage();
                // Blows that leave the victim above the floor pass unchanged and end nothing.
                if (total <= 0 || total < lethalAt) return;
                // Scales the blow down to reach the floor: 500 health, max 1000, floor 100, hit
                // 600 becomes 400. A victim already at or below the floor takes nothing.
                hit.ApplyModifier(lethalAt > 0 ? lethalAt / total : 0);

                // Whoever dealt the floor blow wins: the player when the attacker is a player.
                var finishedByPlayer = attacker is Player;
                if (brain.View.IsOwner()) Finish(brain, finishedByPlayer);
                else brain.View.InvokeRPC(brain.View.GetZDO().GetOwner(), EndRpc, finishedByPlayer);
                return;
            }
        }

        /// <summary>
        /// Brains currently loaded on this client, scanned by Clamp.
        /// </summary>
        internal static readonly List<OrstedBrain> Loaded = new List<OrstedBrain>();
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class OrstedDuelDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit) { OrstedDuel.Clamp(__instance, hit); }
    }
}
