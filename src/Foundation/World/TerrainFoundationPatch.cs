/*
 * Component on the terrain foundation prefab. Once the object's ZDO is available, it reads the
 * radius, blend and paved values, checks them with TerrainFoundationRules, and adds two child
 * TerrainModifiers. It then asks TerrainFoundationService to refresh terrain and grass over the
 * affected area. Start calls Restore, and TerrainFoundationService.Place also calls it straight
 * after writing the ZDO. The _applied flag keeps the two calls from building modifiers twice.
 */
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Foundation.World
{
    internal sealed class TerrainFoundationPatch : MonoBehaviour
    {
        internal const string PrefabName = "MT_TerrainFoundation_v1";
        internal const string RadiusKey = "mt_terrain_radius";
        internal const string BlendKey = "mt_terrain_blend";
        internal const string PaintKey = "mt_terrain_paved";
        /// <summary>
        /// The static field is read by reflection so its value can be put back after each modifier
        /// is activated.
        /// </summary>
        private static readonly FieldInfo TriggerOnPlaced =
            AccessTools.Field(typeof(TerrainModifier), "m_triggerOnPlaced");
        private bool _applied;

        private void Start()
        {
            Restore();
        }

        internal bool Restore()
        {
            // A repeat call returns true at once, so the Start call after Place adds no second
            // pair of modifiers.
            if (_applied) return true;
            ZNetView view = GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // _applied stays false on this path, so a later call can still succeed once the ZDO
            // exists.
            if (zdo == null) return false;
            float radius = zdo.GetFloat(RadiusKey, 0f);
            float blend = zdo.GetFloat(BlendKey, 0f);
            Vector3 floor = transform.position;
            if (!TerrainFoundationRules.IsValid(
                floor.x,
                floor.y,
                floor.z,
                radius,
                blend
            ))
                return false;
            AddModifiers(transform, radius, blend, zdo.GetBool(PaintKey, false));
            _applied = true;
            // The refresh radius covers the smoothed ring too. For example, radius 4 and blend 2
            // refresh 6 around the floor.
            TerrainFoundationService.Refresh(floor, radius + blend);
            return true;
        }

        internal static void AddModifiers(
            Transform parent,
            float radius,
            float blend,
            bool paved
        )
        {
            // Host 0 ("EarthBlend") levels and, when blend > 0, smooths out to radius + blend.
            // Host 1 ("EarthContact") levels and clears paint within the radius.
            for (int i = 0; i < 2; i++)
            {
                GameObject host = new GameObject(
                    i == 0 ? "EarthBlend" : "EarthContact"
                );
                // Host starts inactive so the TerrainModifier is fully configured before its
                // component lifecycle runs on activation.
                host.SetActive(false);
                host.transform.SetParent(parent, false);
                TerrainModifier modifier = host.AddComponent<TerrainModifier>();
                modifier.m_playerModifiction = false;
                modifier.m_useTerrainCompiler = false;
                modifier.m_square = false;
                // The sort orders are 0 and 1 unpaved, and 10 and 11 when paved.
                modifier.m_sortOrder = i + (paved ? 10 : 0);
                modifier.m_level = true;
                modifier.m_levelRadius = radius;
                modifier.m_smooth = i == 0 && blend > 0f;
                modifier.m_smoothRadius = radius + blend;
                modifier.m_smoothPower = 2.5f;
                modifier.m_paintCleared = i == 1;
                modifier.m_paintRadius = radius;
                modifier.m_paintStrength = 0.65f;
                modifier.m_paintType = paved
                    ? TerrainModifier.PaintType.Paved
                    : TerrainModifier.PaintType.Dirt;
                // Trigger-on-placed is switched off only while the host activates. The finally
                // block restores the earlier value even if activation throws.
                bool previous = (bool)TriggerOnPlaced.GetValue(null);
                TerrainModifier.SetTriggerOnPlaced(false);
                try { host.SetActive(true); }
                finally { TerrainModifier.SetTriggerOnPlaced(previous); }
            }
        }
    }
}
