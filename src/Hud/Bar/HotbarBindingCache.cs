using PRIRONOR.Hud.Kernel;
using TMPro;
using UnityEngine;

namespace PRIRONOR.Hud.Bar
{
    /// <summary>Binding labels of Valheim's HotkeyBar + «with Alt» swap by configurable preference (SkillsWithAlt, default false: skills 1-8 and Alt+items).</summary>
    internal sealed class HotbarBindingCache : MonoBehaviour
    {
        private const int SlotCount = 8;

        // Numbers
        private static readonly string[] NumberLabels =
        {
            "1", "2", "3", "4", "5", "6", "7", "8"
        };

        // Alt+digit form (reversed mapping); the configured swap picks the pair.
        private static readonly string[] AltLabels =
        {
            "<size=75%>Alt + 1</size>", "<size=75%>Alt + 2</size>", "<size=75%>Alt + 3</size>",
            "<size=75%>Alt + 4</size>", "<size=75%>Alt + 5</size>", "<size=75%>Alt + 6</size>",
            "<size=75%>Alt + 7</size>", "<size=75%>Alt + 8</size>"
        };

        private HotkeyBar _bar;
        private readonly TMP_Text[] _bindings = new TMP_Text[SlotCount];
        private bool _bindingsReady;
        private readonly bool[] _hasActions = new bool[SlotCount];
        private PRIRONOR.Foundation.Public.Actions.IActionRegistry _actions;
        private HotkeyBar _primary;

        internal void Initialize(HotkeyBar bar)
        {
            _bar = bar;
            _bindingsReady = false;
            CacheBindings();
        }

        private void LateUpdate()
        {
            if (_bar == null) return;
            // Only the HUD's own hotkey bar gets relabelled.
            if (!IsPrimaryBar()) return;

            // Gamepad labels are left as the game sets them.
            if (!_bindingsReady || ZInput.IsGamepadActive()) return;

            if (_actions == null)
                Foundation.Kernel.MTFoundationPlugin.TryGetActions(out _actions);
            if (_actions == null) return;

            var playerArmed = HotbarInputHelper.IsPlayerArmed(Player.m_localPlayer);
            var swapped = MTHudPlugin.SkillsWithAlt != null && MTHudPlugin.SkillsWithAlt.Value;
            var loadoutId = _actions.Packs.ActiveLoadoutId;
            var packIndex = _actions.Packs.GetActivePackIndex(loadoutId);

            for (var i = 0; i < SlotCount; i++)
            {
                // Armed player and a stored skill in the slot
                _hasActions[i] = playerArmed && _actions.Packs.TryGetSlotState(loadoutId, packIndex, i, out var info) && !info.IsEmpty;
            }

            for (var i = 0; i < SlotCount; i++)
            {
                var binding = _bindings[i];
                if (binding == null) continue;

                // Not swapped: 1-8 belong to skills (when armed); items move to Alt+digit.
                var desired = _hasActions[i] && !swapped ? AltLabels[i] : NumberLabels[i];

                // Rewrite ONLY on change: assigning .text rebuilds the TMP mesh every frame.
                if (binding.text != desired)
                    binding.text = desired;

                // Keep the label single-line and unclipped.
                if (binding.textWrappingMode != TextWrappingModes.NoWrap)
                    binding.textWrappingMode = TextWrappingModes.NoWrap;
                if (binding.overflowMode != TextOverflowModes.Overflow)
                    binding.overflowMode = TextOverflowModes.Overflow;
            }
        }

        private bool IsPrimaryBar()
        {
            if (global::Hud.instance == null) return false;
            // Cached on first use; the first HotkeyBar under the hud, inactive ones included,
            // counts as primary.
            if (_primary == null)
                _primary = global::Hud.instance.GetComponentInChildren<HotkeyBar>(true);
            return ReferenceEquals(_primary, _bar);
        }

        private void OnTransformChildrenChanged()
        {
            // Valheim rebuilds the icon panel (equip/unequip) destroying the cached slots.
            _bindingsReady = false;
            // Bindings are re-found immediately so the next LateUpdate uses the rebuilt slots.
            CacheBindings();
        }

        internal TMP_Text BindingAt(int index) => index >= 0 && index < SlotCount ? _bindings[index] : null;

        private void CacheBindings()
        {
            if (_bar == null) return;
            for (var i = 0; i < SlotCount; i++) _bindings[i] = null;
            var panel = _bar.transform;
            var found = 0;
            // Slots are taken in child order, skipping children without a "binding" text, and at
            // most eight are kept.
            for (var i = 0; i < panel.childCount && found < SlotCount; i++)
            {
                var bindingTr = panel.GetChild(i).Find("binding");
                var text = bindingTr != null ? bindingTr.GetComponent<TMP_Text>() : null;
                if (text != null) _bindings[found++] = text;
            }
            // Zero found blocks LateUpdate until the panel changes again.
            _bindingsReady = found > 0;
        }
    }
}
