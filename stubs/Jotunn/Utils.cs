// Stand-in for Jotunn's utilities (Jotunn.Utils): the NetworkCompatibility attribute a plugin declares, and AssetUtils.LoadTexture reading an image file.
using System;
using System.IO;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>What a plugin asks of the other side of a connection (kept; a single-player world has no other side).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
    }

    public static partial class AssetUtils
    {
        /// <summary>A texture read from an image file; null when the file is missing or not an image.</summary>
        public static Texture2D LoadTexture(string texturePath, bool relativePath = true)
        {
            string path = relativePath ? Path.Combine(BepInEx.Paths.PluginPath, texturePath) : texturePath;
            if (!File.Exists(path)) return null;
            var texture = new Texture2D(2, 2);
            return texture.LoadImage(File.ReadAllBytes(path)) ? texture : null;
        }
    }
}
