/*
 * Loads and caches the sword's visual asset bundles from embedded resources and hands out
 * materials from them. The main bundle is taken from any loaded bundle that contains MT_Tajo, or
 * else read from one of two resource names. A separate thunder bundle supplies the thunderbolt
 * material, with MT_Rayo from the main bundle as the fallback.
 */
using System.IO;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class SwordVisualBundle
    {
        private static AssetBundle _bundle;
        private static AssetBundle _thunder;
        private static Material _thunderbolt;

        internal static void Load()
        {
            if (_bundle != null)
            {
                return;
            }
            // Reuse an already loaded bundle that holds the same effects
            // instead of loading a duplicate copy.
            foreach (var loaded in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (loaded != null && loaded.Contains("MT_Tajo"))
                {
                    _bundle = loaded;
                    return;
                }
            }
            // Tries the PRIRONOR.Weapons resource first and the PRIRONOR.Sword name second; if
            // neither exists, _bundle stays null and every later call tries again.
            using (var stream = ModuleResources.Open(
                       typeof(SwordVisualBundle).Assembly, "PRIRONOR.Weapons.mt_vfx")
                   ?? ModuleResources.Open(typeof(SwordVisualBundle).Assembly, "PRIRONOR.Sword.mt_vfx"))
            {
                if (stream == null)
                {
                    return;
                }
                // The resource is copied into a byte array because LoadFromMemory takes bytes, not
                // a stream.
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    _bundle = AssetBundle.LoadFromMemory(copy.ToArray());
                }
            }
        }

        internal static Material Thunderbolt()
       {
           if (_thunderbolt != null)
           {
               return _thunderbolt;
           }
           if (_thunder == null)
           {
               using (var stream = ModuleResources.Open(
                          typeof(SwordVisualBundle).Assembly, "PRIRONOR.Weapons.mt_thunder"))
               {
                   if (stream != null)
                   {
                       using (var copy = new MemoryStream())
                       {
                           stream.CopyTo(copy);
                           _thunder = AssetBundle.LoadFromMemory(copy.ToArray());
                       }
                   }
               }
           }
           _thunderbolt = _thunder != null
               ? _thunder.LoadAsset<Material>("MT_Thunderbolt") : null;
           // Only the thunder bundle's material is cached; the fallback is looked up again on each
           // call.
           return _thunderbolt ?? Material("MT_Rayo");
       }

        internal static Material Material(string name)
        {
            Load();
            return _bundle != null ? _bundle.LoadAsset<Material>(name) : null;
        }
    }
}
