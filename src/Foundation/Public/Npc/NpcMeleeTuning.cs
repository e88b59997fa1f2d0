namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// The tunable half of the melee motor: how often the arm takes a sidestep during
/// a committed swing, how long that sidestep lasts, and how far it reaches. Pure
/// data, so the melee ai can override it per entry without the motor knowing.
/// </summary>
public struct NpcMeleeTuning
{
    /// <summary>
    /// Chances are 0..1 and compared against Unity's random value; 0 turns that reaction off.
    /// </summary>
    public float DodgeChance;
    public float DodgeCooldown;
    public float DodgeSeconds;
    public float DodgeDistance;
    public bool DodgeBackstep;
    public float BlockRange;
    public float BlockMinFacing;
    public float BlockChanceShield;
    public float BlockChanceWeapon;
    public float BlockHoldSeconds;
    public float BlockCooldown;

    public float PursuitReach;
    public bool PursuitCanJump;
    public float RetreatAt;
    public float ReturnAt;
    public float RetreatSeconds;
    public float RetreatCooldown;
    public float RetreatDistance;
    public float ProjectileDodgeChance;
    public float ProjectileDodgeCooldown;
    public float HopSpeed;
    public float HopUp;

    /// <summary>
    /// One or fewer hits turns combos off.
    /// </summary>
    public int ComboMaxHits;
    public float ComboSecondaryChance;

    public float SafeDistance;
    public float BackOffSeconds;
    public float BackOffCooldown;

    /// <summary>
    /// Fields not set here stay zero, which also turns off retreat, projectile dodge, back-off and
    /// combos.
    /// </summary>
    public static NpcMeleeTuning WithEvasion(float chance, float cooldown, float seconds, float distance, bool backstep, float pursuitReach = 2f, bool pursuitCanJump = false)
    {
        // Bare evasion leaves every block field at zero, so blocking never happens.
        return new NpcMeleeTuning
        {
            DodgeChance = chance,
            DodgeCooldown = cooldown,
            DodgeSeconds = seconds,
            DodgeDistance = distance,
            DodgeBackstep = backstep,
            PursuitReach = pursuitReach,
            PursuitCanJump = pursuitCanJump,
        };
    }

    public static NpcMeleeTuning WithBlockAndEvasion(float dodgeChance, float dodgeCooldown, float dodgeSeconds, float dodgeDistance, bool dodgeBackstep, float blockRange, float blockMinFacing, float blockChanceShield, float blockChanceWeapon, float blockHoldSeconds, float blockCooldown, float pursuitReach = 2f, bool pursuitCanJump = false)
    {
        return new NpcMeleeTuning
        {
            DodgeChance = dodgeChance,
            DodgeCooldown = dodgeCooldown,
            DodgeSeconds = dodgeSeconds,
            DodgeDistance = dodgeDistance,
            DodgeBackstep = dodgeBackstep,
            BlockRange = blockRange,
            BlockMinFacing = blockMinFacing,
            BlockChanceShield = blockChanceShield,
            BlockChanceWeapon = blockChanceWeapon,
            BlockHoldSeconds = blockHoldSeconds,
            BlockCooldown = blockCooldown,
            PursuitReach = pursuitReach,
            PursuitCanJump = pursuitCanJump,
        };
    }
}
