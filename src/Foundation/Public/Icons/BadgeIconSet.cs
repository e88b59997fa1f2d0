using System;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Icons;

/// <summary>
/// A fixed list of sprites built from embedded icons. The set owns the sprites it
/// created and destroys them on Dispose.
/// </summary>
public sealed class BadgeIconSet : IDisposable {
  private readonly Sprite[] _sprites;

  /// <param name="ids">Icon ids, one per sprite, in the order they will be asked back.</param>
  public BadgeIconSet(string[] ids) {
    // The array is sized even when headless, so At stays in range and just returns null.
    _sprites = new Sprite[ids.Length];
    // Headless has no renderer: loading and wrapping textures is pure waste there.
    if (GUIManager.IsHeadless())
      return;
    for (int index = 0; index < ids.Length; index++) {
      Texture2D texture = IconService.GetIcon(ids[index]);
      // An id with no icon leaves a null slot, and the positions of the other sprites stay
      // unchanged.
      if (texture != null)
        _sprites[index] = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
  }

  /// <param name="index">Position in the ids array. Null when it was not loaded.</param>
  public Sprite At(int index) => index >= 0 && index < _sprites.Length ? _sprites[index] : null;

  /// <summary>
  /// The array stays at its full length, so At after Dispose returns null and does not throw.
  /// </summary>
  public void Dispose() {
    for (int index = 0; index < _sprites.Length; index++) {
      if (_sprites[index] != null)
        UnityEngine.Object.Destroy(_sprites[index]);
      _sprites[index] = null;
    }
  }
}
