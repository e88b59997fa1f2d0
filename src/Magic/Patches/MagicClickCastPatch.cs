/*
 * Redirects the local player's attack button to spellcasting. The checks run in this order: a
 * support-button consumer swallows the attack, and a secondary attack cancels an active cast.
 * Levitating in flight turns a fresh press into a cast, and without magic focus the native attack
 * runs. Otherwise the school ranks of the selected spell and whether the player knows it go to
 * OnAttackPressed, and a handled press suppresses the native attack.
 */
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Learning;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class MagicClickCastPatch
    {
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Other characters and remote players attack natively.
            if (__instance is not Player player || player != Player.m_localPlayer) return true;
            MTMagicPlugin plugin = MTMagicPlugin.Current;
            if (plugin?.CastCtrl?.ConsumesSupportButton(player) == true) { __result = false; return false; }
            if (secondaryAttack)
            {
                // With no active cast, a secondary attack stays native.
                if (plugin?.CastCtrl is not { IsActive: true } controller) return true;
                controller.CancelCurrentCast(true);
                __result = false;
                return false;
            }

            if (plugin?.CastCtrl?.SelectedSpell?.Id == "levitar" && Execution.WorldParity.WorldParityMovement.InFlight(player))
            {
                // Only a frame where the button goes down casts, with both ranks at zero; every
                // other call is still swallowed while the player is in flight.
                if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"))
                    plugin.CastCtrl.OnAttackPressed(player, 0, 0, true);
                __result = false;
                return false;
            }
            if (!MagicActionProvider.HasMagicFocus(player)) return true;

            plugin?.ScrollSelector?.ValidateSelection();
            MagicSpellDefinition spell = plugin != null ? plugin.CastCtrl.SelectedSpell : null;
            if (spell == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.Tr.Get("magic_select_spell_first"));
                __result = false;
                return false;
            }
            int primary = plugin != null ? plugin.GetRank(player, spell.School) : 0;
            // A spell without a second school reuses the primary rank; for example, primary 3
            // gives secondary 3.
            int secondary = spell.SecondarySchool.HasValue && plugin != null
                ? plugin.GetRank(player, spell.SecondarySchool.Value) : primary;
            // If OnAttackPressed declines the press, the native attack goes ahead.
            if (plugin?.CastCtrl == null || !plugin.CastCtrl.OnAttackPressed(player, primary, secondary,
                    MagicSpellKnowledge.Knows(player, spell))) return true;
            __result = false;
            return false;
        }
    }
}
