/*
 * Loads named Unity asset bundles from the assembly's embedded resources and caches the result by
 * name, null included. Material takes a material from a bundle only when its shader is supported.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PRIRONOR.Embedded;
using UnityEngine;

namespace PRIRONOR.Visuals;

/// <summary>Embedded Unity asset bundle, loaded once and shared.</summary>
internal static class SharedVfxBundle
{
    private static readonly Dictionary<string, AssetBundle?> Bundles = new();

    internal static Material? Material(string name, string bundleName = "mt_ghost")
    {
        var bundle = Bundle(bundleName);
        var material = bundle != null ? bundle.LoadAsset<Material>(name) : null;
        // An unsupported shader yields null, so callers fall back to their own shader.
        return material != null && material.shader != null && material.shader.isSupported ? material : null;
    }

    private static AssetBundle? Bundle(string bundleName)
    {
        if (Bundles.TryGetValue(bundleName, out AssetBundle? cached)) return cached;
        // A bundle already loaded under this name is reused, because Unity refuses to load the
        // same bundle twice.
        foreach (var loaded in AssetBundle.GetAllLoadedAssetBundles())
            if (loaded != null && loaded.name == bundleName) return Bundles[bundleName] = loaded;
        var assembly = typeof(SharedVfxBundle).Assembly;
        foreach (string name in AnyResources.Names(assembly))
            if (name.EndsWith("." + bundleName))
                using (var stream = AnyResources.Open(assembly, name))
                using (var memory = new MemoryStream())
                {
                    if (stream == null) break;
                    stream.CopyTo(memory);
                    return Bundles[bundleName] = AssetBundle.LoadFromMemory(memory.ToArray());
                }
        // Misses are cached as well, so the resource scan runs once per bundle name.
        return Bundles[bundleName] = null;
    }
}
