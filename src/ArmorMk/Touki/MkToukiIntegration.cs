/*
 * Supplies the armor system with damage factors that fall as the local player's Touki level rises,
 * registered only while the plugin is enabled.
 */
using System;
using BepInEx;
using PRIRONOR.ArmorMk.Public;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Touki
{
    [BepInPlugin("elriren.mt.armormk.touki", "MT Armor Mk Touki Integration", "0.1.1")]
    [BepInDependency("elriren.mt.touki", "0.2.149")]
    [BepInDependency("elriren.mt.armormk", "0.1.24")]
    public sealed class MkToukiIntegration : BaseUnityPlugin, IMkBodySupport
    {
        IDisposable _registration;

        /// <summary>
        /// Three percent off per level: level 10 gives 0.7, and level 34 and up clamps to 0.
        /// </summary>
        public float PhysicalDamageFactor { get { return Mathf.Clamp01(1f - Level * .03f); } }
        /// <summary>
        /// At 3.5% per level, level 29 already clamps to 0.
        /// </summary>
        public float ElementalDamageFactor { get { return Mathf.Clamp01(1f - Level * .035f); } }
        public float HealthRegenerationFraction { get { return 0f; } }

        /// <summary>
        /// No local player, or no awakening, means level 0, which leaves both factors at 1.
        /// </summary>
        static int Level { get {
            if (Player.m_localPlayer != null && ToukiState.IsAwakenedFor(Player.m_localPlayer))
                return ToukiState.GetLevel(Player.m_localPlayer);
            return 0;
        } }

        void OnEnable() { _registration = MkBodySupport.Register(this); }
        void OnDisable() { if (_registration != null) _registration.Dispose(); _registration = null; }
        void OnDestroy() { OnDisable(); }
    }
}
