/*
 * A static table maps each loaded bandit's body to its bandit object. Add and Remove keep it
 * current, and the shared Instance answers leader and sneak-factor queries from it for the
 * follower and stealth provider interfaces.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Construction;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Guild.World;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters
{
    /// <summary>Reports leader and stealth data for loaded bandit followers.</summary>
    internal sealed class GuildFollowerLinks : IFollowerLinkProvider, IFollowerStealthProvider
    {
        /// <summary>Shared provider instance.</summary>
        internal static readonly GuildFollowerLinks Instance = new GuildFollowerLinks();
        private static readonly Dictionary<Character, GuildBandit> Loaded = new Dictionary<Character, GuildBandit>();

        internal static void Add(Character body, GuildBandit bandit)
        { if (body != null) Loaded[body] = bandit; }

        /// <summary>
        /// Removes only when the entry still belongs to owner, so a stale owner cannot drop a newer
        /// registration of the same body; ReferenceEquals skips Unity's destroyed-object null test,
        /// so a destroyed body can still be removed.
        /// </summary>
        internal static void Remove(Character body, GuildBandit owner)
        { GuildBandit current; if (!ReferenceEquals(body, null) && Loaded.TryGetValue(body, out current) && ReferenceEquals(current, owner)) Loaded.Remove(body); }

        /// <summary>Reports the leader of a living, loaded follower bandit.</summary>
        public bool TryGetLeader(Character actor, out long leader, out bool following)
        {
            leader = 0; following = false;
            GuildBandit bandit;
            if (actor == null || actor.IsDead() || !Loaded.TryGetValue(actor, out bandit) || bandit == null || !bandit.IsFollower)
                return false;
            leader = bandit.FollowerOwnerId; following = bandit.FollowerFollowing;
            // The out values are filled from the bandit even when its owner id is 0, but the
            // result is then false.
            return leader != 0;
        }

        /// <summary>Sneak factor of a loaded bandit; 1 when unknown.</summary>
        public bool TryGetFactor(Character actor, out float factor)
        {
            GuildBandit bandit;
            if (actor != null && Loaded.TryGetValue(actor, out bandit) && bandit != null)
                return bandit.TryGetFallbackSneakFactor(out factor);
            // Null or unregistered actors report the neutral factor 1 with false.
            factor = 1f;
            return false;
        }
    }
}
