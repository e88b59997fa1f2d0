/*
 * Supplies nameplate badge sprites for guild bandit squad members, choosing the icon from the
 * squad role and the member's effective rank. Enable does nothing on a headless instance or when a
 * registration already exists, and Disable releases both the registration and the icon set.
 */
using System; using PRIRONOR.Foundation.Public.Icons; using PRIRONOR.Foundation.Public.Npc; using UnityEngine;
namespace PRIRONOR.Guild.Encounters {
    internal static class GuildBanditBadges {
        static BadgeIconSet _icons; static IDisposable _lease;
        internal static void Enable() { if (_lease != null || Jotunn.Managers.GUIManager.IsHeadless()) return; IconService.RegisterAssembly(typeof(GuildBanditBadges).Assembly); _icons = new BadgeIconSet(BanditBadgeRules.IconIds); _lease = NameplateRegistry.Register(Of, null, 30, null); }
        /// <summary>
        /// Returns null unless the actor has both the squad and bandit components.
        /// </summary>
        static Sprite Of(Character actor) { var squad = actor != null ? actor.GetComponent<GuildBanditSquad>() : null; var member = squad != null ? actor.GetComponent<GuildBandit>() : null; return member != null ? _icons?.At(BanditBadgeRules.Index(squad.Role, member.EffectiveRank)) : null; }
        internal static void Disable() { _lease?.Dispose(); _lease = null; _icons?.Dispose(); _icons = null; }
    }
}
