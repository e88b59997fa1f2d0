using HarmonyLib;
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Progression;

[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class SwordPlayerDeathPatch
{
    /// <summary>
    /// Only the local character's death resets the session; other players dying on this client
    /// leave it untouched.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Clear();
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class SwordLocalPlayerSpawnPatch
{
    /// <summary>
    /// Binds only the local character, so remote players spawning never replace the session owner.
    /// </summary>
    private static void Postfix(Player __instance)
    { if (__instance != null && __instance == Player.m_localPlayer) PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Bind(__instance); }
}

// Account/profile switches destroy the authoritative character even when the
// local alias remains non-null during teardown. Clear before that alias can
// survive so a new save never reuses stale mastery.
[HarmonyPatch(typeof(Player), "OnDestroy")]
internal static class SwordCharacterDestroyedPatch
{
    private static void Prefix(Player __instance)
    {
        var plugin = PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current;
        if (plugin?.Session?.Player == __instance) plugin.Clear();
    }
}

[HarmonyPatch(typeof(Game), "OnDestroy")]
internal static class SwordWorldDestroyedPatch
{
    /// <summary>
    /// World teardown clears state so the next world or character starts from freshly loaded data.
    /// </summary>
    private static void Prefix() { PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Clear(); }
}

[HarmonyPatch(typeof(Game), "Shutdown")]
internal static class SwordWorldExitPatch
{
    /// <summary>
    /// Shutdown also clears, covering exits that do not destroy the game object first.
    /// </summary>
    private static void Prefix() { PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Clear(); }
}
