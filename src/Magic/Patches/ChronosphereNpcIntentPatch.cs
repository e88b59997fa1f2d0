/*
 * Harmony patches that freeze or slow actors held by the Chronosphere, plus container-reservation,
 * cleanup and Ember Fairy hooks. Each freeze patch asks ChronosphereRpc.Holds about the actor and,
 * when it answers true, either skips the original method (a prefix returning false) or forces a
 * false result. The clock patches first multiply dt by ChronosphereRpc.TimeScale, so a slowed
 * actor runs its original update on less time. Container patches check
 * ContainerHandlingAdapter.Reserved on the container's ZNetView and turn away interaction and
 * open, stack and take-all requests while it is reserved. The remaining patches set up the
 * placement RPC when ZNet wakes, clear directed-fire state on plugin disable, and attach or reset
 * Ember Fairy state.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Npc;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.WorldParity;
namespace PRIRONOR.Magic.Patches {
[HarmonyPatch(typeof(NpcIntentArbitrator), nameof(NpcIntentArbitrator.OnUpdateAi))]
internal static class ChronosphereNpcIntentPatch {
    private static bool Prefix(NpcIntentArbitrator __instance, ref bool __result) {
        if (!ChronosphereRpc.Holds(__instance.Context?.Character)) return true;
        // Reporting false and skipping the original means no intent is chosen while the actor is
        // held.
        __result = false; return false;
    }
}
[HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
internal static class ChronosphereAnimalAiPatch {
    private static bool Prefix(AnimalAI __instance, ref float dt) {
        var actor = __instance.GetComponent<Character>();
        // Scaling happens before the hold check, so a slowed animal runs UpdateAI with less time;
        // with a TimeScale of 0.5, a dt of 0.02 becomes 0.01.
        dt *= ChronosphereRpc.TimeScale(actor);
        return !ChronosphereRpc.Holds(actor);
    }
}
[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class ChronospherePlayerInputPatch {
    private static void Postfix(Player __instance, ref bool __result) {
        // This is a postfix, so the original input read still runs; only its result is overridden
        // to false while the player is held.
        if (ChronosphereRpc.Holds(__instance)) __result = false;
    }
}
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class ChronosphereControlsPatch {
    private static bool Prefix(Player __instance) => !ChronosphereRpc.Holds(__instance);
}
[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class ChronosphereMotionPatch {
    private static bool Prefix(Character __instance) => !ChronosphereRpc.Holds(__instance);
}
[HarmonyPatch(typeof(Character), nameof(Character.Jump))]
internal static class ChronosphereJumpPatch {
    private static bool Prefix(Character __instance) => !ChronosphereRpc.Holds(__instance);
}
[HarmonyPatch(typeof(Character), nameof(Character.ForceJump))]
internal static class ChronosphereForceJumpPatch {
    private static bool Prefix(Character __instance) => !ChronosphereRpc.Holds(__instance);
}
[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
internal static class ChronosphereTeleportPatch {
    private static bool Prefix(Player __instance) => !ChronosphereRpc.Holds(__instance);
}
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateAttack))]
internal static class ChronosphereAttackClockPatch {
    private static bool Prefix(Humanoid __instance, ref float dt) {
        dt *= ChronosphereRpc.TimeScale(__instance);
        return !ChronosphereRpc.Holds(__instance);
    }
}
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class ChronosphereItemPatch {
    private static bool Prefix(Humanoid __instance) => !ChronosphereRpc.Holds(__instance);
}
[HarmonyPatch(typeof(Player), nameof(Player.Interact))]
internal static class ChronosphereInteractPatch {
    private static bool Prefix(Player __instance) => !ChronosphereRpc.Holds(__instance);
}
[HarmonyPatch(typeof(PRIRONOR.Foundation.Actions.ActionRegistry), nameof(PRIRONOR.Foundation.Actions.ActionRegistry.InvokeSlot),
    new[] { typeof(int), typeof(long), typeof(bool),
            typeof(PRIRONOR.Foundation.Public.Actions.ActionInvocationSource) })]
internal static class ChronosphereActionInputPatch {
    // The check uses the local player rather than a patch instance, so every slot invocation on
    // this client passes through while that player is held.
    private static bool Prefix(ref PRIRONOR.Foundation.Public.Actions.ActionInvocationResult __result) {
        if (!ChronosphereRpc.Holds(Player.m_localPlayer)) return true;
        __result = PRIRONOR.Foundation.Public.Actions.ActionInvocationResult.PassThrough();
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UpdateRotation))]
internal static class ChronosphereSlowRotationPatch {
    /// <summary>
    /// This patch only scales dt and never skips UpdateRotation.
    /// </summary>
    private static void Prefix(Character __instance, ref float dt) =>
        dt *= ChronosphereRpc.TimeScale(__instance);
}
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ContainerPlacementRouterPatch {
    private static void Postfix() => ContainerPlacementRpc.Initialize();
}
[HarmonyPatch(typeof(Container), nameof(Container.Interact))]
internal static class ContainerTransportInteractionPatch {
    private static bool Prefix(Container __instance, Humanoid character, ref bool __result) {
        if (!ContainerHandlingAdapter.Reserved(
                __instance.GetComponent<ZNetView>())) return true;
        // A null interactor is refused without a message.
        if (character != null) character.Message(MessageHud.MessageType.TopLeft,
            PRIRONOR.Magic.Localization.Tr.Get("handling_reserved"));
        // Reporting true marks the interaction as handled while the original Interact is skipped,
        // so the container does not open.
        __result = true;
        return false;
    }
}
[HarmonyPatch]
internal static class ContainerTransportRequestPatch {
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Container), "RPC_RequestOpen");
        yield return AccessTools.Method(typeof(Container), "RPC_RequestStack");
        yield return AccessTools.Method(typeof(Container), "RPC_RequestTakeAll");
    }
    private static bool Prefix(Container __instance, long uid, System.Reflection.MethodBase __originalMethod) {
        var view = __instance.GetComponent<ZNetView>();
        if (!ContainerHandlingAdapter.Reserved(view)) return true;
        // Only the owner answers, with a failure response that matches the request, such as
        // RPC_StackResponse for RPC_RequestStack, so the requesting peer gets a refusal;
        // non-owners drop the request.
        if (view.IsOwner()) {
            string response = __originalMethod.Name == "RPC_RequestOpen" ? "RPC_OpenResponse"
                : __originalMethod.Name == "RPC_RequestStack" ? "RPC_StackResponse"
                : "RPC_TakeAllResponse";
            view.InvokeRPC(uid, response, false);
        }
        return false;
    }
}
[HarmonyPatch(typeof(PRIRONOR.Magic.Kernel.MTMagicPlugin), "OnDisable")]
internal static class DirectedFireInteractionCleanupPatch {
    /// <summary>
    /// This runs before the plugin's own OnDisable.
    /// </summary>
    private static void Prefix() =>
        PRIRONOR.Magic.Execution.Vfx.DirectedFireInteraction.Clear();
}
[HarmonyPatch(typeof(Character), "Awake")]
internal static class EmberFairyRegistrationPatch {
    private static void Postfix(Character __instance) {
        // The check keeps each Character to one EmberFairyRpc component.
        if (__instance.GetComponent<PRIRONOR.Magic.Execution.Net.EmberFairyRpc>() == null)
            __instance.gameObject.AddComponent<PRIRONOR.Magic.Execution.Net.EmberFairyRpc>();
    }
}
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class EmberFairySpawnPatch {
    private static void Postfix(Player __instance) {
        ZNetView view = __instance.GetComponent<ZNetView>();
        // Only the owning client resets the MT_Magic_LivingFlame ZDO value, and only when no
        // antorcha_viva utility session is active for the player.
        if (view != null && view.IsValid() && view.IsOwner()
            && !PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.Has(__instance, "antorcha_viva"))
            view.GetZDO().Set("MT_Magic_LivingFlame", 0f);
    }
}
}
