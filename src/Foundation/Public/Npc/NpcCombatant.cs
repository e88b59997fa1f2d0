namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>Local melee attention and ranged support for one operating group.</summary>
public struct NpcCombatant
{
    /// <summary>
    /// Id 0 means an empty slot that gets no target.
    /// </summary>
    public int Id { get; private set; }
    public NpcCombatantRole Role { get; private set; }
    /// <summary>
    /// 0 means no current target.
    /// </summary>
    public int CurrentTargetId { get; private set; }
    public NpcCombatant(int id, NpcCombatantRole role, int currentTargetId) { Id = id; Role = role; CurrentTargetId = currentTargetId; }
}
