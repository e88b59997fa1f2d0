using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.Companions.Runtime;
using UnityEngine;

namespace PRIRONOR.Companions.Party
{
    // What a mission's report gives one of its companions.
    internal static class EvolutionRules
    {
        /// <summary>
        /// Ranks run 0 to 6; Add clamps any input into that range.
        /// </summary>
        internal const int MaxRank = 6;
        internal const int PerBoss = 3;

        // One report can mount at most this much, whatever the configuration says.
        internal const int MaxPerGrant = 20;

        internal const float WitnessRadius = 50f;

        // Rank 5 -> 6 uses the player's A..S curve: a follower inherits the
        // player's ceiling. Needed = {8, 16, 30, 55, 90, player's own requirement}.
        internal const int PlayerAToSPoints = 22000;

        // On the player's curve one report may give at most this much.
        internal const int MaxRankPointsPerGrant = 600;

        private const int OldAToS = 150;
        // Experience stored before the player curve converts proportionally:
        // 150/150 -> 21999 (one below the requirement) and 75/150 -> 11000, never a loss.
        internal static int MigrateAExperience(int oldExperience) => (int)Math.Min(21999L, Math.Max(0L, oldExperience * 22000L / OldAToS));

        // Only rank 5 climbs on the player's curve.
        internal static bool UsesPlayerCurve(int rank) => rank == 5;

        internal const float ContributionWindow = 900f;

        // Full credit needs this much time between its grants - a burst of hits that
        // lands one per frame is one contribution, not twenty.
        internal const float DuplicateWindow = 5f;

        // Recent participation in combat earns mission credit; the killing blow is not required.
        internal static bool EarnsMissionCredit(float now, float lastCombatAt, float lastCreditAt)
{
    // A lastCombatAt of zero means no combat was recorded, so there is no credit.
    return lastCombatAt > 0f
        && now - lastCombatAt <= ContributionWindow
        && now - lastCreditAt > DuplicateWindow;
}

        // Each rank needs this many points to reach the next one.
        private static readonly int[] Needed = { 8, 16, 30, 55, 90, PlayerAToSPoints };

        /// <summary>
        /// Rank 6 and above needs nothing; a negative rank reads as rank 0. Needs(5) is 22000.
        /// </summary>
        internal static int Needs(int rank) => rank >= MaxRank ? 0 : Needed[Math.Max(0, rank)];

        // A mission below the adventurer's rank gives nothing; a deeper one gives more.
        internal static int PerMission(int missionRank, int adventurerRank)
        {
            // A mission at rank 4 gives an adventurer at rank 2 three points; an equal rank gives
            // one.
            if (missionRank < adventurerRank)
            {
                return 0;
            }
            return 1 + (missionRank - adventurerRank);
        }

        internal static void Add(int rank, int experience, int gained, out int newRank, out int newExperience)
            => Add(rank, experience, gained, false, out newRank, out newExperience);

        // Without merit, the rank up from the player's curve is withheld: experience
        // stops at what that rank needs.
        internal static void Add(int rank, int experience, int gained, bool hasMerit, out int newRank, out int newExperience)
        {
            newRank = Math.Max(0, Math.Min(MaxRank, rank));
            // Rank 5 may take up to 600 per report and every other rank up to 20; a negative gain
            // counts as zero.
            int grantCap = UsesPlayerCurve(newRank) ? MaxRankPointsPerGrant : MaxPerGrant;
            newExperience = Math.Max(0, experience) + Math.Max(0, Math.Min(grantCap, gained));
            // Leftover points carry over. Rank 0 with 5 gaining 20 has 25, reaches rank 1 with 17,
            // then rank 2 with 1.
            while (newRank < MaxRank && newExperience >= Needs(newRank))
            {
                // Without merit, rank 5 stops at exactly 22000 and stays there until a report with
                // merit arrives.
                if (UsesPlayerCurve(newRank) && !hasMerit)
                {
                    newExperience = Math.Min(newExperience, Needs(newRank));
                    break;
                }
                newExperience -= Needs(newRank);
                newRank++;
            }
            if (newRank >= MaxRank)
            {
                // The top rank carries no experience.
                newExperience = 0;
            }
        }
    }

    // The party's own name. It is kept in the player's own data per world and published on
    // the player's ZDO so that other machines can read it.
    internal static class PartyName
    {
        internal const int MaxLength = 32;

        /// <summary>
        /// A stable hash gives the same key on every machine, so others can read the name.
        /// </summary>
        internal static readonly int ZdoKey = "mt_grupo_nombre".GetStableHashCode();

        /// <summary>
        /// Uses the same per-world key as PartyRules, extended with the name suffix.
        /// </summary>
        private static string StoreKey()
            => PartyRules.Key(ZNet.instance != null && ZNet.instance.GetWorldUID() != 0
                ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : null) + keyPart;

        private const string keyPart = "_nombre";

        internal static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(value.Length);
            // A tooltip is markup, so tags and stray line breaks are stripped rather than
            // rendered: a name must never be able to reshape the panel around it.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '<' || c == '>' || c == '\n' || c == '\r' || c == '\t')
                {
                    continue;
                }
                sb.Append(c);
            }
            string text = sb.ToString().Trim();
            // Trimming again after the cut drops spaces left at the new end. A 40-character name
            // keeps its first 32.
            return text.Length <= MaxLength ? text : text.Substring(0, MaxLength).Trim();
        }

        internal static string Get(Player player)
        {
            if (player == null)
            {
                return string.Empty;
            }
            string value;
            // Stored text is cleaned again on read, so data edited outside this class still cannot
            // carry markup.
            return player.m_customData.TryGetValue(StoreKey(), out value) ? Clean(value) : string.Empty;
        }

        internal static void Set(Player player, string value)
        {
            if (player == null)
            {
                return;
            }
            string clean = Clean(value);
            if (clean.Length == 0)
            {
                // An empty name removes the entry, and Publish then writes an empty string.
                player.m_customData.Remove(StoreKey());
            }
            else
            {
                player.m_customData[StoreKey()] = clean;
            }
            Publish(player);
        }

        // Only the owner of the player's view writes the name onto its ZDO, and only
        // when it changed.
        internal static void Publish(Player player)
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            string name = Get(player);
            // An unchanged name is not written again, so the ZDO is not changed for nothing.
            if (view.GetZDO().GetString(ZdoKey, string.Empty) == name)
            {
                return;
            }
            view.GetZDO().Set(ZdoKey, name);
        }

        internal static string Of(Player player)
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO().GetString(ZdoKey, string.Empty) : string.Empty;
        }

        internal static Player FindPlayer(long playerId)
        {
            // Zero is no player id and always returns null.
            if (playerId == 0)
            {
                return null;
            }
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].GetPlayerID() == playerId)
                {
                    return all[i];
                }
            }
            return null;
        }
    }
}
