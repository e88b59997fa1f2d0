/*
 * Resolves journal icon ids to textures and draws them in IMGUI. JournalIcons decodes the
 * assembly's embedded journal PNGs in Load, adds a lazily built disc sprite, and destroys what it
 * created in Release. JournalIconRequests.Get looks an id up there, then in IconService's cache,
 * and on a miss queues it. Each Process call hands at most one queued id to IconService.GetIcon,
 * so a cold id reads as null until the icon service has cached it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Journal.UI {
internal static class JournalIconRequests {
    private const int Capacity = 1024;
    // Queued deduplicates pending ids; head/count keep the FIFO order Dictionary cannot give.
    // Past 1024 pending ids a request is dropped and retried on a later draw.
    private static readonly string[] Pending = new string[Capacity];
    private static readonly Dictionary<string, bool> Queued =
        new Dictionary<string, bool>(Capacity, StringComparer.Ordinal);
    /// <summary>
    /// Ring buffer state: _head is the oldest pending slot, _count the number queued, and slots
    /// wrap modulo Capacity.
    /// </summary>
    private static int _head, _count;

    internal static Texture2D Get(string id) {
        if (string.IsNullOrEmpty(id)) return null;
        Texture2D texture;
        if (JournalIcons.TryGet(id, out texture)) return texture;
        // Use the read-only accessor; fetching is left to Process.
        if (PRIRONOR.Foundation.Public.Icons.IconService.TryGetCachedIcon(id, out texture))
            return texture;
        // Queue cold ids for Process. The dedup key is the raw string, case included,
        // so ids never alias by case.
        if (_count < Capacity && !Queued.ContainsKey(id)) {
            // Tail slot: with _head 1020 and _count 10 the new id goes to (1020 + 10) % 1024 = 6.
            Pending[(_head + _count) % Capacity] = id;
            Queued.Add(id, true);
            _count++;
        }
        return null;
    }

    internal static void Process() {
        if (_count == 0) return;
        string id = Pending[_head];
        // Clearing the slot drops its reference, and removing the id from Queued lets Get queue it
        // again if it is still uncached later.
        Pending[_head] = null;
        _head = (_head + 1) % Capacity;
        _count--;
        Queued.Remove(id);
        IconService.GetIcon(id);
    }
}

internal static class JournalIcons {
    private static readonly Dictionary<string, Texture2D> Textures =
        new Dictionary<string, Texture2D>(StringComparer.Ordinal);
    private static readonly List<Texture2D> OwnedTextures = new List<Texture2D>();
    private static Texture2D _disc;

    internal static void Load() {
        // Skips when anything is loaded. Release empties Textures so the next call decodes again,
        // and a pass that loaded nothing repeats on every call.
        if (Textures.Count > 0) return;
        PRIRONOR.Foundation.Public.Icons.CommonUiIcons.Preload();
        var assembly = typeof(JournalIcons).Assembly;
        foreach (string name in ModuleResources.Names(assembly)) {
            if (!name.StartsWith("JournalIcons/journal_", StringComparison.Ordinal)
                || !name.EndsWith(".png", StringComparison.Ordinal)) continue;
            Texture2D texture = null;
            try {
                using (Stream input = ModuleResources.Open(assembly, name)) {
                    using (var memory = new MemoryStream()) {
                        input.CopyTo(memory);
                        // 2x2 is a placeholder size that LoadImage replaces with the PNG's own,
                        // and true marks the pixels non-readable after upload.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) {
                            hideFlags = HideFlags.HideAndDontSave };
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.filterMode = FilterMode.Bilinear;
                        if (!ImageConversion.LoadImage(texture, memory.ToArray(), true))
                            throw new InvalidDataException(name);
                        // Cuts the prefix and the 4-character extension:
                        // "JournalIcons/journal_talent_fire.png" yields "talent_fire", which is
                        // also filed below as "talent.fire".
                        string id = name.Substring("JournalIcons/journal_".Length,
                            name.Length - "JournalIcons/journal_".Length - 4);
                        Textures.Add(id, texture);
                        // Shipped `talent_<x>` icons are also filed under the `talent.<x>`
                        // spelling used by the pack manifests.
                        if (id.StartsWith("talent_", StringComparison.Ordinal)
                            && id != "talent_passives") {
                            Textures.Add("talent." + id.Substring("talent_".Length), texture);
                        }
                        OwnedTextures.Add(texture);
                    }
                }
            } catch (Exception exception) {
                // A failed decode or stream error destroys the partial texture and logs a warning,
                // and the loop moves on to the next resource.
                if (texture != null) UnityEngine.Object.Destroy(texture);
                Debug.LogWarning("MT.Journal: icon unavailable: " + name + ": " + exception.Message);
            }
        }
    }

    internal static bool TryGet(string id, out Texture2D texture) {
        return Textures.TryGetValue(id, out texture);
    }

    internal static void Draw(string id, Rect area) {
        if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(id)) return;
        Texture2D texture;
        if (!TryDraw(id, area) && Textures.TryGetValue("body", out texture))
            GUI.DrawTexture(area, texture, ScaleMode.ScaleToFit);
    }

    /// <summary>
    /// Returns true when a texture exists even outside Repaint, where nothing is drawn, so layout
    /// passes get the same answer. A miss queues no fetch, unlike JournalIconRequests.Get.
    /// </summary>
    internal static bool TryDraw(string id, Rect area) {
        if (string.IsNullOrEmpty(id)) return false;
        if (id == "common_backpack") {
            PRIRONOR.Foundation.Public.Icons.CommonUiIcons.Draw(area,
                PRIRONOR.Foundation.Public.Icons.CommonUiIcon.Backpack);
            return true;
        }
        Texture2D texture;
        if ((Textures.TryGetValue(id, out texture)
                || IconService.TryGetCachedIcon(id, out texture)) && texture != null) {
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(area, texture, ScaleMode.ScaleToFit);
            return true;
        }
        return false;
    }

    // Largest square icon inside a disc, inset by its rim.
    internal static Rect FitDiscIcon(Rect disc, float rim) {
        // A 100x80 disc with rim 5 gives span 70 and side 70 × 0.7071 ≈ 49.5. A rim past half the
        // short side clamps span to 0.
        float span = Mathf.Max(0f, Mathf.Min(disc.width, disc.height) - 2f * rim);
        float side = span * 0.70710677f; // axis-aligned square fully inside the circle
        return new Rect(disc.center.x - side * 0.5f, disc.center.y - side * 0.5f, side, side);
    }

    // Draw a soft-edged disc tinted with the given color.
    internal static void DrawDisc(Rect area, Color color) {
        if (Event.current.type != EventType.Repaint) return;
        if (_disc == null) {
            _disc = new Texture2D(64, 64, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.HideAndDontSave };
            _disc.wrapMode = TextureWrapMode.Clamp;
            _disc.filterMode = FilterMode.Bilinear;
            var p = new Color32[64 * 64];
            float radius = 31f; // inner edge: 32px half-width minus a 1px AA rim
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float dx = x + 0.5f - 32f, dy = y + 0.5f - 32f;
                    // Coverage is 31.5 minus the pixel centre's distance, clamped: 30.5 or closer
                    // is opaque, 31 gives alpha 127, and 31.5 or farther is clear.
                    float coverage = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    p[y * 64 + x] = new Color32(255, 255, 255,
                        (byte)(coverage * 255f));
                }
            _disc.SetPixels32(p);
            _disc.Apply(false, true);
            OwnedTextures.Add(_disc);
        }
        // Multiplying by the current GUI alpha lets an enclosing fade apply to the disc, and
        // restoring GUI.color keeps the tint off later draws.
        Color was = GUI.color;
        GUI.color = new Color(color.r, color.g, color.b, color.a * was.a);
        GUI.DrawTexture(area, _disc);
        GUI.color = was;
    }

    /// <summary>
    /// Destroys only textures created here, since IconService results never enter OwnedTextures.
    /// Nulling _disc makes DrawDisc rebuild it.
    /// </summary>
    internal static void Release() {
        _disc = null;
        foreach (Texture2D t in OwnedTextures)
            if (t != null) UnityEngine.Object.Destroy(t);
        OwnedTextures.Clear();
        Textures.Clear();
    }
}
}
