using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// Reads an attack that is already coming: where the attacker faces and whether the
/// attack is heavy.
/// </summary>
public static class NpcIncomingAttack
{
    /// <summary>Positive = the attacker faces the point.</summary>
    public static float FacingDot(Character attacker, Vector3 defenderPosition)
    {
        if (attacker == null)
        {
            return 0f;
        }

        var toward = defenderPosition - attacker.transform.position;
        toward.y = 0f;

        var forward = attacker.transform.forward;
        forward.y = 0f;

        // Flat vectors under 0.01 m long give 0, neither facing nor turned away.
        return toward.sqrMagnitude > 0.0001f && forward.sqrMagnitude > 0.0001f
            ? Vector3.Dot(forward.normalized, toward.normalized)
            : 0f;
    }

    /// <summary>
    /// A secondary attack is the heavy one: axe alt, battleaxe alt, sword slam.
    /// </summary>
    public static bool IsHeavy(Character attacker)
    {
        // Non-humanoid attackers are never heavy.
        return attacker is Humanoid humanoid && ValheimAi.CurrentAttackIsSecondary(humanoid);
    }
}
