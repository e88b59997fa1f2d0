namespace PRIRONOR.Companions.Runtime;

using System.Reflection;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

/// <summary>Registers this module's RPCs when the game starts (RPCs must exist before any send).</summary>
[HarmonyPatch(typeof(Game), "Start")]
internal static class CompanionRpcPatch
{
    private static void Postfix()
    {
        Party.PartyRoster.Instance.RegisterRpc();
        Party.CompanionRetreat.RegisterRpc();
        TauntedDescent.RegisterRpc();
        Party.CompanionSnapshot.RegisterRpc();
    }
}

/// <summary>
/// A companion's guard and damage factors are hit modifiers, so they use Valheim's own damage
/// pipeline instead of private health bookkeeping.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class CompanionDamagePatch
{
    /// <summary>
    /// Damage modifiers run before Valheim applies the hit. A guard factor at or near 1 is skipped.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit)
    {
        if (hit == null) return;
        var body = Party.PartyRoster.Instance.Of(__instance);
        if (body != null && body.GuardFactor < 0.999f) hit.ApplyModifier(body.GuardFactor);
        var attacker = Party.PartyRoster.Instance.Of(hit.GetAttacker());
        if (attacker == null) return;
        var factor = attacker.DamageFactor;
        // A factor within 0.001 of 1 is skipped, so there is no needless rescaling.
        if (factor > 0.999f && factor < 1.001f) return;
        hit.ApplyModifier(factor);
    }

    private static void Postfix(Character __instance, HitData hit)
    {
        if (__instance == null || hit == null || __instance.IsDead()) return;
        var attacker = hit.GetAttacker();
        if (attacker == null || attacker == __instance) return;
        // Runs after damage, so dead victims and self-hits are excluded.
        Life.Prey.StruckBy(__instance, attacker);

        // A companion's strike alerts the victim at once. It takes the victim off an existing
        // non-player focus only when the companion stands within 5 m.
        if (Party.PartyRoster.Instance.Of(attacker) == null) return;
        if (__instance.IsPlayer() || __instance.IsTamed()
            || __instance.GetBaseAI() is not MonsterAI ai) return;
        var focus = ai.GetTargetCreature();
        // 25 is 5 m squared. A victim already focused on a non-player keeps its focus when the
        // companion is farther away.
        if (focus != null && focus is not Player
            && (attacker.transform.position - __instance.transform.position).sqrMagnitude >= 25f) return;
        NpcTargetRequests.Set(ai, attacker, NpcAlertChange.Alert);
    }
}

/// <summary>
/// Applies the companion's health factor and body bonus through Valheim's own max-health setup.
/// </summary>
[HarmonyPatch]
internal static class CompanionHealthPatch
{
    private static readonly MethodInfo Setup = Find();

    private static MethodInfo Find()
    {
        var method = AccessTools.Method(typeof(Character), "SetupMaxHealth");
        // Only the parameterless overload is patched. Prepare skips the whole patch if it is
        // missing.
        return method != null && method.GetParameters().Length == 0 ? method : null;
    }

    private static bool Prepare() => Setup != null;

    private static MethodBase TargetMethod() => Setup;

    private static void Postfix(Character __instance)
    {
        var npc = Party.PartyRoster.Instance.Of(__instance);
        // Only the owner rescales the max health, so peers do not apply the factor twice.
        if (npc == null || !npc.IsOwner) return;
        var factor = npc.HealthFactor;
        var bonus = npc.BodyBonus;
        if (System.Math.Abs(factor - 1f) > 0.001f || bonus > 0f)
            __instance.SetMaxHealth(__instance.GetMaxHealth() * factor + bonus);
        npc.HealthApplied(factor);
    }

    internal static bool Recalculate(Character character)
    {
        if (Setup == null || character == null) return false;
        try
        {
            // Reruns the game's setup, which fires the Postfix above again with the current
            // factors.
            Setup.Invoke(character, null);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>Hands every awakened piece to the camp meal logic, which tracks temporary fires.</summary>
[HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
internal static class TemporaryFirePatch
{
    private static void Postfix(Piece __instance) => Life.CampMeal.OnPieceAwake(__instance.GetComponent<ZNetView>());
}
