/*
 * Plays the weather emote on the local player through a coroutine. The coroutine waits up to 2 s
 * for attacks and active casting to end, checks that the player can emote, starts the emote and
 * stops it after WeatherEmoteSeconds. StopEmote is found once by reflection, and the call does
 * nothing if the method lookup returned null.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Magic.Kernel;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.CastingPresentation;

internal static class WeatherGesture
{
    private static readonly MethodInfo StopEmoteMethod = AccessTools.Method(typeof(Player), "StopEmote");

    internal static void Play(Player player, string environment)
    {
        // Only the local player triggers the emote.
        if (player == null || player != Player.m_localPlayer ||
            !SpellGestureRules.WeatherGestureFor(environment)) return;
        player.StartCoroutine(Run(player));
    }

    private static IEnumerator Run(Player p)
    {
        var limit = Time.time + 2f;
        // After 2 s the wait gives up, and the checks below still cancel the emote if an attack is
        // running.
        while (p != null && (p.InAttack() || MTMagicPlugin.Current?.CastCtrl?.IsActive == true) &&
               Time.time < limit) yield return null;
        if (p == null || p.IsDead() || !p.IsOnGround() || p.IsSwimming() ||
            p.IsAttached() || p.InAttack()) yield break;
        p.StartEmote(SpellGestureRules.WeatherEmote, true);
        // If the emote was refused, no stop is scheduled.
        if (!p.InEmote()) yield break;

        yield return new WaitForSeconds(SpellGestureRules.WeatherEmoteSeconds);
        // Stops only if the player is still in an emote.
        if (p != null && p.InEmote()) StopEmote(p);
    }

    private static void StopEmote(Player p) => StopEmoteMethod?.Invoke(p, null);
}
