/*
 * Shows a short-lived line of rune glyph particles along a path, emitting each particle by hand
 * rather than through the system's emitter. The constructor sets up a non-looping world-space
 * particle system with emission off. Show clears earlier runes, emits one particle per odd path
 * point with size, drift and lifetime drawn from seeded noise, then plays. Clear stops the system
 * and wipes the particles.
 */
using PRIRONOR.Visuals;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation
{
    internal sealed class RavenStepRuneTrail
    {
        private readonly ParticleSystem _particles;
        internal RavenStepRuneTrail(Transform parent)
        {
            GameObject g = new("MT_RavenTimeRunes");
            g.transform.SetParent(parent, false);
            _particles = g.AddComponent<ParticleSystem>();
            // Stopped and cleared at once so the new system shows nothing before Show.
            _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _particles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = 32;
            // In world space, runes stay where they were emitted while the parent moves, which is
            // why Show adds the origin to each path point.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.startLifetime = 1.4f;
            ParticleSystem.EmissionModule emission = _particles.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = _particles.shape;
            shape.enabled = false;
            ParticleSystem.TextureSheetAnimationModule animation =
                _particles.textureSheetAnimation;
            animation.enabled = true;
            // The rune atlas is one row of GlyphCount tiles; a random start frame with
            // frame-over-time held at 0 gives each particle one fixed glyph.
            animation.numTilesX = ArcaneRuneResources.GlyphCount;
            animation.numTilesY = 1;
            animation.frameOverTime = 0f;
            animation.startFrame = new(0f, 1f);
            ParticleSystem.ColorOverLifetimeModule color = _particles.colorOverLifetime;
            color.enabled = true;
            // Alpha rises from 0 to full in the first 8% of a particle's life, eases to 0.7 by
            // 45%, then fades to 0 at the end.
            Gradient fade = new();
            fade.SetKeys(new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            }, new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.08f),
                new GradientAlphaKey(0.7f, 0.45f),
                new GradientAlphaKey(0f, 1f)
            });
            color.color = fade;
            ParticleSystemRenderer renderer = g.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = ArcaneRuneResources.Material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        internal void Show(Vector3[] path, Vector3 origin, int seed)
        {
            Clear();
            // Odd points only: a 41-point path yields points 1, 3, ..., 39, which is 20 particles
            // and within the 32-particle cap.
            for (int i = 1; i < path.Length - 1; i += 2)
            {
                // Noise lies in [-1, 1], so heights are 0.25 ± 0.3 above the point, sizes run from
                // 0.24 to 0.48 and lifetimes from 1.05 to 1.4 seconds, which matches
                // main.startLifetime. randomSeed i+1 keeps each index's random choices repeatable.
                ParticleSystem.EmitParams emit = new()
                {
                    position = origin + path[i] + Vector3.up *
                        (0.25f + 0.3f * RavenStepTrailRules.Noise(seed, i + 100)),
                    velocity = new(
                        0.1f * RavenStepTrailRules.Noise(seed, i),
                        0.18f,
                        0.1f * RavenStepTrailRules.Noise(seed, i + 1)),
                    startSize = 0.24f + 0.12f *
                        (RavenStepTrailRules.Noise(seed, i + 70) + 1f),
                    startLifetime = 1.05f + 0.35f *
                        (RavenStepTrailRules.Noise(seed, i + 80) + 1f) * 0.5f,
                    startColor = new Color(0.72f, 0.42f, 1f, 0.85f),
                    rotation = RavenStepTrailRules.Noise(seed, i + 90) * 0.65f,
                    randomSeed = (uint)(i + 1),
                    applyShapeToPosition = false
                };
                _particles.Emit(emit, 1);
            }
            // Play after the manual emits starts the simulation, so the emitted runes drift upward
            // and fade.
            _particles.Play();
        }
        internal void Clear() =>
            _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
}
