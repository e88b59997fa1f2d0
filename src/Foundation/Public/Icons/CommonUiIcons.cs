/*
 * Draws one of 36 icons cut from three atlases that Preload fetches through IconService. Reset
 * only drops the references, so Draw draws nothing until Preload runs again.
 */
namespace PRIRONOR.Foundation.Public.Icons;

using Jotunn.Managers;
using UnityEngine;

public static class CommonUiIcons
{
  private static Texture2D _atlas;
  private static Texture2D _services;
  private static Texture2D _weapons;

  public static void Preload() {
    if (_atlas == null && !GUIManager.IsHeadless())
      _atlas = IconService.GetIcon("ui_common_atlas");
    if (_services == null && !GUIManager.IsHeadless())
      _services = IconService.GetIcon("ui_services_atlas");
    if (_weapons == null && !GUIManager.IsHeadless())
      _weapons = IconService.GetIcon("ui_weapons_atlas");
  }

  internal static void Reset() {
    _atlas = null;
    _services = null;
    _weapons = null;
  }

  public static void Draw(Rect destination, CommonUiIcon icon) {
    if (Event.current.type != EventType.Repaint)
      return;
    int index = (int)icon;
    if (index < 0 || index >= 36)
      return;
    // Icons 0–11 come from the first atlas (3 rows), 12–27 from the services atlas (4 rows) and
    // 28–35 from the weapons atlas (2 rows), each four columns wide; the index is then made local
    // to its atlas.
    Texture2D atlas = index < 12 ? _atlas : index < 28 ? _services : _weapons;
    int rows = index < 12 ? 3 : index < 28 ? 4 : 2;
    if (index >= 28)
      index -= 28;
    else if (index >= 12)
      index -= 12;
    if (atlas == null)
      return;
    // UV origin is bottom-left, so rows are counted down from the top: icon 13 becomes local 1 in
    // a 4-row sheet, giving x 0.25, y (4-1-0)/4 = 0.75, size 0.25 by 0.25.
    Rect coordinates = new(index % 4 / 4f, (rows - 1 - index / 4) / (float)rows, 0.25f, 1f / rows);
    Color previousColor = GUI.color;
    // A disabled GUI draws at 45% of the current alpha, and the colour is put back afterwards.
    GUI.color = new Color(1f, 1f, 1f, previousColor.a * (GUI.enabled ? 1f : 0.45f));
    GUI.DrawTextureWithTexCoords(destination, atlas, coordinates, true);
    GUI.color = previousColor;
  }
}
