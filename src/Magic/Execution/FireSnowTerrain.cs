/*
 * Recolours the terrain paint mask around a point, only on Mountain and DeepNorth vertices and
 * within a radius. Melt runs on the caster's client. It finds nearby heightmaps in those biomes,
 * adds this component to each terrain compiler if needed, and sends an RPC through that terrain's
 * ZNetView. Receive runs the edit on the terrain owner after checking the sender. It rewrites the
 * selected paint entries, marks them modified, and then saves and refreshes the heightmap. The
 * private TerrainComp fields and its Save method are reached through Harmony accessors.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using UnityEngine;
namespace PRIRONOR.Magic.Execution
{
    internal sealed class FireSnowTerrain : MonoBehaviour
    {
        private const string Endpoint = "MT_Magic_FireSnow_v1";
        /// <summary>
        /// Shared scratch list, cleared before and after each Melt call.
        /// </summary>
        private static readonly List<Heightmap> Maps = new List<Heightmap>();
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> Paint = AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> Modified = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Map = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        private static readonly Action<TerrainComp, bool> Save = AccessTools.MethodDelegate<Action<TerrainComp, bool>>(AccessTools.Method(typeof(TerrainComp), "Save", new[] { typeof(bool) }));
        private TerrainComp _terrain;
        private ZNetView _view;

        private void Awake()
        {
            _terrain = GetComponent<TerrainComp>();
            _view = GetComponent<ZNetView>();
            // The RPC handler is registered only if the view is valid at Awake.
            if (_view != null && _view.IsValid())
                _view.Register<ZDOID, Vector3, float>(Endpoint, Receive);
        }

        internal static void Melt(Player caster, Vector3 center, float radius)
        {
            // Only the owner of the casting player may request a change, and only with a finite,
            // positive radius.
            if (caster == null || !caster.IsOwner() || radius <= 0f || float.IsNaN(radius) || float.IsInfinity(radius))
                return;
            // The radius is capped at 60 to match the upper bound that Receive accepts.
            radius = Mathf.Min(radius, 60f);
            Maps.Clear();
            Heightmap.FindHeightmap(center, radius, Maps);
            for (int i = 0; i < Maps.Count; i++)
            {
                Heightmap map = Maps[i];
                // Skips distant LOD heightmaps and any heightmap that contains neither target
                // biome.
                if (map == null || map.IsDistantLod || !(map.HaveBiome(Heightmap.Biome.DeepNorth) || map.HaveBiome(Heightmap.Biome.Mountain)))
                    continue;
                TerrainComp terrain = map.GetAndCreateTerrainCompiler();
                FireSnowTerrain patch = terrain.GetComponent<FireSnowTerrain>();
                if (patch == null)
                    patch = terrain.gameObject.AddComponent<FireSnowTerrain>();
                if (patch._view != null && patch._view.IsValid())
                    patch._view.InvokeRPC(Endpoint, caster.GetZDOID(), center, radius);
            }
            Maps.Clear();
        }

        private void Receive(long sender, ZDOID actor, Vector3 center, float radius)
        {
            // Only the terrain owner applies the edit; non-finite coordinates and radii outside
            // (0, 60] are dropped.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNetScene.instance == null
                || !Finite(center.x) || !Finite(center.y) || !Finite(center.z) || !Finite(radius)
                || radius <= 0f || radius > 60f)
                return;
            GameObject caster = ZNetScene.instance.FindInstance(actor);
            Player player = caster != null ? caster.GetComponent<Player>() : null;
            ZNetView playerView = caster != null ? caster.GetComponent<ZNetView>() : null;
            // The caster's ZDO owner must be the RPC sender, and the caster must be within 200
            // units of the center (40000 is 200 squared).
            if (player == null || playerView == null || !playerView.IsValid()
                || playerView.GetZDO().GetOwner() != sender || (player.transform.position - center).sqrMagnitude > 40000f)
                return;
            Heightmap map = Map(_terrain);
            Color[] paint = Paint(_terrain);
            bool[] modified = Modified(_terrain);
            if (map == null || paint == null || modified == null || paint.Length != modified.Length)
                return;
            // Paint entries are row-major over width + 1 columns. E.g. with m_width 64, index 130
            // is column 0 of row 2.
            int width = map.m_width + 1;
            bool changed = false;
            for (int i = 0; i < paint.Length; i++)
            {
                if (!FireSnowRules.NeedsClearing(paint[i].r, paint[i].g))
                    continue;
                Vector3 vertex = map.VertexMaskToWorld(i % width, i / width);
                // The biome is checked per vertex, since a heightmap can mix biomes.
                Heightmap.Biome biome = map.GetBiome(vertex, 0.02f, false);
                if (biome != Heightmap.Biome.DeepNorth && biome != Heightmap.Biome.Mountain
                    || !map.GetWorldHeight(vertex, out float surface))
                    continue;
                vertex.y = surface + map.GetHeightOffset(vertex);
                Vector3 offset = vertex - center;
                // Horizontal distance squared and vertical offset are passed separately, so the
                // rules can shape the affected volume.
                if (!FireSnowRules.Inside(offset.x * offset.x + offset.z * offset.z, offset.y, radius))
                    continue;
                Color value = paint[i];
                value.g = 0f;
                value.r = 1f;
                paint[i] = value;
                modified[i] = true;
                changed = true;
            }
            // Nothing is saved or redrawn if no vertex changed.
            if (!changed)
                return;
            Save(_terrain, true);
            map.Poke(1, true);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
