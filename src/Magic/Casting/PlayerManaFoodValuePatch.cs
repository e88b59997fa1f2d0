using HarmonyLib;
using PRIRONOR.Magic.Meditation;

namespace PRIRONOR.Magic.Casting;

// Suma el maná base del jugador local al eitr que da la comida.
[HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
internal static class PlayerManaFoodValuePatch
{
    static void Postfix(Player __instance, ref float eitr)
    {
        // Only the local player's total is changed; other players' food values are left as
        // computed.
        if (__instance != Player.m_localPlayer) return;
        var plugin = Kernel.MTMagicPlugin.Current;
        if (plugin == null) return;
        eitr += plugin.BaseMana(__instance);
        // Calma multiplica todo el maná, base incluida.
        eitr *= 1f + SE_CalmMind.ManaBonus(__instance);
    }
}
