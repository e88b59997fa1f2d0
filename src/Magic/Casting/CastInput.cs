/*
 * Reads the mouse, keyboard and gamepad state that casting needs, through one shared instance. All
 * of it is gated on window focus and on no console, menu, inventory, text box, map, chat or shared
 * UI panel holding input.
 */
using System;
using UnityEngine;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;

namespace PRIRONOR.Magic.Casting
{
    /// Runtime input adapter for casting.
    internal sealed class CastInput : ICastInput
    {
        private const KeyCode SupportButton = KeyCode.Mouse2;
        internal static readonly CastInput Instance = new CastInput();
        private CastInput() { }
        internal static bool IsAllowed() => Application.isFocused && !Console.IsVisible()
            && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible()
            && !Minimap.IsOpen() && (Chat.instance == null || !Chat.instance.HasFocus())
            && (!MTFoundationPlugin.TryGetFocus(out var ui) || !ui.HasFocus);
        public bool Allowed => IsAllowed();
        /// <summary>
        /// With support input, attack is read only from the middle mouse button. Otherwise the
        /// Attack and JoyAttack buttons are read.
        /// </summary>
        public bool AttackHeld(bool supportInput) => !supportInput
            ? ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") : UnityEngine.Input.GetKey(SupportButton);
        /// <summary>
        /// Secondary attack is ignored while support input is on and the middle button is held, so
        /// pressing both does not count. Block and right mouse always count.
        /// </summary>
        public bool AnticlickHeld(bool supportInput)
            => (ZInput.GetButton("SecondaryAttack") && !(supportInput && UnityEngine.Input.GetKey(SupportButton)))
            || ZInput.GetButton("JoySecondaryAttack") || ZInput.GetButton("Block")
            || ZInput.GetButton("JoyBlock") || ZInput.GetMouseButton(1);
        /// <summary>
        /// KeyCode.None never reports as held.
        /// </summary>
        public bool KeyHeld(KeyCode key) => key != KeyCode.None && UnityEngine.Input.GetKey(key);
        public bool SupportHeld => UnityEngine.Input.GetKey(SupportButton);
        public bool SupportPressed => UnityEngine.Input.GetKeyDown(SupportButton);
    }
}
