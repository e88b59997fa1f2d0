using HarmonyLib;

namespace PRIRONOR.Magic.Casting;

// Mantiene visible la barra de maná del HUD del jugador local siempre que tenga maná máximo.
// Corre al final, después de que el juego haya decidido su visibilidad.
[HarmonyPriority(Priority.Last)]
[HarmonyPatch(typeof(global::Hud), "UpdateEitr")]
internal static class ManaBarAlwaysVisiblePatch
{
    static void Postfix(global::Hud __instance, Player player)
    {
        // Players with no maximum mana keep the game's own visibility choice.
        if (player == null || player != Player.m_localPlayer ||
            __instance.m_eitrAnimator == null || player.GetMaxEitr() <= 0f) return;
        __instance.m_eitrAnimator.SetBool("Visible", true);
    }
}
