/*
 * Holds the Ignite and Wash utility spells and a water-freezing helper. Ignite either places a
 * fire pit (charged cast) or feeds a nearby fireplace. Wash swaps Tared for Wet. WorldWaterIce
 * lays a grid of cube tiles over deep enough water under one root object, and tracks each tile in
 * a shared list so MeltNear can destroy them early. It then schedules Thaw, which removes the
 * whole group.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Definitions;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.WorldParity;
internal static class WorldUtilitySpells
{
    internal static SpellOutcome Ignite(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    {
        if (p == null) return SpellOutcome.Failed; var c = MagicFx.AimPoint(p, 15f);
        // At a charge of 1.5 or more, a fire pit is built at the aim point if access is granted
        // there. If the prefab is missing, the fuel path below runs instead.
        if (ctx.Charge >= 1.5f)
        {
            if (!PrivateArea.CheckAccess(c, 0f, false, false)) return SpellOutcome.Failed; var pit = MagicFx.Prefab("fire_pit");
            if (pit != null) { FireSnowTerrain.Melt(p, c, 2f); Object.Instantiate(pit, c, Quaternion.Euler(0, p.transform.eulerAngles.y, 0)); MagicFx.Visual("vfx_FireballHit", c, .5f); return SpellOutcome.Useful; }
        }
        // Only the first fireplace found within 4 m on the piece layer gets fuel. If none is
        // found, the cast counts as Fired rather than Useful.
        foreach (var hit in Physics.OverlapSphere(c, 4f, LayerMask.GetMask("piece"))) { var fire = hit.GetComponentInParent<Fireplace>(); if (fire != null) { fire.AddFuel(1f); FireSnowTerrain.Melt(p, fire.transform.position, 2f); MagicFx.Visual("vfx_FireballHit", fire.transform.position, .3f); return SpellOutcome.Useful; } }
        return SpellOutcome.Fired;
    }
    internal static SpellOutcome Wash(Player p, MagicSpellDefinition s, MagicCastContext ctx)
    { if (p == null) return SpellOutcome.Failed; p.GetSEMan().RemoveStatusEffect("Tared".GetStableHashCode(), false); p.GetSEMan().AddStatusEffect("Wet".GetStableHashCode(), true); WaterVisuals.Wash(p.transform.position); return SpellOutcome.Useful; }
}
internal static class WorldWaterIce
{
    private static Material _material;
    private static readonly List<GameObject> ActiveTiles = new List<GameObject>();
    /// <summary>
    /// Step is both the grid spacing and the tile width. MinDepth is both the water depth needed
    /// and the tile thickness.
    /// </summary>
    private const float Step = 2.5f, MinDepth = .4f;
    /// <summary>
    /// Returns the number of tiles made, or 0 without a ZoneSystem or on a headless instance. With
    /// radius 5, the 5×5 grid keeps the 13 points inside the circle, then drops any over shallow
    /// water.
    /// </summary>
    internal static int Freeze(Vector3 center, float radius, float seconds)
    {
        if (ZoneSystem.instance == null || ElementalVfxRpc.Headless) return 0;
        float water = ZoneSystem.instance.m_waterLevel; GameObject root = null;
        int solid = LayerMask.NameToLayer("static_solid"), created = 0;
        for (float x = -radius; x <= radius; x += Step) for (float z = -radius; z <= radius; z += Step)
        {
            if (x * x + z * z > radius * radius) continue; var point = new Vector3(center.x + x, water, center.z + z);
            // Water must be at least 0.4 m deep here, measured from the water level down to the
            // ground height.
            if (water - ZoneSystem.instance.GetGroundHeight(point) < MinDepth) continue;
            // The root is made lazily, so no empty object exists when no point qualifies.
            if (root == null) root = new GameObject("MT_WaterIce");
            var tile = GameObject.CreatePrimitive(PrimitiveType.Cube); tile.name = "MT_Ice"; if (solid >= 0) tile.layer = solid;
            // The tile centre sits 0.15 below the water, so a 0.4-thick tile's top rises 0.05
            // above the surface.
            tile.transform.SetParent(root.transform, false); tile.transform.position = new Vector3(point.x, water - .15f, point.z);
            tile.transform.localScale = new Vector3(Step, MinDepth, Step); var icer = tile.GetComponent<Renderer>(); icer.sharedMaterial = IceMaterial(); icer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ActiveTiles.Add(tile);
            created++;
        }
        // Thaw is scheduled only when at least one tile was placed.
        if (root != null) MagicScheduler.After(seconds, () => Thaw(root));
        return created;
    }

    private static void Thaw(GameObject root)
    {
        if (root == null) return;
        int i = 0;
        foreach (Transform tile in root.transform)
        {
            if (tile != null) ActiveTiles.Remove(tile.gameObject);
            // The shatter visual plays for every fourth child (0, 4, 8 …), which limits effects on
            // large sheets.
            if (i++ % 4 == 0) MagicFx.Visual("vfx_ice_destroyed", tile.position, 1f);
        }
        Object.Destroy(root);
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip entries. Destroyed tiles compare equal to
    /// null and are pruned along the way.
    /// </summary>
    internal static int MeltNear(Vector3 center, float radius)
    {
        if (ActiveTiles.Count == 0) return 0;
        float sqr = radius * radius; int melted = 0;
        for (int i = ActiveTiles.Count - 1; i >= 0; i--)
        {
            var tile = ActiveTiles[i];
            if (tile == null) { ActiveTiles.RemoveAt(i); continue; }
            if ((tile.transform.position - center).sqrMagnitude > sqr) continue;
            MagicFx.Visual("vfx_ice_destroyed", tile.transform.position, 1f);
            ActiveTiles.RemoveAt(i); Object.Destroy(tile); melted++;
        }
        return melted;
    }

    /// <summary>
    /// The material is built once and cached. It copies the first mesh material from the scene
    /// prefabs whose name starts with "ice" or contains "_ice" or " ice". Otherwise it falls back
    /// to a translucent light-blue particle material.
    /// </summary>
    private static Material IceMaterial()
    {
        if (_material != null) return _material;
        if (ZNetScene.instance != null) foreach (var prefab in ZNetScene.instance.m_prefabs)
            if (prefab != null) foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var shared = renderer.sharedMaterial; if (shared == null) continue; var name = shared.name.ToLowerInvariant();
                if (name.StartsWith("ice") || name.Contains("_ice") || name.Contains(" ice")) return _material = MagicMaterials.Counted(new Material(shared));
            }
        return _material = MagicMaterials.Counted(new Material(MagicMaterials.Particles(false, Texture2D.whiteTexture)) { color = new Color(.6f, .85f, 1f, .6f) });
    }
}
