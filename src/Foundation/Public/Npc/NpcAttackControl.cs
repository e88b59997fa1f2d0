/*
 * Starts and cancels humanoid attacks by writing game fields through Harmony field references.
 * TryStartChained sets the time since the last attack to ChainTime around StartAttack. It keeps
 * that value only if the attack is accepted and otherwise restores the previous value. Cancelling
 * stops the running attack on any peer. Only the network owner also clears the stored attack and
 * sends the animator abort signals.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;


public static class NpcAttackControl
{
    public const float ChainTime = NpcControlRules.ChainTime;
    static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = ValheimAi.CurrentAttack;
    static readonly AccessTools.FieldRef<Humanoid, float> TimeSinceLastAttack = ValheimAi.TimeSinceLastAttack;
    static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim = ValheimAi.ZAnim;
    static readonly AccessTools.FieldRef<Character, ZNetView> View = ValheimAi.View;

    public static bool TryStartChained(Humanoid body, Character target, bool secondary = false)
    {
        if (body == null || !NpcControlRules.MayAttemptChainedAttack(true, body.IsDead(), body.IsStaggering(), body.InDodge())) return false;
        // A sheathed weapon must be drawn first; if it cannot be, no attack is tried and the timer
        // stays untouched.
        if (!NpcWeaponReadiness.EnsureDrawn(body)) return false;
        float previous = TimeSinceLastAttack(body);
        TimeSinceLastAttack(body) = ChainTime;
        bool accepted = body.StartAttack(target, secondary);
        TimeSinceLastAttack(body) = NpcControlRules.ResultingTimeSinceLastAttack(accepted, previous, ChainTime);
        return accepted;
    }
    public static void InterruptByControl(Humanoid body)
    {
        if (body == null) return;
        // Players only have their current attack stopped, and their attack field and animator are
        // left alone.
        if (body is Player) { CurrentAttack(body)?.Stop(); return; }
        CancelCleanly(body);
    }
    public static void CancelCleanly(Humanoid body)
    {
        if (body == null) return;
        // A failing Stop is logged so the owner-side cleanup below still runs.
        var attack = CurrentAttack(body); if (attack != null) { try { attack.Stop(); } catch (System.Exception exception) { UnityEngine.Debug.LogException(exception); } }
        var view = View(body); if (view == null || !view.IsValid() || !view.IsOwner()) return;
        CurrentAttack(body) = null;
        var animation = ZAnim(body); if (animation == null) return;
        animation.SetTrigger("attack_abort");
        if (animation.HasParameter("attack_rapidfire", UnityEngine.AnimatorControllerParameterType.Bool)) animation.SetBool("attack_rapidfire", false);
    }
}
