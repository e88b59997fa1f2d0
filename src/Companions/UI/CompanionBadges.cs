using System;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Companions.Runtime;
using UnityEngine;

namespace PRIRONOR.Companions.UI
{
    /// <summary>
    /// Wires the adventurer portrait badge: registers the per-material role glyphs and resolves each adventurer's badge
    /// through the kernel's <see cref="NameplateRegistry"/>. Skipped on headless servers.
    /// </summary>
    internal static class CompanionBadges
    {
        private static BadgeIconSet _icons;
        private static IDisposable _lease;

        internal static void Enable()
        {
            // A second Enable while leased is a no-op, and headless servers draw no badges, so
            // nothing is registered there.
            if (_lease != null || Jotunn.Managers.GUIManager.IsHeadless()) return;
            IconService.RegisterAssembly(typeof(CompanionBadges).Assembly);
            _icons = new BadgeIconSet(CompanionBadgeRules.IconIds);
            // The lease is the only handle that removes the resolver; Disable must dispose it
            // before the icon set goes away.
            _lease = NameplateRegistry.Register(Of, null, 10, null);
        }

        internal static Sprite Of(Character actor)
        {
            CompanionNpc npc = actor.GetComponent<CompanionNpc>();
            // Workers, non-companions and NPCs without a ZDO get no badge; null lets the registry
            // show nothing.
            if (npc == null || !npc.IsAdventurer || npc.Zdo == null) return null;
            // Before Enable or after Disable _icons is null and every actor resolves to no sprite.
            return _icons?.At(CompanionBadgeRules.Index((int)npc.Role, npc.Rank));
        }

        // Resolves the icon id the same way the registry does, through one place.
        internal static string IconId(CompanionNpc npc)
            => npc == null || !npc.IsAdventurer ? null : CompanionBadgeRules.IconId((int)npc.Role, npc.Rank);

        internal static void Disable()
        {
            // The resolver is withdrawn before the icon set is disposed, so the registry never
            // asks for a sprite from a freed set.
            _lease?.Dispose();
            _lease = null;
            _icons?.Dispose();
            _icons = null;
        }
    }
}
