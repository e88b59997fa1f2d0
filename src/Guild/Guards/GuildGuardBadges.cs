/*
 * Supplies nameplate badge sprites for guild guards. Enable loads four badge sprites and registers
 * Of as a nameplate provider, keeping the returned lease. Disable releases the lease and the
 * sprites. Of picks a sprite by the guard's occupation.
 */
using PRIRONOR.Foundation.Public.Icons; using PRIRONOR.Foundation.Public.Npc;
namespace PRIRONOR.Guild.Guards
{
    static class GuildGuardBadges
    {
        static BadgeIconSet _icons;
        static System.IDisposable _lease;
        internal static void Enable()
        {
            // A non-null lease means Enable already ran, so a second call does not register twice;
            // headless instances have no GUI and skip loading sprites.
            if (_lease != null || Jotunn.Managers.GUIManager.IsHeadless()) return;
            IconService.RegisterAssembly(typeof(GuildGuardBadges).Assembly);
            // The order of these names fixes the indices Of uses: 0 swordsman, 1 archer, 2
            // captain, 3 master.
            _icons = new BadgeIconSet(new[] { "npc_guild_swordsman_silver", "npc_guild_archer_silver", "npc_guild_captain", "npc_guild_master" });
            _lease = NameplateRegistry.Register(Of, null, 20, null);
        }
        internal static UnityEngine.Sprite Of(Character actor)
        {
            if (actor == null || actor.GetComponent<GuildGuardInteraction>() == null) return null;
            GuildGuardEquipment kit = actor.GetComponent<GuildGuardEquipment>();
            // A guard without an equipment component counts as a plain Guard, so it gets index 0
            // like any other non-archer rank-and-file guard.
            GuildGuardOccupation occupation = kit != null ? kit.Occupation : GuildGuardOccupation.Guard;
            if (occupation == GuildGuardOccupation.Captain) return _icons?.At(2);
            if (occupation == GuildGuardOccupation.Master) return _icons?.At(3);
            // Before Enable or after Disable, _icons is null and every lookup yields null.
            return _icons?.At(occupation == GuildGuardOccupation.Archer ? 1 : 0);
        }
        internal static void Disable() { _lease?.Dispose(); _lease = null; _icons?.Dispose(); _icons = null; }
    }
}
