/*
 * Shares the warcry's visual between peers. The local owning player plays it at once and sends the
 * caster ID, origin and radius to everyone over a routed RPC. Each receiver checks those values,
 * the caster's ownership and position, and a one-second limit per sender before it plays the
 * visual. Harmony patches register the RPC when Game starts, clear the limiter and visuals on
 * shutdown or destroy, and hide a player's waves when that player dies or is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Touki.Kernel;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Visuals;

namespace PRIRONOR.Touki.Aura;

internal static class WarcryVfxRpc
{
    private const string RpcName = "MT_Touki_WarcryVfx_v3";
    private const int SenderCapacity = 64;
    private static readonly Dictionary<long, float> LastEvent = new(SenderCapacity);
    /// <summary>
    /// Remembers the router that the handler was added to, so Register does nothing on repeat calls
    /// but registers again once a new router instance exists.
    /// </summary>
    private static ZRoutedRpc _router;

    internal static void Register()
    {
        var router = ZRoutedRpc.instance;
        if (router == null || router == _router) return;
        router.Register<ZDOID, Vector3, float>(RpcName, Receive);
        _router = router;
    }

    internal static void Broadcast(Player player, float level)
    {
        if (player == null || player != Player.m_localPlayer || !player.IsOwner()) return;
        Register();
        Vector3 origin = player.GetCenterPoint();
        float radius = UniversalArtRules.WarcryReach(level);
        // The local play goes through Accept under this peer's own UID, or 0 without ZNet, so it
        // is held to the same one-second limit; should the routed call also reach this peer,
        // Accept turns away that copy because it carries the same UID.
        if (Accept(ZNet.instance != null ? ZNet.GetUID() : 0L))
            MTToukiPlugin.Current?.WarcryVisual?.Play(player.GetZDOID(), origin, radius);
        _router?.InvokeRoutedRPC(
            ZRoutedRpc.Everybody, RpcName, player.GetZDOID(), origin, radius);
    }

    private static void Receive(long sender, ZDOID caster, Vector3 origin, float radius)
    {
        if (!WarcryPresentationRules.ValidRadius(radius)
            || !Finite(origin.x) || !Finite(origin.y) || !Finite(origin.z)
            || ZNetScene.instance == null) return;
        var instance = ZNetScene.instance.FindInstance(caster);
        var player = instance != null ? instance.GetComponent<Player>() : null;
        var net = instance != null ? instance.GetComponent<ZNetView>() : null;
        // The caster object must be owned by the sender and stand within 5 units (the square root
        // of 25) of the claimed origin.
        if (player == null || player.IsDead() || net == null || !net.IsValid()
            || net.GetZDO().GetOwner() != sender
            || (player.GetCenterPoint() - origin).sqrMagnitude > 25f
            || !Accept(sender))
        {
            return;
        }
        MTToukiPlugin.Current?.WarcryVisual?.Play(caster, origin, radius);
    }

    /// <summary>
    /// Lets each sender through at most once per second. When 64 senders are already tracked, a new
    /// sender evicts the entry with the oldest time, but only if that time is at least a second
    /// old; otherwise the new event is dropped.
    /// </summary>
    private static bool Accept(long sender)
    {
        float now = Time.unscaledTime;
        if (LastEvent.TryGetValue(sender, out float last))
        {
            if (now - last < 1f) return false;
        }
        else if (LastEvent.Count >= SenderCapacity)
        {
            long oldest = 0;
            float oldestTime = float.PositiveInfinity;
            foreach (var item in LastEvent)
            {
                if (item.Value >= oldestTime) continue;
                oldest = item.Key;
                oldestTime = item.Value;
            }
            if (now - oldestTime < 1f) return false;
            LastEvent.Remove(oldest);
        }
        LastEvent[sender] = now;
        return true;
    }

    private static bool Finite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);

    internal static void Clear()
    {
        LastEvent.Clear();
        MTToukiPlugin.Current?.WarcryVisual?.HideAll();
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class WarcryVfxRegistrationPatch
{
    private static void Postfix()
    {
        WarcryVfxRpc.Register();
        MTToukiPlugin.Current?.WarcryVisual?.WarmupAudio();
    }
}

[HarmonyPatch]
internal static class WarcryWorldExitPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Game), "Shutdown");
        yield return AccessTools.Method(typeof(Game), "OnDestroy");
    }

    private static void Prefix() => WarcryVfxRpc.Clear();
}

[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class WarcryPlayerDeathPatch
{
    private static void Prefix(Player __instance)
        => MTToukiPlugin.Current?.WarcryVisual?.HideCaster(__instance.GetZDOID());
}

[HarmonyPatch(typeof(Player), "OnDestroy")]
internal static class WarcryPlayerDestroyedPatch
{
    private static void Prefix(Player __instance)
        => MTToukiPlugin.Current?.WarcryVisual?.HideCaster(__instance.GetZDOID());
}
