/*
 * Loads PNG icons from embedded resources into sprites cached by name. GuildIconAssetLifetime ties
 * each icon's retain and release to a GameObject. When the references return to zero, Release
 * destroys the sprite and its texture, and a later Load reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PRIRONOR.Guild.Models
{
    /// <summary>
    /// Loads bundled PNG icons for Guild pieces and items as shared,
    /// reference-counted sprites.
    /// </summary>
    internal static class GuildPieceIcons
    {
        private static readonly Dictionary<string, IconAsset> Icons =
            new Dictionary<string, IconAsset>(StringComparer.Ordinal);

        internal static Sprite Load(string name)
        {
            // A cache hit adds no reference; only Retain does.
            if (Icons.TryGetValue(name, out IconAsset cached)) return cached.Sprite;
            // Dedicated servers have no renderer and need no sprites.
            if (Jotunn.Managers.GUIManager.IsHeadless()) return null;
            using (Stream stream = ModuleResources.Open(typeof(GuildPieceIcons).Assembly, "Icons/" + name + ".png"))
            {
                if (stream == null) throw new InvalidDataException("Missing original Guild icon " + name);
                using (MemoryStream bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "MT_Guild_Icon_" + name };
                    if (!tex.LoadImage(bytes.ToArray(), false))
                    { UnityEngine.Object.Destroy(tex); throw new InvalidDataException("Invalid Guild icon " + name); }
                    // The sprite covers the whole texture with a centered pivot; the texture has
                    // no mipmaps.
                    Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f));
                    // Starts with no references, so the first Release on an icon that was never
                    // retained destroys it.
                    Icons.Add(name, new IconAsset { Sprite = sprite, Texture = tex });
                    return sprite;
                }
            }
        }

        internal static bool Retain(string name)
        {
            if (!Icons.TryGetValue(name, out IconAsset asset)) return false;
            asset.References++;
            return true;
        }

        internal static void Release(string name)
        {
            // At zero or below, the icon is removed from the cache and the sprite and its texture
            // are destroyed.
            if (!Icons.TryGetValue(name, out IconAsset asset) || --asset.References > 0) return;
            Icons.Remove(name);
            UnityEngine.Object.Destroy(asset.Sprite);
            UnityEngine.Object.Destroy(asset.Texture);
        }

        private sealed class IconAsset
        {
            internal Sprite Sprite;
            internal Texture2D Texture;
            internal int References;
        }
    }

    /// <summary>Ties custom icons to the lifetime of the owning object.</summary>
    internal sealed class GuildIconAssetLifetime : MonoBehaviour
    {
        /// <summary>
        /// Serialized so that instantiated copies keep the icon name and can retain it again in
        /// Awake.
        /// </summary>
        [SerializeField] private string _iconName;
        /// <summary>
        /// Not serialized, so every copy starts unretained and takes its own reference.
        /// </summary>
        [NonSerialized] private bool _retained;

        internal void Initialize(string name)
        {
            _iconName = name;
            Retain();
        }

        /// <summary>
        /// On copies the name is already set, so Awake retains. On a fresh AddComponent the name is
        /// still empty, and Initialize retains instead.
        /// </summary>
        private void Awake() { Retain(); }

        private void Retain()
        {
            // Retains only icons that are currently loaded. The flag keeps Awake and Initialize
            // from retaining twice.
            if (!_retained && !string.IsNullOrEmpty(_iconName)) _retained = GuildPieceIcons.Retain(_iconName);
        }

        private void OnDestroy()
        {
            // Each object releases only the reference it actually took, and only once.
            if (!_retained) return;
            _retained = false;
            GuildPieceIcons.Release(_iconName);
        }
    }
}
