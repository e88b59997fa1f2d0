/*
 * Loads image resources from the plugin assembly and turns them into textures and sprites. Each is
 * cached by path or name for later calls. On a headless server no textures are made and null is
 * returned.
 */
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Teleport.UI;

/// <summary>Loads bundled art; textures are cached and skipped on a headless server.</summary>
internal static class TeleportArt
{
    private static readonly Dictionary<string, Texture2D> Textures = new();
    private static readonly Dictionary<string, Sprite> Sprites = new();

    /// <summary>
    /// Returns the raw resource bytes, or null when the resource doesn't exist. This call does no
    /// caching.
    /// </summary>
    internal static byte[] Bytes(string path)
    {
        using var source = ModuleResources.Open(typeof(TeleportArt).Assembly, path);
        if (source == null) return null;
        using var data = new MemoryStream();
        source.CopyTo(data);
        return data.ToArray();
    }

    /// <summary>
    /// Only successful decodes are cached, so a missing or undecodable image returns null and is
    /// looked up again on the next call.
    /// </summary>
    internal static Texture2D Load(string path)
    {
        if (GUIManager.IsHeadless()) return null;
        if (Textures.TryGetValue(path, out var cached)) return cached;
        using var source = ModuleResources.Open(typeof(TeleportArt).Assembly, path);
        if (source == null) return null;
        using var data = new MemoryStream();
        source.CopyTo(data);
        // The 2 by 2 size is only a placeholder. LoadImage resizes the texture to the decoded
        // image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(data.ToArray()))
        {
            Object.Destroy(texture);
            return null;
        }
        Textures.Add(path, texture);
        return texture;
    }

    /// <summary>
    /// Loads Icons/name.png and wraps the whole texture in a sprite with a centred pivot. When the
    /// texture can't be loaded it returns null, and that result is not cached.
    /// </summary>
    internal static Sprite Sprite(string name)
    {
        if (Sprites.TryGetValue(name, out var sprite)) return sprite;
        var texture = Load("Icons/" + name + ".png");
        if (texture == null) return null;
        sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        Sprites.Add(name, sprite);
        return sprite;
    }
}
