namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// Wires the humanoid melee kit into the host's melee ai: the defense tick, then
/// the weapon combo, which chains with the data the weapon's own attack carries.
/// </summary>
public sealed class NpcHumanMelee
{
    /// <summary>
    /// Keeps combo state across frames, so one instance per npc.
    /// </summary>
    private readonly NpcComboDriver _combo = new NpcComboDriver();

    /// <summary>True = the npc spent this frame on defense (sidestep or block).</summary>
    public bool Tick(NpcMeleeMotor motor, MonsterAI ai, Humanoid body, Character target, float dt, ref NpcMeleeTuning tuning, bool fightsWithWeapon)
    {
        if (motor == null || ai == null || body == null || target == null)
        {
            return false;
        }

        // A weapon can only block when the body fights with it and holds a melee weapon.
        if (motor.TickDefense(ai, body, target, dt, ref tuning, NpcWeaponReadiness.HoldsShield(body), fightsWithWeapon && NpcWeaponReadiness.HoldsMeleeWeapon(body)))
        {
            return true;
        }

        // Weapons the body fights with chain their own swings.
        if (fightsWithWeapon)
        {
            // Combo chaining runs only on frames not spent on defense; its result is not used
            // here.
            _combo.Tick(body, ai, target, ref tuning);
        }

        return false;
    }

    public void Reset(NpcMeleeMotor motor, Character body)
    {
        _combo.Reset();
        motor?.Reset(body);
    }
}
