using HarmonyLib;

namespace PRIRONOR.Companions.Loot;

/// <summary>
/// Turn the container created on a marked corpse into the corpse inventory:
/// rooted at the corpse's view, named as a corpse, 8 by 8, never auto-destroyed
/// and not guarded by ward stones.
/// </summary>
[HarmonyPatch(typeof(Container), "Awake")]
internal static class CorpseContainerSetupPatch
{
    private static void Prefix(Container __instance)
    {
        var view = __instance.GetComponentInParent<ZNetView>();
        // Only containers whose network object carries the corpse marker are changed; every other
        // chest keeps its native setup.
        if (view == null || !view.IsValid()
            || !view.GetZDO().GetBool(HumanCorpseLoot.Marker, false))
        {
            return;
        }

        // Rooting at the corpse view makes the container save and sync through the remains instead
        // of its own child object.
        __instance.m_rootObjectOverride = view;
        __instance.m_name = PRIRONOR.Companions.Localization.Tr.Token("corpse_inventory");
        __instance.m_width = 8;
        __instance.m_height = 8;
        __instance.m_autoDestroyEmpty = false;
        __instance.m_checkGuardStone = false;
    }
}

/// <summary>
/// Transition the corpse from opened to closed.
///
/// The prefix/postfix pair catches the one edge where the container goes from in
/// use to not in use, and closes the corpse's loot there.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
internal static class CorpseContainerClosePatch
{
    private static void Prefix(Container __instance, out bool __state)
    {
        // This records the state before the call, so the postfix sees a real change from in use to
        // not in use and not a repeated false.
        __state = __instance.IsInUse();
    }

    private static void Postfix(Container __instance, bool inUse, bool __state)
    {
        // Closing happens only on that edge, so the body is burned once, when the looter leaves
        // it.
        if (__state && !inUse)
        {
            var loot = __instance.GetComponentInParent<HumanCorpseLoot>();
            loot?.CloseLoot();
        }
    }
}

/// <summary>
/// Authorize through the corpse, not Container's own access check.
///
/// The owner decides whether the remains are still live; the exact sender and
/// player id say which avatar asked, and it has to stand within six metres.
/// </summary>
[HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
internal static class CorpseContainerOpenPatch
{
    private static bool Prefix(Container __instance, long uid, long playerID)
    {
        var loot = __instance.GetComponentInParent<HumanCorpseLoot>();
        // Containers outside a corpse keep the native check; on a corpse the native open handler
        // runs only when AuthorizeOpen allows it.
        return loot == null || loot.AuthorizeOpen(uid, playerID);
    }
}

/// <summary>
/// Suppress generic Stack All on a corpse-owned container.
/// </summary>
[HarmonyPatch(typeof(Container), "StackAll")]
internal static class CorpseContainerStackPatch
{
    private static bool Prefix(Container __instance)
    {
        // Skipping the original on a corpse container keeps Stack All from adding items to the
        // body.
        return __instance.GetComponentInParent<HumanCorpseLoot>() == null;
    }
}

/// <summary>Replace the generic chest hover with the corpse's own.</summary>
[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
internal static class CorpseContainerHoverPatch
{
    private static bool Prefix(Container __instance, ref string __result)
    {
        var loot = __instance.GetComponentInParent<HumanCorpseLoot>();
        if (loot == null)
        {
            return true;
        }

        // The corpse builds the hover text from the container's name, and returns an empty string
        // once the corpse is closed.
        __result = loot.HoverText(__instance.m_name);
        return false;
    }
}
