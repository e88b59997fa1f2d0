using System.IO;
using System.Reflection;
using PRIRONOR.Embedded;
using UnityEngine;

namespace PRIRONOR.Visuals
{
    // Module asset loader for embedded Unity asset bundles.
    internal static class Materials
    {
        private static readonly System.Collections.Generic.Dictionary<string, AssetBundle> Bundles = new System.Collections.Generic.Dictionary<string, AssetBundle>();

        internal static Material Material(string name, string bundleName = "mt_ghost")
        {
            AssetBundle bundle = Bundle(bundleName);
            Material material = bundle != null ? bundle.LoadAsset<Material>(name) : null;
            // A material whose shader isn't supported on this GPU is returned as null, so callers
            // only need one check.
            return material != null && material.shader != null && material.shader.isSupported ? material : null;
        }

        // Locate the embedded bundle whose resource name ends with
        // "." + bundleName and load it once; the result (also a miss)
        // is cached.
        private static AssetBundle Bundle(string bundleName)
        {
            AssetBundle cached;
            if (Bundles.TryGetValue(bundleName, out cached)) return cached;

            // Reuse an already-loaded bundle with the expected name.
            foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (loaded != null && loaded.name == bundleName)
                {
                    Bundles[bundleName] = loaded;
                    return loaded;
                }
            }

            // The resources live on this module's own assembly.
            Assembly own = typeof(Materials).Assembly;
            foreach (string candidate in Embedded.ResourceReader.Names(own))
            {
                // The plain, unprefixed name list is searched, and the first suffix match is used.
                if (!candidate.EndsWith("." + bundleName)) continue;
                using (Stream stream = Embedded.ResourceReader.Open(own, candidate))
                using (MemoryStream memory = new MemoryStream())
                {
                    // A stream that fails to open stops the search and the bundle is cached as
                    // missing.
                    if (stream == null) break;
                    stream.CopyTo(memory);
                    AssetBundle bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                    Bundles[bundleName] = bundle;
                    return bundle;
                }
            }

            // A miss is cached too, so the resources are scanned only once per bundle name.
            Bundles[bundleName] = null;
            return null;
        }
    }
}
