/*
 * Three service kinds and a bridge that tries to open a service stand for a player, normal or
 * alternative.
 */
namespace PRIRONOR.Guild.World
{
    public enum GuildServiceKind { Material, Armory, Scroll }

    public interface IGuildCommerceBridge
    {
        bool TryOpen(Player player, GuildServiceStand stand, bool alternative);
    }
}
