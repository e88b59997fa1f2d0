/*
 * Spawns ground-impact visuals and sounds for club attacks: stone chips and dust thrown up from a
 * disc, rock crack flashes in a ring, and a swirling dust fan that ends in a debris burst.
 * Particle effects return early on a headless instance or when slash effects are off, while the
 * two sound methods depend only on the ability-sounds setting. Sweep hands off to Debris after
 * emitting its fan. Debris builds a stone chip mesh and a material copied from a scorch template
 * once, then reuses both on every later call; if the template is missing, the chips fall back to
 * the shard material.
 */
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

// Shared presentation for the club earth effects: stone-toned debris and dust
// bursts, rock destruction + hit cues, and the ground-toned sweep fan.
internal static class ClubEarthFx
{
    // Debris chip tint and an ember accent tint.
    internal static readonly Color Stone = new(0.55f, 0.42f, 0.30f, 0.95f);
    internal static readonly Color Ember = new(1f, 0.6f, 0.25f, 0.9f);

    /// <summary>
    /// Both caches are built the first time they are needed and then shared by every later Debris
    /// call, so they are never rebuilt while non-null.
    /// </summary>
    private static Mesh _stoneMesh;
    private static Material _stoneMaterial;

    // Stone chunks and dust kicked up across a disc around the centre.
    internal static void Debris(Vector3 center, float radius, int chips)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
        {
            return;
        }
        // A null host leaves nothing to attach the particle systems to, so the burst is dropped.
        var host = ClubEarthBurstLifetime.Create("MT_ClubDebris", 2.5f);
        if (host == null)
        {
            return;
        }
        var chunks = SwordVisualResources.Particles(host.transform, Stone, 1.4f,
            0.32f, 96, 1.4f);
        var main = chunks.main;
        // Each chip picks its colour at random between the two stone tones.
        main.startColor = new ParticleSystem.MinMaxGradient(Stone, new Color(0.38f, 0.3f, 0.22f, 0.95f));
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var spin = chunks.rotationOverLifetime;
        spin.enabled = true;
        spin.z = new ParticleSystem.MinMaxCurve(-5f, 5f);
        var renderer = chunks.GetComponent<ParticleSystemRenderer>();
        // A null material means the scorch template was not found, so the chips stay as particles
        // using the shard material instead of mesh rocks.
        var stone = StoneMaterial();
        if (stone != null)
        {
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = StoneMesh();
            renderer.sharedMaterial = stone;
            // True 3D tumble; a flat z-spin reads as stickers hopping about.
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        }
        else
        {
            renderer.sharedMaterial = SwordVisualResources.Shard;
        }
        var dust = SwordVisualResources.Particles(host.transform, new Color(0.7f, 0.6f, 0.48f, 0.5f),
            1.6f, 0.9f, 48, -0.05f);
        // Each chip lands at a random point in the disc and flies outward in proportion to its
        // offset. For example, with offset (1, 0.5) it spawns at center + (1, 0.1, 0.5) and moves
        // at (0.6, 3.5–7, 0.3).
        for (var i = 0; i < chips; i++)
        {
            var offset = Random.insideUnitCircle * radius;
            var at = center + new Vector3(offset.x, 0.1f, offset.y);
            SwordVisualResources.Emit(chunks, at,
                new Vector3(offset.x * 0.6f, Random.Range(3.5f, 7f), offset.y * 0.6f));
            // Only even indices add a dust puff, so 18 chips give 9 puffs.
            if ((i & 1) == 0)
            {
                SwordVisualResources.Emit(dust, at,
                    new Vector3(offset.x * 0.3f, Random.Range(0.3f, 0.9f), offset.y * 0.3f));
            }
        }
    }

    // A circle of cracks radiating off the impact point.
    internal static void Cracks(Vector3 center, float radius, int points)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
        {
            return;
        }
        FaderSpikes.Burst(center, radius, 4, 2.8f);
        SwordVanillaFx.Spawn("vfx_RockDestroyed", center, 1f, 4f); // Vanilla rock-shatter flash + debris.
        for (var i = 0; i < points; i++)
        {
            // The hit cues are evenly spaced at 70% of the radius. For example, points = 6 and
            // radius 3 gives cues 60° apart, each 2.1 from the centre, and points ≤ 0 spawns none.
            var angle = i * Mathf.PI * 2f / points;
            SwordVanillaFx.Spawn("vfx_RockHit",
                center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (radius * 0.7f), 1f, 3f);
        }
    }

    // A ring of ground-toned dust swept around the centre in `direction` (+1/−1,
    // the sweep's rotation sense), followed by a debris burst.
    internal static void Sweep(Vector3 center, float radius, float direction)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
        {
            return;
        }
        var host = ClubEarthBurstLifetime.Create("MT_ClubEarthSweep", 1.2f);
        if (host == null)
        {
            return;
        }
        var disc = SwordVisualResources.Particles(host.transform, new Color(0.49f, 0.34f, 0.19f, 0.62f),
            0.8f, 0.7f, 72, 0.15f);
        var size = disc.sizeOverLifetime;
        // Each particle grows linearly from 0.45 to 1.7 times its start size over its life.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.45f, 1f, 1.7f));
        var color = disc.colorOverLifetime;
        var fade = new Gradient();
        // Alpha fades in to 0.65 by 12% of the lifetime and back to zero at the end, while the
        // colour darkens.
        fade.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.53f, 0.38f, 0.22f), 0f),
                new GradientColorKey(new Color(0.32f, 0.25f, 0.17f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.65f, 0.12f),
                new GradientAlphaKey(0f, 1f)
            });
        color.color = fade;
        // 64 rays are spaced 5.625° apart.
        const int rays = 64;
        for (var i = 0; i < rays; i++)
        {
            var angle = i * Mathf.PI * 2f / rays;
            var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // This is the ray turned 90° in the horizontal plane, and direction flips its sense.
            // At angle 0, dir is (1, 0, 0), so tangent is (0, 0, 1) times direction.
            var tangent = new Vector3(-dir.z, 0f, dir.x) * direction;
            var at = center + dir * (radius * Random.Range(0.65f, 0.95f)) + Vector3.up * Random.Range(0.12f, 0.5f);
            SwordVisualResources.Emit(disc, at,
                tangent * Random.Range(2.0f, 4.0f) + dir * 1.2f + Vector3.up * 0.5f);
        }
        Debris(center, radius, 18);
    }

    // Non-glowing copy of the cracked-stone scorch material, used for the mesh debris.
    private static Material StoneMaterial()
    {
        if (_stoneMaterial != null)
        {
            return _stoneMaterial;
        }
        // A null result is not cached, so the template lookup is tried again on the next call.
        var scorch = ClubScorch.Template("MT_CrackedStone");
        if (scorch == null)
        {
            return null;
        }
        // The material is copied so that zeroing heat and glow does not change the shared scorch
        // template.
        _stoneMaterial = SwordVisualResources.Counted(new Material(scorch));
        _stoneMaterial.SetFloat("_Heat", 0f);
        _stoneMaterial.SetFloat("_Glow", 0f);
        _stoneMaterial.SetColor("_Color", new Color(0.6f, 0.51f, 0.4f));
        return _stoneMaterial;
    }

    private static Mesh StoneMesh()
    {
        if (_stoneMesh != null)
        {
            return _stoneMesh;
        }
        // The chip is a double pyramid: apex 0 on top, apex 5 below, and four vertices in a ring
        // between them.
        _stoneMesh = new Mesh { name = "MT_ClubStoneChip" };
        _stoneMesh.vertices = new[]
        {
            new Vector3(0f, 0.6f, 0f), new Vector3(-0.5f, 0f, -0.35f), new Vector3(0.4f, 0f, -0.5f),
            new Vector3(0.5f, 0f, 0.4f), new Vector3(-0.35f, 0f, 0.5f), new Vector3(0f, -0.35f, 0f)
        };
        // There are eight triangles, four sharing the top apex and four sharing the bottom one.
        _stoneMesh.triangles = new[]
        {
            0, 2, 1, 0, 3, 2, 0, 4, 3, 0, 1, 4, 5, 1, 2, 5, 2, 3, 5, 3, 4, 5, 4, 1
        };
        // Normals are needed for the lit stone material, and bounds are needed so the mesh culls
        // correctly.
        _stoneMesh.RecalculateNormals();
        _stoneMesh.RecalculateBounds();
        return _stoneMesh;
    }

    // The hit sounds at an impact point. `heavy` adds the rock-break sound.
    internal static void Impact(Vector3 position, bool heavy)
    {
        // Unlike the particle methods, this does not check for a headless instance.
        if (!SwordPresentationConfig.AbilitySounds)
        {
            return;
        }
        SwordVanillaFx.Spawn("sfx_sledge_hit", position, 1f, 4f);
        if (heavy)
        {
            SwordVanillaFx.Spawn("sfx_rock_destroyed", position, 1f, 4f);
        }
    }

    internal static void Swing(Vector3 position)
    {
        if (SwordPresentationConfig.AbilitySounds)
        {
            SwordVanillaFx.Spawn("sfx_sledge_swing", position, 1f, 3f);
        }
    }
}
