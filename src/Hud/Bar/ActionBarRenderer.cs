/*
 * Draws an eight-slot action bar with Unity's immediate-mode GUI, centred near the bottom of the
 * screen. Draw reads each slot from the HudBarSession and stacks, in order, frame, background,
 * icon or text, cast-mode badge, cooldown shade and key label. It remembers which filled slot the
 * mouse is over and shows that slot's action id in a tooltip after the loop. The three 1x1 colour
 * textures are static, built on the first Draw and shared by every instance.
 */
using System;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Hud.Bar
{
    public sealed class ActionBarRenderer
    {
        private readonly HudBarSession _session;
        private readonly Func<bool> _skillsWithAltQuery;

        // Etiquetas por defecto; las de "Alt" se usan cuando la configuración
        // intercambia las teclas.
        private static readonly string[] SlotNumbers    = { "1","2","3","4","5","6","7","8" };
        /// <summary>
        /// Both arrays are indexed by slot 0-7, so each must keep exactly eight entries to match
        /// the loop in Draw.
        /// </summary>
        private static readonly string[] AltSlotNumbers = { "Alt+1","Alt+2","Alt+3","Alt+4","Alt+5","Alt+6","Alt+7","Alt+8" };
        
        /// <summary>
        /// InitTextures tests only _slotBg, so all three textures are created together, once.
        /// </summary>
        private static Texture2D _slotBg;
        private static Texture2D _slotBorder;
        private static Texture2D _cdOverlay;

        public ActionBarRenderer(HudBarSession session, Func<bool> skillsWithAltQuery)
        {
            _session = session ?? throw new ArgumentNullException("session");
            // A null query is replaced by one returning false, which keeps the plain digit labels.
            _skillsWithAltQuery = skillsWithAltQuery ?? new Func<bool>(() => false);
        }

        private static void InitTextures()
        {
            if (_slotBg != null) return;
            _slotBg = new Texture2D(1, 1); _slotBg.SetPixel(0, 0, new Color(0.86f, 0.76f, 0.58f, 0.95f)); _slotBg.Apply();
            _slotBorder = new Texture2D(1, 1); _slotBorder.SetPixel(0, 0, new Color(0.24f, 0.15f, 0.08f, 0.95f)); _slotBorder.Apply();
            _cdOverlay = new Texture2D(1, 1); _cdOverlay.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.65f)); _cdOverlay.Apply();
        }

        public void Draw()
        {
            if (!_session.HasActiveLease) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;

            InitTextures();
            var swapped = _skillsWithAltQuery();

            var size = 52f;
            var spacing = 6f;
            // Example: 8 slots of 52 plus 7 gaps of 6 give 458 px; on a 1920x1080 screen startX is
            // (1920-458)/2 = 731 and startY is 1080-52-88 = 940.
            var totalW = 8 * size + 7 * spacing;
            var startX = (Screen.width - totalW) * 0.5f;
            var startY = Screen.height - size - 88f;

            string hoverId = null;
            // Without a current GUI event the mouse is taken as (0,0), the top-left corner, far
            // from the bar, so no tooltip shows.
            Vector2 mouse = Event.current != null ? Event.current.mousePosition : Vector2.zero;

            for (var i = 0; i < 8; i++)
            {
                var rect = new Rect(startX + i * (size + spacing), startY, size, size);

                // Draw bounding slot frame
                GUI.color = Color.white;
                GUI.DrawTexture(rect, _slotBorder);
                var inner = new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4);
                // The border fills the whole 52x52 rect and the background covers it inset by 2
                // px, leaving a 2 px frame; the 48x48 inner rect is reused for placeholder text
                // and the cooldown shade.
                GUI.DrawTexture(inner, _slotBg);

                // Empty or unreadable slots still get their frame and key label, but no icon,
                // badge, cooldown or hover.
                if (_session.TryGetSlot(i, out var slot) && !slot.IsEmpty)
                {
                    // Draw action icon
                    var icon = IconService.GetIcon(slot.ActionId);
                    if (icon != null)
                    {
                        var iconRect = new Rect(rect.x + 3, rect.y + 3, rect.width - 6, rect.height - 6);
                        // Unavailable actions are tinted grey at 60% alpha; GUI.color is reset
                        // right after so the tint does not reach later draws.
                        GUI.color = slot.IsAvailable ? Color.white : new Color(0.4f, 0.4f, 0.4f, 0.6f);
                        GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit);
                        GUI.color = Color.white;
                    }
                    else
                    {
                        // Ancla placeholder: texto recortado visualmente al slot 52x52.
                        var style = new GUIStyle(GUI.skin.label)
                        {
                            alignment = TextAnchor.MiddleCenter,
                            fontSize  = 10,
                            wordWrap  = true
                        };
                        style.normal.textColor = slot.IsAvailable ? new Color(0.18f, 0.12f, 0.06f) : Color.gray;
                        GUI.Label(inner, slot.ActionId, style);
                    }

                    // Draw cast-mode indicator overlay at bottom-left corner
                    var modeIconId = CastModeIcons.GetModeIconId(slot.ActionId, ActionCastKind.Instant);
                    var modeTex = IconService.GetIcon(modeIconId);
                    if (modeTex != null)
                    {
                        var miRect = new Rect(rect.x + 3, rect.yMax - 17, 14, 14);
                        GUI.DrawTexture(miRect, modeTex, ScaleMode.ScaleToFit);
                    }

                    // Draw cooldown/charge countdown overlay
                    if (slot.CooldownRemaining > 0.05f)
                    {
                        // Times under 0.05 s are skipped because the one-decimal format would
                        // round them to 0.0.
                        GUI.DrawTexture(inner, _cdOverlay);
                        var cdStyle = new GUIStyle(GUI.skin.label)
                        {
                            alignment = TextAnchor.MiddleCenter,
                            fontSize  = 14,
                            fontStyle = FontStyle.Bold
                        };
                        cdStyle.normal.textColor = Color.yellow;
                        // Ten seconds or more show whole seconds (12.3 gives 12), shorter times
                        // one decimal (3.46 gives 3.5).
                        string cdText = slot.CooldownRemaining >= 10f
                            ? slot.CooldownRemaining.ToString("0")
                            : slot.CooldownRemaining.ToString("0.0");
                        GUI.Label(inner, cdText, cdStyle);
                    }

                    // Hover check
                    if (rect.Contains(mouse)) hoverId = slot.ActionId;
                }

                // ---- Marca de tecla numérica ----
                // Esquina superior izquierda, dentro del cuadro del slot.
                string n = swapped ? AltSlotNumbers[i] : SlotNumbers[i];
                // Drawn last in each slot, the key label stays on top of the icon and the cooldown
                // shade.
                var labelRect = new Rect(rect.x + 3f, rect.y + 2f, 34f, 14f);
                var labelStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize  = 10,
                    fontStyle = FontStyle.Bold
                };
                labelStyle.normal.textColor = new Color(0.18f, 0.12f, 0.06f, 1f);
                GUI.Label(labelRect, n, labelStyle);
            }

            // Floating Tooltip
            if (!string.IsNullOrEmpty(hoverId))
            {
                var tooltipStyle = new GUIStyle(GUI.skin.box) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
                tooltipStyle.normal.textColor = Color.white;
                float tw = 140f; float th = 24f;
                // Slots are 6 px apart and never overlap, so at most one slot sets hoverId; the
                // 140x24 box is centred on the mouse and sits 8 px above it.
                GUI.Box(new Rect(mouse.x - tw * 0.5f, mouse.y - th - 8f, tw, th), hoverId, tooltipStyle);
            }
        }
    }
}
