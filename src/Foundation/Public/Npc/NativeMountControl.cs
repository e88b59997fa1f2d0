/*
 * Reads the game's saddle state: which creature a player is steering through a Sadle doodad, and
 * whether a given player is the saddle's recorded user.
 */
namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>Read-only access to a ridden tameable's native mount-control state.</summary>
public static class NativeMountControl
{
    public static Character ControlledBy(Player rider)
    {
        if (rider == null) return null;
        var sadle = rider.GetDoodadController() as Sadle;
        return sadle == null ? null : sadle.GetCharacter();
    }

    public static bool IsRider(Character mount, Player rider)
    {
        if (mount == null || rider == null) return false;
        var tameable = mount.GetComponent<Tameable>();
        var view = mount.GetComponent<ZNetView>();
        // Requires the saddle to report a valid user whose id stored on the mount's ZDO equals the
        // rider's ZDOID UserID.
        return tameable != null && tameable.m_saddle != null && view != null && view.IsValid()
            && tameable.m_saddle.HaveValidUser()
            && view.GetZDO().GetLong(ZDOVars.s_user) == rider.GetZDOID().UserID;
    }
}
