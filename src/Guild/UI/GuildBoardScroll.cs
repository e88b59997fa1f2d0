using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    /// <summary>
    /// One vertical tray in the board's language: a rail and a grip sized to
    /// the view. One control ID serves the rail's click, drag and release.
    /// </summary>
    internal static class GuildBoardScroll
    {
        static int _dragControl;
        static float _grip;
        static readonly Color Brown = new Color(0.38f, 0.22f, 0.10f);
        static readonly Color Cream = new Color(0.85f, 0.72f, 0.45f);

        /// <summary>
        /// Clips to <paramref name="area"/> and offsets by the scroll position.
        /// The caller draws at content-local coordinates, then calls End.
        /// </summary>
        internal static Vector2 Begin(Rect area, Vector2 position, Rect content, float scale, bool cream = false)
        {
            // Scrollable distance; zero when the content fits, which disables the rail and pins
            // the offset at 0.
            float range = Mathf.Max(0f, content.height - area.height);
            int id = GUIUtility.GetControlID(0x11de7, FocusType.Passive, area);
            Event e = Event.current;

            // A bar with its grip on the area's edge, in the area's own tone.
            Rect rail = new Rect(area.xMax - 12 * scale, area.y, 12 * scale, area.height);
            // Grip length is the visible fraction of the rail, never under 28 px scaled. Example:
            // area 200, content 800 gives 200*200/800 = 50.
            float grip = Mathf.Clamp(area.height * area.height
                / Mathf.Max(area.height, content.height), 28 * scale, area.height);
            // At least 1 so the drag mapping below never divides by zero when the grip fills the
            // rail.
            float travel = Mathf.Max(1f, area.height - grip);
            // Clamped before gripY is derived so a stale position from the caller cannot push the
            // grip off the rail.
            position.y = Mathf.Clamp(position.y, 0f, range);
            float gripY = area.y + (range > 0f ? position.y / range * travel : 0f);

            if (range > 0f)
            {
                if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
                {
                    position.y += e.delta.y * 32f * scale;
                    e.Use();
                }
                // A page and the two ends from the keyboard while the pointer is over the area.
                if (e.type == EventType.KeyDown && area.Contains(e.mousePosition))
                {
                    if (e.keyCode == KeyCode.PageDown)
                    {
                        position.y += area.height * 0.85f; e.Use();
                    }
                    else if (e.keyCode == KeyCode.PageUp)
                    {
                        position.y -= area.height * 0.85f; e.Use();
                    }
                    else if (e.keyCode == KeyCode.Home)
                    {
                        position.y = 0f; e.Use();
                    }
                    else if (e.keyCode == KeyCode.End)
                    {
                        position.y = range; e.Use();
                    }
                }
                // A press off the grip centres the grip on the pointer; a press on it keeps the
                // offset where it was taken.
                if (e.type == EventType.MouseDown && e.button == 0 && rail.Contains(e.mousePosition))
                {
                    _dragControl = id;
                    GUIUtility.hotControl = id;
                    _grip = e.mousePosition.y >= gripY && e.mousePosition.y <= gripY + grip
                        ? e.mousePosition.y - gripY
                        : grip / 2f;
                }
                // MouseDown is included so a click on the bare rail jumps there in the same event.
                if (_dragControl == id && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown))
                {
                    position.y = (e.mousePosition.y - area.y - _grip) / travel * range;
                    e.Use();
                }
                // rawType is used because a release outside the area still has to end the drag.
                if (_dragControl == id && e.rawType == EventType.MouseUp)
                {
                    _dragControl = 0; GUIUtility.hotControl = 0;
                }
                position.y = Mathf.Clamp(position.y, 0f, range);

                if (e.type == EventType.Repaint)
                {
                    Color palm = cream ? Cream : Brown;
                    ParchmentUi.Fill(new Rect(rail.center.x - scale, rail.y, 2f * scale, rail.height),
                        palm * new Color(1f, 1f, 1f, 0.3f));
                    // The grip is drawn from the position after input, not from gripY, so it
                    // matches this frame's scroll.
                    ParchmentUi.Box(new Rect(rail.x + 2f * scale, area.y + position.y / range * travel, 8f * scale, grip),
                        palm, palm, scale, 2f * scale);
                }
            }
            else position.y = 0f;

            GUI.BeginGroup(area);
            // The inner group is at least the area's height so short content still fills the clip.
            GUI.BeginGroup(new Rect(0f, -position.y, content.width, Mathf.Max(content.height, area.height)));
            return position;
        }

        internal static void End()
        {
            GUI.EndGroup();
            GUI.EndGroup();
        }

        /// <summary>Releases the rail a drag took with it, if any.</summary>
        internal static void Release()
        {
            // The hot control is only cleared while this tray still owns it, so another control's
            // capture is left alone.
            if (_dragControl != 0 && GUIUtility.hotControl == _dragControl)
            {
                GUIUtility.hotControl = 0;
            }
            _dragControl = 0;
        }
    }
}
