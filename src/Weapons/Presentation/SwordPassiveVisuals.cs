/*
 * Spawns short-lived effects for sword passives and cleans them up on its own. Each public method
 * returns at once when slash effects are off. Otherwise it combines wind curls, rings, shockwaves
 * and point lights from other visual classes with bursts from the private Motes helper. Every
 * burst builds its own GameObject with a one-shot particle system and schedules that object's
 * destruction, so callers clean nothing up. The only shared state is the lazily created particle
 * material, which all bursts reuse.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation {
  // Visual palette of the passives: blood mist, rain, embers, flash and current flow.
  internal static class SwordPassiveVisuals {
    /// <summary>
    /// Created on the first burst and reused by every later one. Holders reference it only through
    /// sharedMaterial, so destroying a holder leaves the material in place.
    /// </summary>
    private static Material _material;

    // arterial shock: curled blood wind and spattered drops (no standing ring).
    public static void Cut(Vector3 position, Vector3 fwd, Color c) {
      if (!SwordPresentationConfig.SlashEffects) return;
      SwordWindTrails.Curls(position, fwd, 3, c, 1.2f, 1f);
      Droplets(position, c);
    }

    // Rain droplets.
    public static void Droplets(Vector3 position, Color c) {
      if (!SwordPresentationConfig.SlashEffects) return;
      // Makes 14 drops of size 0.054–0.09 at speed 1.4–3.5, living 0.42–0.7 s and pulled down by a
      // gravity modifier of 1.2. The holder is removed at 1.0 s.
      Motes(position, c, 14, 0.09f, 3.5f, 0.7f, true);
    }

    // Pure flash bursting outward.
    public static void Flash(Vector3 position, Color c) {
      if (!SwordPresentationConfig.SlashEffects) return;
      Motes(position, Color.Lerp(c, Color.white, 0.4f), 30, 0.07f, 7f, 0.4f, true);
      // The point light is a separate object destroyed after 0.25 s, so it flashes for less time
      // than most of the motes, which live 0.24–0.4 s.
      var litel = new GameObject("MT_LuzRayo") { transform = { position = position } };
      var lightl = litel.AddComponent<Light>(); lightl.color = c; lightl.range = 8f; lightl.intensity = 3f;
      Object.Destroy(litel, 0.25f);
    }

    // Ember burst with shock wave at the parried hit.
    public static void Sparks(Vector3 position, Vector3 direction, Color c) {
      if (!SwordPresentationConfig.SlashEffects) return;
      Motes(position, Color.Lerp(c, Color.white, 0.4f), 30, 0.07f, 7f, 0.4f, true);
      SwordRingVisual.Shockwave(position, direction, c, 1.6f);
      var lite = new GameObject("MT_LuzGuardia") { transform = { position = position } };
      var light = lite.AddComponent<Light>(); light.color = c; light.range = 6f; light.intensity = 2.5f;
      Object.Destroy(lite, 0.25f);
    }

    // Swirl of current: concentric rings rather than a full ball, short-lived and below the player (lowered by 0.3m).
    public static void Current(Vector3 position, Vector3 direction, Color c) {
      if (!SwordPresentationConfig.SlashEffects) return;
      // The water ring sweeps 0.3 m below the given position, while the spin, curls and motes stay
      // at it.
      SwordWaterRing.Sweep(position - Vector3.up * 0.3f, 1.2f);
      SwordWindTrails.Spin(position, 0.9f, 6, 1f, c, 1.2f, 1f);
      SwordWindTrails.Curls(position, direction, 3, c, 1.4f, 1f);
      Motes(position, Color.Lerp(c, Color.white, 0.3f), 20, 0.08f, 3.5f, 0.6f, true);
    }

    // Flames rise from the ground around the feet from Fury of the last stand.
    public static void Flames(Vector3 feet, Color c, int particles = 24) {
      if (!SwordPresentationConfig.SlashEffects) return;
      // Because falling is false, the -0.6 gravity modifier applies and the flames drift upward
      // from 0.3 m above the feet. The count is clamped to 1–24, so 0 still gives one flame.
      Motes(feet + Vector3.up * 0.3f, c, Mathf.Clamp(particles, 1, 24), 0.25f, 2.4f, 0.9f, false, -0.6f);
    }

    // Burst of glowing additive particles.
    private static void Motes(Vector3 position, Color c, int n, float size, float speed, float lifetime, bool falling,
                              float gravity = 0f) {
      var holder = new GameObject("MT_Motas");
      holder.transform.position = position;
      var particles = holder.AddComponent<ParticleSystem>();
      // AddComponent leaves the system playing, and Unity refuses duration changes on a playing
      // system, so it is stopped and cleared before it is configured.
      particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = particles.main;
      main.loop = false; main.duration = 0.1f;
      // Each particle picks its lifetime and size between 60% of the given value and the value
      // itself, and its speed between 40% and 100%.
      main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.6f, lifetime);
      main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
      main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
      main.startColor = (ParticleSystem.MinMaxGradient)c;
      main.gravityModifier = falling ? 1.2f : gravity;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.maxParticles = n;
      var emission = particles.emission; emission.rateOverTime = 0f;
      // All n particles leave in one burst at time zero, with maxParticles equal to n and no
      // continuous rate.
      emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)n) });
      var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.15f;
      var fade = particles.colorOverLifetime; fade.enabled = true;
      var gradient = new Gradient();
      gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                       new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
      fade.color = gradient;
      var renderer = holder.GetComponent<ParticleSystemRenderer>();
      if (_material == null) _material = SwordVisualResources.Counted(new Material(
                                            SwordVisualResources.FindShader("Legacy Shaders/Particles/Additive")
                                            ?? SwordVisualResources.FindShader("Sprites/Default"))
                                          { mainTexture = Texture2D.whiteTexture });
      renderer.sharedMaterial = _material;
      renderer.renderMode = ParticleSystemRenderMode.Stretch;
      renderer.velocityScale = 0.04f; renderer.lengthScale = 1.5f;
      particles.Play();
      // The holder outlives the longest-lived particle by 0.3 s, so every mote finishes fading
      // before the holder is removed.
      Object.Destroy(holder, lifetime + 0.3f);
    }
  }
}
