using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.World;

public static class BossDefeatWitness
{
    public const float PresenceRange = 50f;
    const string RpcName = "MT_Foundation_BossDefeated_v1";
    static ZRoutedRpc _router;

    public static event Action<Player, string> Witnessed;
    // Local prefix notification; no return value and never suppresses native death/drops.

    public static bool IsPresent(Vector3 player, Vector3 boss) =>
        (player - boss).sqrMagnitude <= PresenceRange * PresenceRange;

    internal static void EnsureRegistered()
    {
        // The handler is registered again when a new ZRoutedRpc instance appears, e.g. after a
        // world reload, but never twice on the same one.
        if (ZRoutedRpc.instance == null || ReferenceEquals(_router, ZRoutedRpc.instance)) return;
        _router = ZRoutedRpc.instance;
        _router.Register<string, Vector3>(RpcName, (_, prefab, point) => Receive(prefab, point));
    }

    internal static void Announce(Character boss)
    {
        if (boss == null || !boss.IsBoss()) return;
        var view = boss.GetComponent<ZNetView>();
        // Only the owner of the boss announces it, so one death sends a single event.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        string prefab = Utils.GetPrefabName(boss.gameObject);
        Vector3 point = boss.transform.position;
        // Outside a loaded world there is no routed path to deliver the event.
        if (ZRoutedRpc.instance == null) { Receive(prefab, point); return; }
        EnsureRegistered();
        // Target 0 with a routed RPC broadcasts to every peer, and each one decides presence
        // locally.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, prefab, point);
    }

    private static void Receive(string prefab, Vector3 point)
    {
        var player = Player.m_localPlayer;
        // Prefab names longer than 64 characters from the network are discarded.
        if (player == null || string.IsNullOrEmpty(prefab) || prefab.Length > 64) return;
        if (!IsPresent(player.transform.position, point)) return;
        // A throwing listener is logged, so it cannot break the death prefix.
        try { Witnessed?.Invoke(player, prefab); }
        catch (Exception exception)
        { Debug.LogWarning("[PRIRONOR.Foundation] Boss defeat listener failed: " + exception.Message); }
    }
}

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class BossDefeatWitnessPatch
{
    // Only a notification; native death handling and drops are left untouched.
    static void Prefix(Character __instance) => BossDefeatWitness.Announce(__instance);
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class BossDefeatWitnessRegistrationPatch
{
    // ZRoutedRpc does not exist during plugin Awake; register once the world loads.
    static void Postfix() => BossDefeatWitness.EnsureRegistered();
}
