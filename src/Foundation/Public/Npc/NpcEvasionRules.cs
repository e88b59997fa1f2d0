namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// When a melee npc is allowed to react to the target's committed swing with a
/// sidestep. The motor keeps the roll, the vision check and the per-target
/// bookkeeping; this owns only the decision surface.
/// </summary>
public static class NpcEvasionRules
{
    /// <summary>
    /// Every condition must hold; a zero or negative reach never reacts.
    /// </summary>
    public static bool CanReact(bool started, bool ready, bool visible, float distanceSquared, float reach, float facingDot, float roll, float chance)
    {
        // The motor may sidestep only inside the opening of a committed, visible swing of target.
        return started && ready && visible
            && distanceSquared >= 0.01f
            && reach > 0f && distanceSquared <= reach * reach
            && facingDot >= 0.5f
            && roll >= 0f && roll < chance && chance <= 1f;
    }
}
