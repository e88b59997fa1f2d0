/*
 * Sends the eagle summon and dive visuals to peers through two routed RPCs keyed by the caster's
 * ZDOID. When there is no router or no network id, the visual is played locally instead. The
 * Harmony patch calls Register after Game.Start. Register remembers the router it registered on,
 * so a repeat call on the same router does nothing, while a new router gets fresh handlers.
 * Handlers check incoming values for NaN before they touch the visual.
 */
using HarmonyLib;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;

internal static class BowEagleVfxRpc
{
    private const string SummonRpc = "MT_Sword_BowEagleSummon_v1";
    private const string DiveRpc = "MT_Sword_BowEagleDive_v1";
    /// <summary>
    /// The router the handlers are registered on; comparing against it prevents registering twice
    /// on one router.
    /// </summary>
    private static ZRoutedRpc _registeredRouter;

    internal static void Register()
    {
        ZRoutedRpc router = ZRoutedRpc.instance;
        if (router == null || router == _registeredRouter) return;
        router.Register<ZDOID, float>(SummonRpc, OnSummon);
        router.Register<ZDOID, Vector3>(DiveRpc, OnDive);
        _registeredRouter = router;
    }
    internal static void BroadcastSummon(Player player, float duration)
    {
        if (player == null) return;
        ZRoutedRpc router = ZRoutedRpc.instance;
        ZDOID id = player.GetZDOID();
        if (router == null || id.IsNone()) { BowEagleVisual.Summon(player, duration); return; }
        SwordProfiler.CountRpc();
        // Addressed to 0L, the routed-RPC broadcast target.
        router.InvokeRoutedRPC(0L, SummonRpc, id, duration);
    }
    internal static void BroadcastDive(Player player, Vector3 target)
    {
        if (player == null) return;
        ZRoutedRpc router = ZRoutedRpc.instance;
        ZDOID id = player.GetZDOID();
        if (router == null || id.IsNone()) { BowEagleVisual.Dive(player, target); return; }
        SwordProfiler.CountRpc();
        router.InvokeRoutedRPC(0L, DiveRpc, id, target);
    }
    /// <summary>
    /// Returns null when no scene exists, the id has no instance, or the instance has no Player.
    /// </summary>
    private static Player Find(ZDOID id)
    {
        if (ZNetScene.instance == null) return null;
        GameObject instance = ZNetScene.instance.FindInstance(id);
        return instance != null ? instance.GetComponent<Player>() : null;
    }
    private static void OnSummon(long sender, ZDOID id, float duration)
    {
        // NaN and negative durations are dropped, and the rest is capped at the 60 s eagle
        // duration. Zero passes through, and Dispose uses it to clear the visual.
        if (float.IsNaN(duration) || duration < 0f) return;
        Player player = Find(id);
        if (player != null) BowEagleVisual.Summon(player, Mathf.Min(duration, BowEagleRules.DurationSeconds));
    }
    private static void OnDive(long sender, ZDOID id, Vector3 target)
    {
        // A dive point with a NaN in any component is ignored.
        if (float.IsNaN(target.x) || float.IsNaN(target.y) || float.IsNaN(target.z)) return;
        Player player = Find(id);
        if (player != null) BowEagleVisual.Dive(player, target);
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class BowEagleVfxRegistrationPatch { private static void Postfix() => BowEagleVfxRpc.Register(); }
