/*
 * Loads PNG textures embedded in PRIRONOR assemblies and caches them by id, ignoring case. On its
 * first miss, GetIcon indexes those assemblies, then looks the id up directly and under several
 * prefixed file names. A failed lookup is cached as null. Textures it decodes are tracked in
 * OwnedTextures, and sprites are tracked in Sprites. Clear destroys both and resets every table,
 * so the next GetIcon indexes the assemblies again.
 */
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Actions;
using System;
using System.Reflection;
using UnityEngine;
using StringComparer = System.StringComparer;

namespace PRIRONOR.Foundation.Public.Icons;

public static class IconService {
  /// <summary>
  /// A null value records a miss, so repeated lookups of an unknown id don't search the index
  /// again.
  /// </summary>
  private static readonly Dictionary<string, Texture2D> _cache = new(StringComparer.OrdinalIgnoreCase);
  private static readonly List<Assembly> _assemblies = new();
  /// <summary>
  /// Holds only textures decoded by LoadTextureFromStream; textures passed to Register are not
  /// added, so Clear doesn't destroy them.
  /// </summary>
  private static readonly HashSet<Texture2D> OwnedTextures = new();
  private static bool _initialized = false;
  /// <summary>
  /// Holds each sprite under both its icon asset id and every action id that uses it, so one sprite
  /// can sit under several keys.
  /// </summary>
  private static readonly Dictionary<string, Sprite> Sprites = new(StringComparer.OrdinalIgnoreCase);

  public static void PreloadActionIcons(System.Collections.Generic.IReadOnlyList<ActionDescriptor> descriptors) {
    if (GUIManager.IsHeadless() || descriptors == null)
      return;
    for (int index = 0; index < descriptors.Count; ++index) {
      ActionDescriptor descriptor = descriptors[index];
      Texture2D texture = GetIcon(descriptor.IconAssetId);
      if (texture == null) {
        Debug.LogWarning("PRIRONOR: missing action icon: " + descriptor.ActionId + " -> " + descriptor.IconAssetId);
        continue;
      }
      // Caching the texture under the action id too lets GetIcon(actionId) hit the cache directly.
      Register(descriptor.ActionId, texture);
      Sprite sprite;
      // Two actions with the same IconAssetId get one shared sprite, built on the first one seen.
      if (!Sprites.TryGetValue(descriptor.IconAssetId, out sprite)) {
        sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        Sprites[descriptor.IconAssetId] = sprite;
      }
      Sprites[descriptor.ActionId] = sprite;
    }
  }

  public static Sprite GetActionSprite(string actionId) {
    Sprite sprite;
    return string.IsNullOrEmpty(actionId) || !Sprites.TryGetValue(actionId, out sprite) ? null : sprite;
  }

  public static void RegisterSprite(string id, Sprite sprite) {
    if (!string.IsNullOrEmpty(id) && sprite != null)
      Sprites[id] = sprite;
  }

  public static void Clear() {
    // The atlases held there may be among the textures destroyed below.
    CommonUiIcons.Reset();
    // Shared sprites appear under several keys; without this set they would be destroyed more than
    // once.
    var destroyed = new HashSet<Sprite>();
    foreach (Sprite sprite in Sprites.Values) {
      if (sprite != null && destroyed.Add(sprite))
        UnityEngine.Object.Destroy(sprite);
    }
    Sprites.Clear();
    foreach (Texture2D texture in OwnedTextures) {
      if (texture != null)
        UnityEngine.Object.Destroy(texture);
    }
    OwnedTextures.Clear();
    _cache.Clear();
    _manifestIndex.Clear();
    _assemblies.Clear();
    // The next GetIcon registers the assemblies again and rebuilds the index from scratch.
    _initialized = false;
  }

  public static void RegisterAssembly(Assembly assembly) {
    // Each assembly is indexed once, however often it is registered.
    if (assembly == null || _assemblies.Contains(assembly))
      return;
    _assemblies.Add(assembly);
    IndexAssemblyResources(assembly);
  }

  public static void Register(string id, Texture2D texture) {
    if (string.IsNullOrEmpty(id) || texture == null)
      return;
    // Overwrites any earlier entry, including a cached null miss.
    _cache[id] = texture;
  }

  public static bool TryGetCachedIcon(string id, out Texture2D texture) {
    texture = null;
    // Returns true with a null texture when a miss has been cached for that id.
    return !string.IsNullOrEmpty(id) && _cache.TryGetValue(id, out texture);
  }

  public static Texture2D GetIcon(string id) {
    if (string.IsNullOrEmpty(id))
      return null;
    Texture2D tex;
    if (_cache.TryGetValue(id, out tex))
      return tex;

    InitAssemblies();

    ResourceEntry entry;
    // The index already holds base names, bare ids and unprefixed forms, so most ids are found
    // here.
    if (_manifestIndex.TryGetValue(id, out entry)) {
      Texture2D loaded = LoadTextureFromAssembly(entry.Assembly, entry.ResourceName);
      // A resource that fails to load is cached as null too.
      _cache[id] = loaded;
      return loaded;
    }

    string[] attempts = {
      "Icons/" + id + ".png",
      "Icons/tecnica_" + id + ".png",
      "Icons/hechizo_" + id + ".png",
      "Icons/util_" + id + ".png",
      "Icons/arma_" + id + ".png",
      id + ".png"
    };

    for (int i = 0; i < attempts.Length; i++) {
      if (_manifestIndex.TryGetValue(attempts[i], out entry)) {
        Texture2D loaded = LoadTextureFromAssembly(entry.Assembly, entry.ResourceName);
        _cache[id] = loaded;
        return loaded;
      }
    }

    // Stays cached even if an assembly indexed later contains the icon.
    _cache[id] = null;
    return null;
  }

  private static void InitAssemblies() {
    if (_initialized)
      return;
    _initialized = true;

    // Registered first so that, on a name clash, its resources win, because the index keeps the
    // first entry for each key.
    RegisterAssembly(typeof(IconService).Assembly);
    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
      string name = assembly.GetName().Name;
      if (name.StartsWith("PRIRONOR.", StringComparison.OrdinalIgnoreCase))
        RegisterAssembly(assembly);
    }

    // PRIRONOR assemblies loaded later are indexed when they load. This does not evict misses
    // already cached for them.
    AppDomain.CurrentDomain.AssemblyLoad += (sender, args) => {
      Assembly asm = args.LoadedAssembly;
      if (asm == null)
        return;
      string name = asm.GetName().Name;
      if (name.StartsWith("PRIRONOR.", StringComparison.OrdinalIgnoreCase))
        RegisterAssembly(asm);
    };
  }

  private struct ResourceEntry {
    public readonly Assembly Assembly;
    public readonly string ResourceName;

    public ResourceEntry(Assembly assembly, string resourceName) {
      Assembly = assembly;
      ResourceName = resourceName;
    }
  }

  private static readonly Dictionary<string, ResourceEntry> _manifestIndex = new(StringComparer.OrdinalIgnoreCase);

  private static void IndexAssemblyResources(Assembly asm) {
    try {
      foreach (string name in PRIRONOR.Embedded.EmbeddedResources.Names(asm)) {
        if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) {
          var entry = new ResourceEntry(asm, name);
          // The first assembly to add a key keeps it; later ones don't replace it.
          if (!_manifestIndex.ContainsKey(name))
            _manifestIndex[name] = entry;

          // Tries a forward slash first, then a backslash.
          int lastSlash = name.LastIndexOf('/');
          if (lastSlash < 0) {
            lastSlash = name.LastIndexOf('\\');
          }
          string baseFile = (lastSlash >= 0) ? name.Substring(lastSlash + 1) : name;
          if (!_manifestIndex.ContainsKey(baseFile))
            _manifestIndex[baseFile] = entry;

          // Skips a file named exactly ".png". For "Icons/arma_x.png" this adds "arma_x.png", then
          // "arma_x", then "x".
          if (baseFile.Length > 4) {
            string rawId = baseFile.Substring(0, baseFile.Length - 4);
            if (!_manifestIndex.ContainsKey(rawId))
              _manifestIndex[rawId] = entry;

            // Includes journal_, which GetIcon's attempts don't try; such icons are found through
            // the unprefixed key added here.
            string[] prefixes = { "tecnica_", "hechizo_", "util_", "arma_", "journal_" };
            for (int i = 0; i < prefixes.Length; i++) {
              if (rawId.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase)) {
                string unprefixed = rawId.Substring(prefixes[i].Length);
                if (!_manifestIndex.ContainsKey(unprefixed))
                  _manifestIndex[unprefixed] = entry;
              }
            }
          }
        }
      }
    }
    catch (Exception ex) {
      // Keys added before the failure stay in the index.
      UnityEngine.Debug.LogWarning("PRIRONOR: error indexing assembly resources: " + asm.FullName + " -> " + ex.Message);
    }
  }

  /// <summary>
  /// Any failure returns null, and GetIcon then caches it as a miss.
  /// </summary>
  private static Texture2D LoadTextureFromAssembly(Assembly asm, string resourceName) {
    try {
      using (Stream stream = PRIRONOR.Embedded.EmbeddedResources.Open(asm, resourceName)) {
        if (stream != null) {
          return LoadTextureFromStream(stream);
        }
      }
    }
    catch { }
    return null;
  }

  private static Texture2D LoadTextureFromStream(Stream stream) {
    using (var ms = new MemoryStream()) {
      stream.CopyTo(ms);
      byte[] bytes = ms.ToArray();

      // The 2x2 size is only a placeholder that LoadImage replaces with the image size.
      // HideAndDontSave keeps the texture out of the scene and out of automatic unloading, so it
      // must be destroyed explicitly.
      var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
      tex.wrapMode = TextureWrapMode.Clamp;
      tex.filterMode = FilterMode.Bilinear;

      // Looked up by reflection, trying the ImageConversionModule assembly before UnityEngine
      // itself.
      Type imageConversion =
        Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", throwOnError: false)
        ?? Type.GetType("UnityEngine.ImageConversion, UnityEngine", throwOnError: false);
      if (imageConversion != null) {
        var loadImage = imageConversion.GetMethod(
          "LoadImage",
          new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
        if (loadImage != null) {
          // The third argument marks the texture non-readable, dropping its CPU-side copy after
          // upload.
          object result = loadImage.Invoke(null, new object[] { tex, bytes, true });
          if ((bool)result) {
            OwnedTextures.Add(tex);
            return tex;
          }
        }
      }
      // Reached when the type or method is missing or decoding fails, so the unused texture
      // doesn't linger.
      UnityEngine.Object.Destroy(tex);
      return null;
    }
  }
}
