/*
 * Shows, below the crosshair, what the local player's utility spell will cost and how long its
 * mana lasts; for the fertility spell it also draws a ground circle at the aim point. Refresh runs
 * on a .2 s repeat. It chooses the spell, computes cost, upkeep budget and duration, and caches
 * the label. OnGUI only draws that cached label. A headless instance disables itself in Awake and
 * creates nothing.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using UnityEngine;
namespace PRIRONOR.Magic.UI
{
    /// <summary>Shows what a utility spell will cost and do at the current aim point.</summary>
    internal sealed class UtilitySpellPreview : MonoBehaviour
    {
        private GUIStyle _style; private GUIContent _label; private LineRenderer _area; private string _previous; private MagicSpellDefinition _shown;

        private void Awake()
        {
            if (ElementalVfxRpc.Headless) { enabled = false; return; }
            _style = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 13, font = MtFonts.Text() };
            _style.normal.textColor = new Color(1f, .94f, .8f);
            GameObject go = new GameObject("MT_UtilityTargetPreview"); go.transform.SetParent(transform, false);
            _area = go.AddComponent<LineRenderer>(); _area.positionCount = 48; _area.loop = true;
            _area.widthMultiplier = .035f; _area.sharedMaterial = MagicMaterials.Particles(false, Texture2D.whiteTexture, -1);
            _area.startColor = _area.endColor = new Color(.5f, .8f, .4f, .75f); _area.enabled = false;
            // The label is recomputed every .2 s, starting .1 s after Awake, rather than on every
            // frame.
            InvokeRepeating(nameof(Refresh), .1f, .2f);
        }

        private bool Visible(Player player)
        {
            // Unlike the aim indicator, this also requires the player to hold a magic focus.
            return player != null && !player.IsDead() && !player.IsTeleporting() && global::Hud.instance != null &&
                global::Hud.instance.IsVisible() && !global::Hud.IsUserHidden() && !Menu.IsVisible() && !InventoryGui.IsVisible() &&
                !Minimap.IsOpen() && !Console.IsVisible() && !TextInput.IsVisible() &&
                MagicActionProvider.HasMagicFocus(player);
        }

        private void Refresh()
        {
            Player player = Player.m_localPlayer;
            // A spell waiting for confirmation takes priority, then the active spell, then the
            // selected one.
            _shown = MTMagicPlugin.Current?.CastCtrl?.PendingUtilitySpell ?? MTMagicPlugin.Current?.CastCtrl?.State.ActiveSpell ?? MTMagicPlugin.Current?.CastCtrl?.SelectedSpell;
            if (!Visible(player) || _shown == null || !UtilitySpellRules.IsSelectedSpell(_shown.Id) || IsFairy(_shown.Id))
            {
                _label = null; _previous = null; if (_area != null) _area.enabled = false; return;
            }
            float field = _shown.ManaCost; string detail = string.Empty;
            if (_shown.Id == "fertilidad")
            {
                // A negative field from PrepareCost means no valid target; it hides the circle and
                // turns the detail into the no-target text.
                field = FertilitySpell.PrepareCost(player, _shown, MagicProgressionRuntime.GetRank(player, _shown.School));
                FertilitySpell.TryGetPreview(out int count, out bool animalCare, out bool breeding, out float fuel);
                detail = field < 0f ? Tr.Get("utility_no_target") : Tr.Format(breeding ? "utility_breeding" : animalCare ? "utility_animal_care" : "utility_crop_count", count);
                // The circle has a 4 m radius around the aim point taken at up to 12 m.
                Vector3 target = MagicFx.AimPoint(player, 12f); _area.enabled = field >= 0f;
                for (int i = 0; i < 48; i++)
                {
                    float angle = i * Mathf.PI * 2 / 48; Vector3 point = target + new Vector3(Mathf.Cos(angle) * 4, 0, Mathf.Sin(angle) * 4);
                    // Each vertex is dropped to ground height plus .08, so the loop follows the
                    // terrain.
                    point.y = MagicFx.GroundY(point) + .08f; _area.SetPosition(i, point);
                }
            }
            else _area.enabled = false;
            float cost = CastFocus.ManaCost(player, _shown, Mathf.Max(0f, field));
            // Upkeep is scaled by cost per unit of field, with field at least 1; upkeep .5, cost
            // 20 and field 10 give a budget of 1.
            float budget = UtilitySpellRules.Upkeep(_shown.Id) * cost / Mathf.Max(1f, field); float remaining, capacity;
            string suffix;
            // An active session replaces the estimate with its own capacity, and a remaining time
            // over 100000 is shown as lasting until cancelled.
            if (UtilitySpellSession.Snapshot(player, _shown.Id, out remaining, out capacity)) { budget = capacity; suffix = Tr.Format("utility_active", budget.ToString("0.##", CultureInfo.CurrentCulture), remaining > 100000 ? Tr.Get("utility_until_cancel") : remaining.ToString("0", CultureInfo.CurrentCulture) + " s"); }
            else if (budget > 0)
            {
                // Duration is the mana left after paying the cost, divided by the budget; 50 mana,
                // cost 20 and budget 1 give 30 s, then capped by the spell's own Duration if it
                // has one.
                float available = MTMagicPlugin.Current.CastCtrl.Mana.CurrentMana; float duration = Mathf.Max(0f, (available - cost) / budget);
                if (_shown.Duration > 0) duration = Mathf.Min(duration, _shown.Duration);
                suffix = Tr.Format("utility_budget", cost.ToString("0.##", CultureInfo.CurrentCulture), budget.ToString("0.##", CultureInfo.CurrentCulture), duration.ToString("0", CultureInfo.CurrentCulture));
            }
            else suffix = Tr.Format("utility_entry", cost.ToString("0.##", CultureInfo.CurrentCulture));
            // While confirmation is pending, that notice replaces any cost text.
            if (MTMagicPlugin.Current.CastCtrl.PendingUtilitySpell != null) suffix = Tr.Get("utility_waiting_confirmation");
            if (detail.Length > 0) suffix += " · " + detail;
            // A new GUIContent is made only when the text changes.
            if (suffix != _previous) { _previous = suffix; _label = new GUIContent(suffix); }
        }

        private static bool IsFairy(string id) { return id == "antorcha_viva" || id == "hada_sanadora"; }

        private void OnGUI()
        {
            useGUILayout = false;
            if (Event.current.type != EventType.Repaint || _label == null || !Visible(Player.m_localPlayer)) return;
            float scale = Mathf.Clamp(Screen.height / 1080f, .7f, 2f); _style.fontSize = Mathf.RoundToInt(13f * scale);
            GUI.Label(new Rect(Screen.width * .5f - 250f * scale, Screen.height * .5f + 128f * scale, 500f * scale, 22f * scale), _label, _style);
        }

        private void OnDisable() { CancelInvoke(); if (_area != null) _area.enabled = false; }
        /// <summary>
        /// A null _style means Awake never got past the headless check, so nothing is scheduled.
        /// CancelInvoke keeps the first OnEnable, which follows Awake, from doubling the repeat
        /// Awake already started.
        /// </summary>
        private void OnEnable() { if (_style != null) { CancelInvoke(); InvokeRepeating(nameof(Refresh), .1f, .2f); } }
    }
}
