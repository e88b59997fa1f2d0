/*
 * Deactivates parts of Valheim's Hud and remembers them so they can be switched back on. Hide
 * rebuilds its target list only when the Hud instance or the soloBarras flag changes, then
 * deactivates every active target on each call; Restore reactivates all targets and forgets both
 * the list and the instance.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Hud.Visual
{
    /// <summary>Hides Valheim's own resource bars and, unless only the bars are replaced, its hotkey bars.</summary>
    internal sealed class VanillaHudHider
    {
        /// <summary>
        /// Read by reflection; each field may hold a Component or a GameObject, and a missing or
        /// null one is skipped.
        /// </summary>
        private static readonly string[] Fields = { "m_healthPanel", "m_staminaBar2Root", "m_eitrBarRoot" };
        private readonly List<GameObject> _hidden = new List<GameObject>();
        private global::Hud _hud;
        private bool _lastSoloBarras;

        public void Hide(global::Hud hud, bool soloBarras)
        {
            if (hud == null)
            {
                return;
            }

            // Re-collect the targets after any hud instance or mode change.
            if (!ReferenceEquals(hud, _hud) || _lastSoloBarras != soloBarras)
            {
                Collect(hud, soloBarras);
            }

            for (var i = 0; i < _hidden.Count; i++)
            {
                var obj = _hidden[i];
                // Repeated on every call, so a target switched back on elsewhere is hidden again
                // at the next Hide.
                if (obj != null && obj.activeSelf)
                {
                    obj.SetActive(false);
                }
            }
        }

        public void Restore()
        {
            for (var i = 0; i < _hidden.Count; i++)
            {
                var obj = _hidden[i];
                if (obj != null)
                {
                    obj.SetActive(true);
                }
            }
            _hidden.Clear();
            // Clearing _hud makes the next Hide collect again, even for the same Hud.
            _hud = null;
        }

        private void Collect(global::Hud hud, bool soloBarras)
        {
            Restore();
            _hud = hud;
            _lastSoloBarras = soloBarras;

            for (var i = 0; i < Fields.Length; i++)
            {
                var value = AccessTools.Field(typeof(global::Hud), Fields[i])?.GetValue(hud);
                var obj = value is Component component ? component.gameObject : value as GameObject;
                if (obj != null && !_hidden.Contains(obj))
                {
                    _hidden.Add(obj);
                }
            }
            if (!soloBarras)
            {
                // With soloBarras false every HotkeyBar under the Hud, inactive ones included, is
                // hidden too; Contains keeps entries unique.
                foreach (var hotkeyBar in hud.GetComponentsInChildren<HotkeyBar>(true))
                {
                    if (!_hidden.Contains(hotkeyBar.gameObject))
                    {
                        _hidden.Add(hotkeyBar.gameObject);
                    }
                }
            }
        }
    }
}
