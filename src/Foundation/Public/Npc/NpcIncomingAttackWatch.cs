namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// Reports when a target begins an attack. It owns the previous attack state so callers cannot diverge.
/// </summary>
public sealed class NpcIncomingAttackWatch
{
    /// <summary>
    /// Holds the previous frame's attack state for the edge test.
    /// </summary>
    private bool _wasAttacking;

    public void Reset() =>                      _wasAttacking = false;

    /// <summary>True only on the frame the target's attack begins.</summary>
    public bool Started(Character target)
    {
        // A null target counts as not attacking, which also re-arms the next start.
        var attacking = target != null && target.InAttack();
        var started = attacking && !_wasAttacking;
        _wasAttacking = attacking;
        return started;
    }
}
