/*
 * Finds a named asset bundle, first among bundles Unity already has loaded and then among the
 * assembly's embedded resources, and caches the result by name. Materials are returned only when
 * their shader is supported on the current hardware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PRIRONOR.Embedded;
using UnityEngine;

namespace PRIRONOR.Visuals
{
	internal static class BundleMaterials
	{
		private static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>();

		/// <summary>
		/// Returns null if the bundle or material is missing or the shader is unsupported, so
		/// callers need a fallback.
		/// </summary>
		internal static Material Material(string name, string bundleName = "mt_ghost")
		{
			AssetBundle assetBundle = Bundle(bundleName);
			Material material = ((assetBundle == null) ? null : assetBundle.LoadAsset<Material>(name));
			if (material != null && material.shader != null && material.shader.isSupported)
			{
				return material;
			}
			return null;
		}

		private static AssetBundle Bundle(string bundleName)
		{
			if (Bundles.TryGetValue(bundleName, out var value))
			{
				return value;
			}
			foreach (AssetBundle assetBundle in AssetBundle.GetAllLoadedAssetBundles())
			{
				if (assetBundle != null && assetBundle.name == bundleName)
				{
					Bundles[bundleName] = assetBundle;
					return assetBundle;
				}
			}
			System.Reflection.Assembly assembly = typeof(BundleMaterials).Assembly;
			foreach (string item in EmbeddedResources.Names(assembly))
			{
				// The first resource whose name ends in a dot plus the bundle name is used.
				if (item.EndsWith("." + bundleName))
				{
					using Stream stream = EmbeddedResources.Open(assembly, item);
					using MemoryStream memoryStream = new MemoryStream();
					if (stream != null)
					{
						stream.CopyTo(memoryStream);
						AssetBundle assetBundle2 = AssetBundle.LoadFromMemory(memoryStream.ToArray());
						Bundles[bundleName] = assetBundle2;
						return assetBundle2;
					}
					break;
				}
			}
			// Misses are cached as null, so later calls skip the search even if that bundle is
			// loaded afterwards.
			Bundles[bundleName] = null;
			return null;
		}
	}
}
