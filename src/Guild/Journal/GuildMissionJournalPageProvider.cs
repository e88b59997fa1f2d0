/*
 * Publishes the guild missions journal page only while the local player is enrolled, and delegates
 * drawing to the mission presentation. It also provides that player's identity (alias, rank
 * letter, seal icon), cached until the alias or rank changes. NotifyChanged raises PagesChanged so
 * subscribers can query GetPages again.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Guild.Kernel;

namespace PRIRONOR.Guild.Journal
{
    internal sealed class GuildMissionJournalPageProvider :
        IJournalPageProvider, IJournalPageChangeSource, IJournalIdentityProvider
    {
        internal const string PageId = "guild_missions";

        private static readonly JournalPageDescriptor[] Pages =
        {
            new JournalPageDescriptor(PageId, "$mtguild_guild_journal_title", 40, "guild", "guild_rank")
        };

        private PRIRONOR.Foundation.Public.Journal.JournalIdentity _identity;
        private string _alias;
        /// <summary>
        /// The -1 sentinel makes the first identity request build the identity.
        /// </summary>
        private int _rank = -1;
        private readonly PRIRONOR.Guild.UI.GuildMissionPresentation _presentation;

        internal GuildMissionJournalPageProvider(PRIRONOR.Guild.UI.GuildMissionPresentation presentation)
        {
            _presentation = presentation;
        }

        public string ProviderId => "modauthor.mt.guild.journal";
        public int Priority => 20;
        public event Action PagesChanged;

        internal void NotifyChanged()
        {
            PagesChanged?.Invoke();
        }

        public IReadOnlyList<JournalPageDescriptor> GetPages() =>
            IsEnrolled() ? Pages : Array.Empty<JournalPageDescriptor>();

        private static bool IsEnrolled()
        {
            Player player = Player.m_localPlayer;
            MTGuildPlugin plugin = MTGuildPlugin.Current;
            return player != null && plugin != null && plugin.Membership.IsEnrolled(player);
        }

        public bool TryGetIdentity(long playerId, out JournalIdentity identity)
        {
            identity = null;
            Player player = Player.m_localPlayer;
            // IsEnrolled has already checked that the local player is non-null. Only the local
            // player's id gets an identity.
            if (!IsEnrolled() || player.GetPlayerID() != playerId) return false;
            // Without a plugin the rank is 0, which RankLetter maps to "F".
            int rank = MTGuildPlugin.Current != null ? _presentation.GuildRank : 0;
            string alias; player.m_customData.TryGetValue("PRIRONOR.Guild.v2.AdventurerName", out alias);
            if (_identity == null || alias != _alias || rank != _rank)
            {
                _alias = alias; _rank = rank;
                _identity = new JournalIdentity(alias, GuildScoutSection.RankLetter(rank),
                    PRIRONOR.Guild.UI.GuildJournalRankArt.SealIconId(rank));
            }
            identity = _identity;
            return true;
        }

        public void RenderPage(string pageId, IJournalContext context)
        {
            // Enrollment is checked again because the page may be requested after the player
            // leaves the guild.
            if (pageId == PageId && IsEnrolled()) _presentation.RenderJournal(context);
        }
    }
}
