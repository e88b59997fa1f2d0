/*
 * Speeds up the local player's animator while bow focus is active or the session's attack-speed
 * factor is above one. Applies requires that the event's character is the local player and that
 * the player owns it, is alive, not teleporting and not staggered. It then requires a bow draw
 * when focused, or a non-draw attack otherwise, and the current attack must not be done. Scale
 * records the event, attack, base speed and scaled speed in static fields. End uses those fields
 * to put the base speed back on the animator and on any pending pause when that attack stops. A
 * prefix scales the speeds passed to Speed, and a transpiler routes CustomFixedUpdate's reset to
 * speed 1 through NativeIdleSpeed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using ValheimAi = PRIRONOR.Foundation.Public.Npc.ValheimAi;
using UnityEngine;
namespace PRIRONOR.Weapons.Bow;
// All three seams are exact-owner/current-attack gated.
internal static class BowFocusAnimationSpeed
{
    private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Owner = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
    private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimatorOf = AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = ValheimAi.CurrentAttack;
    private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseTimer = AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseTimer");
    private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseSpeed = AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseSpeed");
    /// <summary>
    /// Only one scaled event is tracked at a time; each Scale call overwrites the previous record.
    /// </summary>
    private static CharacterAnimEvent _event;
    private static Attack _attack;
    private static float _baseSpeed, _scaledSpeed;
    private static bool Applies(CharacterAnimEvent animation, out Attack attack)
    {
        attack = null;
        Character owner = Owner(animation);
        Player player = Player.m_localPlayer;
        if (player == null || owner != player || !player.IsOwner() || player.IsDead() || player.IsTeleporting() || player.IsStaggering())
        {
            return false;
        }
        // Focus counts only while a bow-skill weapon is held and the focus status effect is on the
        // player.
        bool focused = player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Bows && player.GetSEMan()?.HaveStatusEffect(BowFocusEffect.Hash) == true;
        // A missing plugin or session makes this comparison false.
        bool weaponAttack = MTSwordPlugin.Current?.Session?.AttackSpeedFactor > 1f;
        if (!focused && !weaponAttack)
        {
            return false;
        }
        attack = CurrentAttack(player);
        // When focus is active, only draws are scaled, even if the attack-speed factor is also
        // above one.
        return attack != null && (focused ? attack.m_bowDraw : !attack.m_bowDraw) && !attack.IsDone();
    }
    private static float Scale(CharacterAnimEvent animation, Attack attack, float speed)
    {
        _event = animation;
        _attack = attack;
        _baseSpeed = speed;
        // Focused draws run at x4; other attacks use the weapon attack-speed factor.
        _scaledSpeed = speed * (attack.m_bowDraw ? 4f : MTSwordPlugin.Current.Session.AttackSpeedFactor);
        return _scaledSpeed;
    }
    /// <summary>
    /// Returns the scaled speed when Applies holds and plain 1 otherwise, so the patched reset
    /// behaves as before for everyone else.
    /// </summary>
    internal static float NativeIdleSpeed(CharacterAnimEvent animation) { return Applies(animation, out Attack attack) ? Scale(animation, attack, 1f) : 1f; }
    internal static void End(Character actor)
    {
        if (_event == null) { _event = null; _attack = null; return; }
        // A stop for another character leaves the recorded state in place.
        if (Owner(_event) != actor) { return; }
        Animator animator = AnimatorOf(_event);
        // The animator is restored only if it still runs at the scaled value, so a speed set
        // elsewhere since then is kept. Approximately allows for float rounding.
        if (animator != null && Mathf.Approximately(animator.speed, _scaledSpeed))
        {
            animator.speed = _baseSpeed;
        }
        // A pending pause still holding the scaled speed resumes at the base speed.
        if (PauseTimer(_event) > 0f && Mathf.Approximately(PauseSpeed(_event), _scaledSpeed))
        {
            PauseSpeed(_event) = _baseSpeed;
        }
        _event = null;
        _attack = null;
    }
    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
    private static class SpeedEventPatch
    {
        private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
        {
            // Speeds below 0.01 are left unscaled, so a near-stopped animation stays near-stopped.
            if (speedScale >= 0.01f && Applies(__instance, out Attack attack))
            {
                speedScale = Scale(__instance, attack, speedScale);
            }
        }
    }
    [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
    private static class AttackEndPatch
    {
        private static void Postfix(Attack __instance)
        {
            // Only the stop of the exact attack that was scaled resets the speed.
            if (ReferenceEquals(__instance, _attack) && _event != null)
            {
                End(Owner(_event));
            }
        }
    }
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    private static class NativeClockPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo setter = AccessTools.Property(typeof(Animator), nameof(Animator.speed)).GetSetMethod();
            int replaced = 0;
            MethodInfo nativeIdle = AccessTools.Method(typeof(BowFocusAnimationSpeed), nameof(NativeIdleSpeed));
            // The loop stops one short of the end because each match also inspects the next
            // instruction.
            for (int i = 0; i < code.Count - 1; i++)
            {
                // A call that is already present counts as the one site, so a method that already
                // carries the call still passes the check below.
                if (code[i].Calls(nativeIdle))
                {
                    replaced++;
                }
                else if (code[i].opcode == OpCodes.Ldc_R4 && code[i].operand is float speed && speed == 1f && code[i + 1].Calls(setter))
                {
                    // The sequence ldc.r4 1 becomes ldarg.0 followed by a call to NativeIdleSpeed.
                    // The event instance is passed in, and the returned float feeds the same speed
                    // setter.
                    code[i].opcode = OpCodes.Ldarg_0;
                    code[i].operand = null;
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BowFocusAnimationSpeed), nameof(NativeIdleSpeed))));
                    replaced++;
                    // Skips over the inserted call.
                    i++;
                }
            }
            // Exactly one site must be found. Zero sites, or several, throw during patching.
            if (replaced != 1)
            {
                throw new InvalidOperationException("PRIRONOR.Sword: native animator idle-speed assignment changed.");
            }
            return code;
        }
    }
}
