// Stand-in for Jotunn's InputManager: named buttons bound to keys, read through the game's input, so that
// ZInput.GetButtonDown(name) / GetButton(name) / GetButtonUp(name) report the bound key.
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class InputManager
    {
        public static InputManager Instance { get; } = new InputManager();

        private readonly Dictionary<string, ButtonConfig> _buttons = new Dictionary<string, ButtonConfig>();

        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            if (buttonConfig == null || string.IsNullOrEmpty(buttonConfig.Name)) return;
            if (_buttons.ContainsKey(buttonConfig.Name)) { Logger.LogWarning("Button " + buttonConfig.Name + " was already added."); return; }
            _buttons[buttonConfig.Name] = buttonConfig;
        }

        /// <summary>Hooks ZInput's button reads (those the game has) so a mod's button name reads its key.</summary>
        internal static void Patch(Harmony harmony)
        {
            foreach (string method in new[] { "GetButtonDown", "GetButton", "GetButtonUp" })
            {
                var target = AccessTools.Method(typeof(ZInput), method, new[] { typeof(string) });
                if (target != null) harmony.Patch(target, prefix: new HarmonyMethod(typeof(InputManager), nameof(ButtonPrefix)));
            }
        }

        private static bool ButtonPrefix(string __0, ref bool __result, System.Reflection.MethodBase __originalMethod)
        {
            if (__0 == null || !Instance._buttons.TryGetValue(__0, out ButtonConfig button)) return true;
            switch (__originalMethod.Name)
            {
                case "GetButtonDown": __result = Input.GetKeyDown(button.Key); break;
                case "GetButtonUp": __result = Input.GetKeyUp(button.Key); break;
                default: __result = Input.GetKey(button.Key); break;
            }
            return false;
        }
    }
}
