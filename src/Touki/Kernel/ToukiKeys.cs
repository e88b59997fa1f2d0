/*
 * Per-frame input driver for the local player. It always ticks Touki regeneration, then, when no
 * chat, menu or focused UI holds the keyboard, handles the Forsaken Power key and the Step key.
 * Step defaults to F, which is also the game's own Forsaken Power button, so the Harmony prefix
 * turns down the "GP" button while Step is held. It also does so on the frame this class started
 * the power itself. PowerFrame carries that frame number from Update to the patch, and the power
 * is started through the Player method StartGuardianPower, looked up by reflection.
 */
using BepInEx.Configuration;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Input;
using PRIRONOR.Touki.Localization;
using PRIRONOR.Touki.Resources;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Touki.Kernel
{
    internal sealed class ToukiKeys : MonoBehaviour
    {
        internal static ConfigEntry<KeyCode> StepKey;
        internal static ConfigEntry<KeyCode> ForsakenPowerKey;
        /// <summary>
        /// −1 matches no real frame, so the patch does nothing until a power press is recorded.
        /// </summary>
        internal static int PowerFrame = -1;

        /// <summary>
        /// Null if no method of that name is found; Update checks for null before invoking.
        /// </summary>
        private static readonly MethodInfo StartGuardianPower =
            AccessTools.Method(typeof(Player), "StartGuardianPower");

        internal static void Bind(ConfigFile config)
        {
            StepKey = config.Bind("Controls", "StepKey", KeyCode.F,
                "Tōki Step. With powered Mk armor this key is its propulsion instead.");
            ForsakenPowerKey = config.Bind("Controls", "ForsakenPowerKey", KeyCode.Z,
                "Uses Valheim's Forsaken Power, which is on F by default (F is the Tōki Step). " +
                "None = leave the Power as it is.");
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            if (player != null && !player.IsDead())
            {
                // Regeneration runs even while menus or chat hold the input.
                ToukiState.TickRegeneration(player, Time.deltaTime);
            }

            if (player == null || player.IsDead() || !InputFree()) return;

            // Runs on every free-input frame for a living local player, before the awakened check.
            PRIRONOR.Touki.Step.StepController.ObserveGround(player);

            // While Step holds the Forsaken Power's own key the Power is switched off
            // and this key starts it instead.
            if (Pressed(ForsakenPowerKey) && ForsakenPowerKey.Value != StepKey.Value)
            {
                if (StartGuardianPower != null)
                {
                    // The frame is recorded before the call, so the patch blocks "GP" for this
                    // whole frame. Exceptions from the invoked method are logged, not thrown.
                    PowerFrame = Time.frameCount;
                    try { StartGuardianPower.Invoke(player, null); }
                    catch (System.Exception e) { Debug.LogWarning("MT.Touki: Forsaken Power: " + e.Message); }
                }
            }

            if (!ToukiState.IsAwakenedFor(player)) return;

            // The key does nothing here while StepKeyClaims reports it claimed.
            if (Pressed(StepKey) && !StepKeyClaims.IsClaimed())
            {
                if (!Progression.ToukiAbilityRules.CanUseStep(ToukiState.GetLevel(player)))
                {
                    player.Message(MessageHud.MessageType.Center,
                        Tr.Value("touki_step_requires_level"));
                    return;
                }
                PRIRONOR.Touki.Step.StepController.Execute(player);
            }
        }

        private static bool Pressed(ConfigEntry<KeyCode> key)
        {
            // True only on the frame the key goes down; a null entry or KeyCode.None never fires.
            return key != null && key.Value != KeyCode.None && Input.GetKeyDown(key.Value);
        }

        internal static bool StepHeld()
        {
            return StepKey != null && StepKey.Value != KeyCode.None && Input.GetKey(StepKey.Value);
        }

        private static bool InputFree()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() ||
                Minimap.IsOpen() || TextInput.IsVisible()) return false;
            // Without a foundation focus provider the input counts as free.
            return !MTFoundationPlugin.TryGetFocus(out var focus) || !focus.HasFocus;
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), typeof(string))]
    internal static class ToukiStepHidesGuardianPowerPatch
    {
        /// <summary>
        /// Other button names pass through unchanged. For "GP", returning false skips the original
        /// method and reports the button as not pressed.
        /// </summary>
        private static bool Prefix(string name, ref bool __result)
        {
            if (name != "GP") return true;
            bool powerPressing = ToukiKeys.PowerFrame == Time.frameCount;
            if (!powerPressing && !ToukiKeys.StepHeld()) return true;

            __result = false;
            return false;
        }
    }
}
