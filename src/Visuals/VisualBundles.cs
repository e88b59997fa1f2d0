/*
 * Loads materials from asset bundles. It first uses a bundle the game already loaded, by name, and
 * otherwise reads the first embedded resource ending in "." plus the bundle name. Each result is
 * cached per name, including a miss, so a bundle is looked up once. Material rejects assets that
 * are missing or whose shader is unsupported. AirWarp and GhostMaterials call it for their
 * templates.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PRIRONOR.Embedded;
using UnityEngine;

namespace PRIRONOR.Visuals
{
    // Loads materials from asset bundles, reusing a bundle already loaded by
    // the game or reading it from the assembly's embedded resources.
    internal static class VisualBundles
    {
        /// <summary>
        /// A stored null marks a bundle that could not be found, so later calls return null without
        /// searching again.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Bundles =
            new Dictionary<string, AssetBundle>();

        // Null unless the material exists and its shader runs on this device.
        internal static Material Material(string name, string bundleName = "mt_ghost")
        {
            AssetBundle bundle = Bundle(bundleName);
            Material material = bundle != null ? bundle.LoadAsset<Material>(name) : null;
            if (material == null || material.shader == null || !material.shader.isSupported)
            {
                return null;
            }

            return material;
        }

        /// <summary>
        /// Checks the cache first, then loaded bundles by exact name, then embedded resources.
        /// </summary>
        private static AssetBundle Bundle(string bundleName)
        {
            if (Bundles.TryGetValue(bundleName, out AssetBundle cached))
            {
                return cached;
            }

            foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (loaded != null && loaded.name == bundleName)
                {
                    Bundles[bundleName] = loaded;
                    return loaded;
                }
            }

            Assembly assembly = typeof(VisualBundles).Assembly;
            foreach (string resource in EmbeddedResources.Names(assembly))
            {
                // Example: "Assets.mt_ghost" matches bundle "mt_ghost".
                if (!resource.EndsWith("." + bundleName))
                {
                    continue;
                }

                // Names yields stripped names, and Open resolves them back through its
                // stripped-name scan.
                using (Stream stream = EmbeddedResources.Open(assembly, resource))
                using (MemoryStream buffer = new MemoryStream())
                {
                    // An unreadable stream stops the search, and the bundle is cached as null.
                    if (stream == null)
                    {
                        break;
                    }

                    // LoadFromMemory takes a byte array, so the whole resource is copied into
                    // memory first.
                    stream.CopyTo(buffer);
                    AssetBundle bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
                    Bundles[bundleName] = bundle;
                    return bundle;
                }
            }

            // Caches the miss, so later calls neither rescan the resources nor read loaded bundles
            // again.
            Bundles[bundleName] = null;
            return null;
        }
    }
}
