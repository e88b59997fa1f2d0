using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes;

/// <summary>
/// Sends one siphon beam of a thirst cast, from a bleeding target to the caster's chest.
/// </summary>
internal static class AxeThirstVfxRpc
{
    private const string RpcName = "MT_Sword_AxeThirstVfx_v1";
    private static ZRoutedRpc _registeredRouter;

    internal static void Register()
    {
        var router = ZRoutedRpc.instance;
        if (router == null || ReferenceEquals(router, _registeredRouter)) return;
        router.Register<Vector3, Vector3, long, int>(RpcName, OnVfx);
        _registeredRouter = router;
    }

    internal static void Broadcast(Vector3 start, Vector3 caster, long execution, int index)
    {
        MTSwordPlugin.Current?.AxeThirstVisual?.Show(start, caster, execution, index);
        if (ZRoutedRpc.instance == null) return;
        Register();
        SwordProfiler.CountRpc();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, start, caster, execution, index);
    }

    private static void OnVfx(long sender, Vector3 start, Vector3 caster, long execution, int index)
    {
        if (ZNet.instance != null && sender == ZNet.GetUID()) return;
        // Beams longer than the thirst range plus margin, or past the target cap, are dropped.
        if (execution <= 0L || index < 0 || index >= AxeThirstRules.MaximumTargets ||
            (start - caster).sqrMagnitude > 15f * 15f) return;
        MTSwordPlugin.Current?.AxeThirstVisual?.Show(start, caster, execution, index);
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class AxeThirstVfxRegistrationPatch
{
    private static void Postfix() => AxeThirstVfxRpc.Register();
}

internal sealed class AxeThirstVisual : MonoBehaviour
{
    private long _execution;

    /// <summary>
    /// Each beam draws the siphon; the first beam of a new cast also draws the absorb at the feet.
    /// </summary>
    internal void Show(Vector3 start, Vector3 caster, long execution, int index)
    {
        if (!SwordPresentationConfig.SlashEffects) return;
        if (execution != _execution)
        {
            _execution = execution;
            WeaponArtLooks.AxeThirstAbsorb(caster - Vector3.up * 1.1f);
        }
        WeaponArtLooks.AxeThirst(start, caster, index);
    }

    internal void Hide()
    {
        _execution = 0L;
        StopAllCoroutines();
    }
}
