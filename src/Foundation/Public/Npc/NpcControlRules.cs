/*
 * Pure decisions about which side drives an NPC's AI, plus the chained-attack timing used by
 * NpcAttackControl.
 */
namespace PRIRONOR.Foundation.Public.Npc;

public static class NpcControlRules
{
    public const float DefaultHoldSeconds = 0.35f;
    public const float ChainTime = 0.05f;
    public static bool AllowsVanilla(NpcControlMode mode) => mode == NpcControlMode.Vanilla;
    public static NpcControlMode FromUpdateReturn(bool runVanillaUpdateAi) => runVanillaUpdateAi ? NpcControlMode.Vanilla : NpcControlMode.Owned;
    /// <summary>
    /// Controlled states use their declared mode; other states map the legacy boolean, where true
    /// means Vanilla and false means Owned.
    /// </summary>
    public static NpcControlMode Resolve(bool isControlledState, NpcControlMode declaredMode, bool legacyReturn) => isControlledState ? declaredMode : FromUpdateReturn(legacyReturn);
    public static bool MayAttemptChainedAttack(bool hasBody, bool isDead, bool isStaggering, bool inDodge) => hasBody && !isDead && !isStaggering && !inDodge;
    /// <summary>
    /// Keeps the chain time after an accepted attack and restores the earlier timer after a
    /// refusal.
    /// </summary>
    public static float ResultingTimeSinceLastAttack(bool accepted, float previousTime, float chainTime) => accepted ? chainTime : previousTime;
}
