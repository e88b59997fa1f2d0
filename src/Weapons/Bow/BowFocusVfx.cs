/*
 * Shares the focus aura through one routed RPC keyed by the player's ZDOID, or attaches it locally
 * when there is no router or no network id. The handler accepts only finite, non-negative
 * durations sent by the peer that owns the player's ZDO, capped at 22 s. BowFocusVisual does
 * nothing on a headless instance. A zero duration always clears the aura, and a positive one is
 * shown only when slash effects are enabled.
 */
using HarmonyLib;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;
namespace PRIRONOR.Weapons.Bow;

internal static class BowFocusVfxRpc
{
    private const string RpcName = "MT_Sword_BowFocusVfx_v2";
    private static ZRoutedRpc _registeredRouter;

    internal static void Register()
    {
        ZRoutedRpc router = ZRoutedRpc.instance;
        if (router == null || router == _registeredRouter) return;
        router.Register<ZDOID, float>(RpcName, OnVfx);
        _registeredRouter = router;
    }
    internal static void Broadcast(Player player, float duration)
    {
        if (player == null) return;
        ZRoutedRpc router = ZRoutedRpc.instance;
        ZDOID id = player.GetZDOID();
        if (router == null || id.IsNone()) { BowFocusVisual.Attach(player, duration); return; }
        SwordProfiler.CountRpc();
        router.InvokeRoutedRPC(0L, RpcName, id, duration);
    }
    private static void OnVfx(long sender, ZDOID id, float duration)
    {
        if (ZNetScene.instance == null || float.IsNaN(duration) || float.IsInfinity(duration) || duration < 0f) return;
        GameObject instance = ZNetScene.instance.FindInstance(id);
        ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
        // Messages from any peer other than the player's ZDO owner are ignored, so only the owner
        // can start or clear that player's aura.
        if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender) return;
        Player player = instance.GetComponent<Player>();
        if (player != null) BowFocusVisual.Attach(player, Mathf.Min(duration, 22f));
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class BowFocusVfxRegistrationPatch { private static void Postfix() => BowFocusVfxRpc.Register(); }

internal static class BowFocusVisual
{
    internal static void Attach(Player player, float duration)
    {
        if (player == null || Jotunn.Managers.GUIManager.IsHeadless()) return;
        // Clearing does not depend on the slash-effects setting, so turning it off cannot leave an
        // aura stuck on screen.
        if (duration <= 0f) { ArcaneAuraParticles.Show(player, "bow_focus", Color.white, 0f); return; }
        if (Weapons.Presentation.SwordPresentationConfig.SlashEffects) ArcaneAuraParticles.Show(player, "bow_focus", new Color(0.5f, 0.95f, 0.65f), duration);
    }
}
