/*
 * Spawns the visual effects for the sword techniques and runs their projectile interception. Each
 * Execute method returns early on a headless instance, and otherwise composes a few spawn helpers,
 * each of which creates a named GameObject and initialises one procedural effect component on it.
 * Two methods scan every Projectile in the scene, keep the ones inside a cylinder or a sphere that
 * belong to no one or to an enemy of the player, and pass each to
 * ProjectileInterceptionNetwork.TryBreak. Spell Cut, North Whirl and Steel Storm run that
 * interception from their VFX call, so on a headless instance it happens only through the
 * InterceptSpellCut and InterceptRing wrappers.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime;

internal static class SwordTechniqueVfx
{
    /// <summary>
    /// Harmony field reference that reads the private m_owner of a Projectile, used to tell the
    /// player's own and allied shots from enemy ones.
    /// </summary>
    private static readonly AccessTools.FieldRef<Projectile, Character?> ProjectileOwner =
        AccessTools.FieldRefAccess<Projectile, Character?>("m_owner");

    internal static readonly Color Gold = new(1f, 0.86f, 0.45f);
    internal static readonly Color IaiColor = new(1f, 0.95f, 0.8f); 

    internal static readonly Color LunarBlue = new(0.6f, 0.75f, 1.0f); 
    internal static readonly Color NorthGreen = new(0.7f, 1.0f, 0.85f); 
    internal static readonly Color WaterBlue = new(0.03f, 0.38f, 1.0f); 
    internal static readonly Color SteelBlue = new(0.35f, 0.6f, 1.0f); 
    internal static readonly Color SteelSpark = new(0.85f, 0.92f, 1.0f);
     
    internal static readonly Color Violet = new(0.8f, 0.7f, 1f); // Color of the Spell technique
    internal static readonly Color FireOrange = new(1f, 0.55f, 0.15f);

    // Reusable materials to prevent memory leaks
    private static Material? _lineMaterial;
    private static Material? _meshMaterial;

    /// <summary>
    /// Lazily creates and caches one material. It prefers the additive particle shader and falls
    /// back to Sprites/Default. HideAndDontSave keeps the material out of the scene, so scene
    /// unloads do not destroy it.
    /// </summary>
    internal static Material GetLineMaterial()
    {
        if (_lineMaterial == null)
        {
            Shader? shader = Presentation.SwordVisualResources.FindShader("Legacy Shaders/Particles/Additive")
                ?? Presentation.SwordVisualResources.FindShader("Sprites/Default");
            if (shader != null)
            {
                _lineMaterial = Presentation.SwordVisualResources.Counted(new Material(shader) { hideFlags = HideFlags.HideAndDontSave });
            }
        }
        return _lineMaterial!;
    }

    /// <summary>
    /// Same caching as the line material, but the shader order is reversed so Sprites/Default is
    /// preferred.
    /// </summary>
    internal static Material GetMeshMaterial()
    {
        if (_meshMaterial == null)
        {
            Shader? shader = Presentation.SwordVisualResources.FindShader("Sprites/Default")
                ?? Presentation.SwordVisualResources.FindShader("Legacy Shaders/Particles/Additive");
            if (shader != null)
            {
                _meshMaterial = Presentation.SwordVisualResources.Counted(new Material(shader) { hideFlags = HideFlags.HideAndDontSave });
            }
        }
        return _meshMaterial!;
    }

    // ── VFX EXECUTION ───────────────────────────────────────────────────────

    internal static void ExecuteIaiVfx(Vector3 origin, Vector3 end, Vector3 forward)
    {
        // Jotunn reports headless when no graphics device is present, so no effect objects are
        // created there.
        if (GUIManager.IsHeadless()) return;
        SpawnThrustBeam(origin - forward * 0.3f, end, IaiColor, coreWidth: 0.06f, haloWidth: 0.25f, lifetime: 0.45f);
        SpawnShockwave(origin + forward * 0.6f, forward, IaiColor, 1.1f, 0.25f);
        SpawnWindCurls(end, forward, 4, IaiColor, 1.2f);
    }

    internal static void ExecuteSpellCutVfx(Player player, Vector3 origin, Vector3 dir, float range)
    {
        if (GUIManager.IsHeadless()) return;
        SpawnShockwave(origin + dir * 0.8f, dir, Violet, 1.5f, 0.30f);
        SpawnSpellSplitMoons(origin + dir * (range * 0.45f), dir, 1.2f);
        SpawnWindCurls(origin + dir * (range * 0.45f), dir, 4, Violet, 1.0f);
        // Interception sits after the headless return, so calling this method intercepts nothing
        // on a headless instance.
        InterceptEnemyProjectiles(player, origin, dir, range);
    }

    internal static void ExecuteCrescentMoonVfx(Player player, Vector3 origin, Vector3 dir, float range)
    {
        if (GUIManager.IsHeadless()) return;
        // The null-conditional skips the shake when no game camera exists.
        GameCamera.instance?.AddShake(origin, 15f, 0.5f, false);
        // The fan length follows the technique's range but is held between 2 and 4.5; a range of 5
        // gives 2, and 20 gives 4.5.
        SpawnWindFan(origin, dir, Mathf.Clamp(range * 0.4f, 2.0f, 4.5f), 6, LunarBlue);
        SpawnWindCurls(origin + dir * range, dir, 6, LunarBlue, 2.0f);
    }

    internal static void ExecuteLongSwordLightVfx(Player player, Vector3 origin, Vector3 dir)
    {
        if (GUIManager.IsHeadless()) return;
        GameCamera.instance?.AddShake(origin, 15f, 1.2f, false);
        SpawnShockwave(origin + dir * 0.8f, dir, Gold, 2.4f, 0.4f);
        SpawnWindCurls(origin + dir * 1.5f, dir, 8, Gold, 2.5f);
    }

    internal static void ExecuteNorthWhirlVfx(Player player, Vector3 center, float radius)
    {
        if (GUIManager.IsHeadless()) return;
        SpawnDomeSlashes(center, NorthGreen, radius);
        SpawnRotatingWind(center, radius * 0.8f, 6, 1.0f, NorthGreen, 1.2f);
        // The second layer sits lower, is slightly smaller and spins the opposite way (dir -1)
        // from the first.
        SpawnRotatingWind(center - Vector3.up * (radius * 0.4f), radius * 0.7f, 5, -1.0f, NorthGreen, 1.0f);
        DestroyProjectilesInRadius(player, center, radius, NorthGreen);
    }

    internal static void ExecuteRiverCutVfx(Vector3 center, float radius)
    {
        if (GUIManager.IsHeadless()) return;
        Presentation.SwordRingVisual.RiverSlash(center, WaterBlue, radius);
    }

    internal static void ExecuteCurrentDanceVfx(Vector3 center, Vector3 forward, float radius)
    {
        if (GUIManager.IsHeadless()) return;
        // The color comes from the shared visual definition for "current_dance" rather than from
        // the constants above.
        Presentation.SwordRingVisual.DanceWave(center + Vector3.up * 0.6f, forward,
            Presentation.SwordVisualDefinition.For("current_dance", 1f, 24f).Color, radius);
    }

    internal static void ExecuteSteelStormVfx(Player player, Vector3 center, float radius)
    {
        if (GUIManager.IsHeadless()) return;
        SpawnSteelStormRings(center, SteelBlue, radius);
        DestroyProjectilesInRadius(player, center, radius, SteelBlue);
    }

    // ── VFX HELPERS ─────────────────────────────────────────────────────────

    private static void SpawnThrustBeam(Vector3 from, Vector3 to, Color color, float coreWidth, float haloWidth, float lifetime)
    {
        // Every spawn helper follows this pattern: a fresh GameObject placed at the effect's
        // origin with one procedural component whose Init receives the effect's parameters.
        var go = new GameObject("MT_ThrustBeam") { transform = { position = from } };
        go.AddComponent<ProceduralBeam>().Init(from, to, color, coreWidth, haloWidth, lifetime);
    }

    private static void SpawnShockwave(Vector3 center, Vector3 direction, Color color, float radius, float lifetime)
    {
        var go = new GameObject("MT_Shockwave") { transform = { position = center } };
        go.AddComponent<ProceduralShockwave>().Init(center, direction, color, radius, lifetime);
    }

    private static void SpawnSpellSplitMoons(Vector3 center, Vector3 direction, float size)
    {
        var go = new GameObject("MT_SpellSplitMoons") { transform = { position = center } };
        go.AddComponent<ProceduralSplitMoons>().Init(center, direction, size);
    }

    /// <summary>
    /// Public and checked for headless on its own because it is also called from the interception
    /// loop, not only from Execute methods.
    /// </summary>
    public static void SpawnProjectileCutEffect(Vector3 position, Vector3 direction)
    {
        if (GUIManager.IsHeadless()) return;
        var go = new GameObject("MT_ProjectileCut") { transform = { position = position } };
        go.AddComponent<ProceduralProjectileCut>().Init(position, direction);
    }

    internal static void SpawnDomeSlashes(Vector3 center, Color color, float radius)
    {
        var go = new GameObject("MT_DomeSlashes") { transform = { position = center } };
        go.AddComponent<ProceduralDome>().Init(center, color, radius);
    }

    private static void SpawnWaterWaveMesh(Vector3 center, float radius)
    {
        var go = new GameObject("MT_WaterWave") { transform = { position = center } };
        go.AddComponent<ProceduralWaterWave>().Init(center, radius);
    }

    private static void SpawnSpiralWaterArcs(Vector3 center, Vector3 forward, Color color, float radius)
    {
        var go = new GameObject("MT_SpiralWaterArcs") { transform = { position = center } };
        go.AddComponent<ProceduralSpiralArcs>().Init(center, forward, color, radius);
    }

    internal static void SpawnSteelStormRings(Vector3 center, Color color, float radius)
    {
        var go = new GameObject("MT_SteelStormRings") { transform = { position = center } };
        go.AddComponent<ProceduralSteelStorm>().Init(center, color, radius);
    }

    private static void SpawnWindFan(Vector3 origin, Vector3 dir, float range, int count, Color color)
    {
        var go = new GameObject("MT_WindFan") { transform = { position = origin } };
        go.AddComponent<ProceduralWindFan>().Init(origin, dir, range, count, color);
    }

    private static void SpawnWindCurls(Vector3 center, Vector3 dir, int count, Color color, float reach)
    {
        var go = new GameObject("MT_WindCurls") { transform = { position = center } };
        go.AddComponent<ProceduralWindCurls>().Init(center, dir, count, color, reach);
    }

    private static void SpawnRotatingWind(Vector3 center, float radius, int count, float dir, Color color, float width)
    {
        var go = new GameObject("MT_RotatingWind") { transform = { position = center } };
        go.AddComponent<ProceduralRotatingWind>().Init(center, radius, count, dir, color, width);
    }

    // ── DAMAGE & INTERCEPTION HELPERS ───────────────────────────────────────

    internal static void InterceptSpellCut(Player player, Vector3 origin, Vector3 direction, float range)
    {
        // Runs the projectile cut without any visuals and without the headless check, so callers
        // can intercept on every instance.
        InterceptEnemyProjectiles(player, origin, direction, range);
    }

    internal static void InterceptRing(Player player, Vector3 center, float radius, Color color)
    {
        DestroyProjectilesInRadius(player, center, radius, color);
    }

    private static void InterceptEnemyProjectiles(Player player, Vector3 origin, Vector3 dir, float range)
    {
        if (player == null) return;
        // Scans every projectile in the scene on each call; the unsorted mode skips ordering work
        // that the filter does not need.
        Projectile[] projectiles = GameObject.FindObjectsByType<Projectile>(FindObjectsSortMode.None);
        if (projectiles == null) return;

        foreach (var projectile in projectiles)
        {
            if (projectile == null) continue;
            Vector3 offset = projectile.transform.position - origin;
            // Along is the distance down the cut only if dir is unit length. Projectiles behind
            // the origin or past the range are skipped.
            float along = Vector3.Dot(offset, dir);
            if (along < 0f || along > range) continue;
            // Perpendicular distance above 2 m is rejected, so the cut covers a cylinder of radius
            // 2 around its line. Example: dir (0,0,1), range 8, offset (1,0,5): along 5, side
            // distance 1, so the projectile is intercepted.
            if ((offset - dir * along).sqrMagnitude > 2f * 2f) continue;
            Character? projectileOwner = ProjectileOwner(projectile);
            if (projectileOwner == player) continue;
            // Projectiles with no owner pass this filter and are intercepted; owned ones are taken
            // only when their owner is an enemy of the player.
            if (projectileOwner != null && !BaseAI.IsEnemy((Character)player, projectileOwner)) continue;

            SpawnProjectileCutEffect(projectile.transform.position, dir);
            WeaponArts.ProjectileInterceptionNetwork.TryBreak(player, projectile);
        }
    }

    internal static void DestroyProjectilesInRadius(Player player, Vector3 center, float radius, Color sparkColor)
    {
        if (player == null) return;
        Projectile[] projectiles = GameObject.FindObjectsByType<Projectile>(FindObjectsSortMode.None);
        if (projectiles == null) return;

        float radiusSq = radius * radius;

        foreach (var projectile in projectiles)
        {
            if (projectile == null) continue;
            Vector3 offset = projectile.transform.position - center;
            // Squared distances avoid a square root; a radius of 3 rejects anything beyond 9
            // squared units.
            if (offset.sqrMagnitude > radiusSq) continue;
            Character? projectileOwner = ProjectileOwner(projectile);
            if (projectileOwner == player) continue;
            if (projectileOwner != null && !BaseAI.IsEnemy((Character)player, projectileOwner)) continue;

            // The curls point from the ring centre out to the projectile. A projectile exactly at
            // the centre gives a zero direction, because normalized returns zero for tiny vectors.
            SpawnWindCurls(projectile.transform.position, offset.normalized, 3, sparkColor, 0.8f);
            WeaponArts.ProjectileInterceptionNetwork.TryBreak(player, projectile);
        }
    }
} 
