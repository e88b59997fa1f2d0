// Stand-in for Jotunn's InputManager: named buttons bound to keys, added to the game's input (ZInput.AddButton) so ZInput.GetButtonDown(name) reads them.
using System.Collections.Generic;
using Jotunn.Configs;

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
            ZInput.instance.AddButton(buttonConfig.Name, buttonConfig.Key);
        }
    }
}
