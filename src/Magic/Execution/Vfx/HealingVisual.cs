/*
 * Builds a one-shot healing effect out of child particle systems under its own GameObject when
 * Start runs. The style picks either a column with rising crosses, or a ground glow with stars and
 * streaks, and sparks are added in both cases. The public fields must be set before Start, because
 * each Create method reads color, radius, height, duration and loop only while building its
 * system. MakeSystem gives every child the shared main settings and a new material, and records
 * that material in _materials so OnDestroy can free it. Without loop, particles come only from
 * timed bursts; with loop, a steady rate is used instead.
 */
using System.Collections.Generic;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

/// <summary>Healing particles on a character. The Crosses style shows a column
/// and rising crosses; the Glitter style shows a ground glow, stars and streaks.
/// Both add sparks. A disabled visual destroys itself.</summary>
internal sealed class HealingVisual : MonoBehaviour
{
    /// <summary>
    /// Crosses is the enum's default value, so a visual whose style is never set builds the column
    /// and crosses.
    /// </summary>
    public enum Style { Crosses, Glitter }
    public Style style;
    /// <summary>
    /// Defaults used when the caller doesn't overwrite them; radius and height size every emitter
    /// shape, and duration becomes each system's main duration and the lifetime of the column and
    /// ground glow particles.
    /// </summary>
    [Header("Aspecto")]
    public Color color = new Color(0.35f, 1f, 0.45f, 1f); public float radius = 0.6f; public float height = 2.2f; public float duration = 1.5f;

    /// <summary>
    /// Crosses uses the cross and column textures, Glitter uses the star4, streak and ground glow
    /// textures, and both styles use the spark texture.
    /// </summary>
    [Header("Texturas (Textures/Heal)")]
    public Texture2D crossTexture;
    public Texture2D sparkTexture;
    public Texture2D columnTexture;
    public Texture2D star4Texture;
    public Texture2D streakTexture;
    public Texture2D groundGlowTexture;
    /// <summary>
    /// Sets main.loop on every system and switches each burst-driven emitter to a constant
    /// rateOverTime.
    /// </summary>
    public bool loop;

    // Materiales creados (uno por sistema), destruidos al morir el visual.
    private readonly List<Material> _materials = new List<Material>(5);

    /// <summary>
    /// Disabling the component or its object ends the effect for good instead of pausing it;
    /// OnDestroy then releases the materials.
    /// </summary>
    private void OnDisable()
    {
        Destroy(gameObject);
    }

    // Libera los materiales creados.
    private void OnDestroy()
    {
        // Entries already destroyed compare equal to null in Unity and are skipped.
        for (int i = 0; i < _materials.Count; i++)
            if (_materials[i] != null)
                Destroy(_materials[i]);
        _materials.Clear();
    }

    private void Start()
    {
        // In FairyHealingAura the fields are assigned right after AddComponent, before Unity calls
        // Start, so the chosen style and sizes are the ones in effect here.
        if (style == Style.Crosses)
        {
            CreateColumn();
            CreateCrosses();
        }
        else
        {
            CreateGroundGlow();
            CreateStars();
            CreateStreaks();
        }
        CreateSparks();
    }

    // Material propio por sistema, creado vía MagicMaterials con la textura dada.
    private Material MakeMaterial(Texture2D tex)
    {
        Material mat = MagicMaterials.New(tex);
        mat.mainTexture = tex;
        return mat;
    }

    private ParticleSystem MakeSystem(string name, Texture2D tex, out ParticleSystemRenderer renderer)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // A newly added ParticleSystem can start playing at once, and Unity won't change
        // main.duration while it plays, so it is stopped and cleared before duration is set.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.duration = duration;
        main.loop = loop;
        // With world simulation, particles already emitted stay where they spawned when the
        // character moves; only new ones follow the parent.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startColor = color;
        renderer = go.GetComponent<ParticleSystemRenderer>();
        Material load = MakeMaterial(tex);
        // Each system gets its own material instance, assigned as sharedMaterial, so the renderer
        // does not make another copy.
        renderer.sharedMaterial = load;
        _materials.Add(load);
        return ps;
    }

    /// <summary>
    /// RGB stays at c; alpha rises from 0 to 1 over the first 20 % of a particle's life, holds
    /// until 60 %, then fades to 0 at the end.
    /// </summary>
    private static ParticleSystem.MinMaxGradient FadeInOut(Color c)
    {
        Gradient g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        return new ParticleSystem.MinMaxGradient(g);
    }

    private void CreateColumn()
    {
        ParticleSystem particleSystem = MakeSystem("Column", columnTexture, out ParticleSystemRenderer renderer);
        ParticleSystem.MainModule main = particleSystem.main;
        main.startLifetime = duration; main.startSpeed = 0f; main.startSize3D = true;
        // Separate X and Y sizes give a tall quad; for example, radius 0.65 and height 1.8 give a
        // 1.43 × 1.8 column.
        main.startSizeX = radius * 2.2f; main.startSizeY = height; main.startSizeZ = 1f; main.maxParticles = 3;
        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.rateOverTime = 0f;
        // Two overlapping particles are emitted at time 0 and live for the whole duration, within
        // the cap of 3.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 2) });
        // With the shape off, particles spawn at the system's origin, which is the character's
        // base.
        ParticleSystem.ShapeModule shape = particleSystem.shape; shape.enabled = false;
        ParticleSystem.ColorOverLifetimeModule col = particleSystem.colorOverLifetime;
        // The alpha of 0.5 caps the gradient, so the column is at most half as opaque as color.
        col.enabled = true; col.color = FadeInOut(new Color(color.r, color.g, color.b, 0.5f));
        renderer.renderMode = ParticleSystemRenderMode.VerticalBillboard;
        // The pivot is in units of particle size, so 0.5 raises the quad by half its height and
        // its bottom edge sits at the base.
        renderer.pivot = new Vector3(0f, 0.5f, 0f);
        particleSystem.Play();
    }

    // VFX "Crosses": cruces que ascienden desde la base del personaje.
    private void CreateCrosses()
    {
        ParticleSystem particleSystem = MakeSystem("Crosses", crossTexture, out ParticleSystemRenderer renderer);
        ParticleSystem.MainModule main = particleSystem.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
        main.maxParticles = 40;
        ParticleSystem.EmissionModule emission = particleSystem.emission;
        // Without loop, the bursts emit 6 + 5 + 4 = 15 crosses at 0, 0.25 and 0.5 s.
        emission.rateOverTime = loop ? 8f : 0f;
        if (!loop)
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 6), new ParticleSystem.Burst(0.25f, 5), new ParticleSystem.Burst(0.5f, 4) });
        ParticleSystem.ShapeModule shape = particleSystem.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        // Rotating -90° about X lays the circle flat, making a horizontal ring of spawn points 0.3
        // above the base.
        shape.radius = radius; shape.rotation = new Vector3(-90f, 0f, 0f); shape.position = new Vector3(0f, 0.3f, 0f);
        ParticleSystem.VelocityOverLifetimeModule vel = particleSystem.velocityOverLifetime;
        vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
        vel.y = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        // Only Y gets extra velocity, so the added drift is straight up, between 0.4 and 0.9 per
        // second.
        vel.x = vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        ParticleSystem.ColorOverLifetimeModule col = particleSystem.colorOverLifetime;
        col.enabled = true; col.color = FadeInOut(color);
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        particleSystem.Play();
    }

    // Base luminosa en el suelo.
    private void CreateGroundGlow()
    {
        ParticleSystem particleSystem = MakeSystem("GroundGlow", groundGlowTexture, out ParticleSystemRenderer renderer);
        ParticleSystem.MainModule main = particleSystem.main;
        main.startLifetime = duration; main.startSpeed = 0f;
        // For example, a radius of 0.6 gives a 2.1-wide glow; one particle covers the whole
        // duration.
        main.startSize = radius * 3.5f; main.maxParticles = 1;
        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
        ParticleSystem.ShapeModule shape = particleSystem.shape; shape.enabled = false;
        ParticleSystem.ColorOverLifetimeModule col = particleSystem.colorOverLifetime;
        col.enabled = true; col.color = FadeInOut(new Color(color.r, color.g, color.b, 0.6f));
        renderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        // Lifted 0.05 so the flat glow doesn't sit exactly at the character's base height.
        particleSystem.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        particleSystem.Play();
    }

    // VFX "Glitter": destellos de cura.
    private void CreateStars()
    {
        ParticleSystem particleSystem = MakeSystem("Stars", star4Texture, out ParticleSystemRenderer renderer);
        ParticleSystem.MainModule main = particleSystem.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.25f);
        main.maxParticles = 50;
        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.rateOverTime = loop ? 14f : 0f;
        if (!loop)
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 10), new ParticleSystem.Burst(0.2f, 8), new ParticleSystem.Burst(0.45f, 6) });
        ParticleSystem.ShapeModule shape = particleSystem.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // For height 2.2, the box is 1.76 tall and centred at 0.99, so stars appear between about
        // 0.11 and 1.87 above the base.
        shape.scale = new Vector3(radius * 2f, height * 0.8f, radius * 2f);
        shape.position = new Vector3(0f, height * 0.45f, 0f);
        ParticleSystem.SizeOverLifetimeModule size = particleSystem.sizeOverLifetime;
        size.enabled = true;
        // The size peaks at 20 %, dips to 40 % size at 40 %, peaks again at 60 % and shrinks to
        // zero, which makes each star twinkle twice.
        AnimationCurve curve = new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.2f, 1f), new Keyframe(0.4f, 0.4f),
            new Keyframe(0.6f, 1f), new Keyframe(1f, 0f));
        size.size = new ParticleSystem.MinMaxCurve(1f, curve);
        ParticleSystem.ColorOverLifetimeModule col = particleSystem.colorOverLifetime;
        col.enabled = true; col.color = FadeInOut(color);
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        particleSystem.Play();
    }

    // Rayos verticales suaves.
    private void CreateStreaks()
    {
        ParticleSystem particleSystem = MakeSystem("Streaks", streakTexture, out ParticleSystemRenderer renderer);
        ParticleSystem.MainModule main = particleSystem.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
        main.maxParticles = 30;
        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.rateOverTime = loop ? 6f : 0f;
        if (!loop)
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 8), new ParticleSystem.Burst(0.3f, 5) });
        ParticleSystem.ShapeModule shape = particleSystem.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        // A hemisphere of half the radius, placed at 40 % of the height and rotated like the
        // circles, shoots fast streaks (speed 2 to 4) outward.
        shape.radius = radius * 0.5f; shape.position = new Vector3(0f, height * 0.4f, 0f);
        shape.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.ColorOverLifetimeModule col = particleSystem.colorOverLifetime;
        // The colour is pushed 40 % toward white, so the streaks look paler than the crosses or
        // stars.
        col.enabled = true; col.color = FadeInOut(Color.Lerp(color, Color.white, 0.4f));
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        // Stretch mode lengthens each particle along its velocity: its length is lengthScale 2
        // times its size, plus 0.12 times its speed.
        renderer.velocityScale = 0.12f; renderer.lengthScale = 2f;
        particleSystem.Play();
    }

    private void CreateSparks()
    {
        ParticleSystem particleSystem = MakeSystem("Sparks", sparkTexture, out ParticleSystemRenderer renderer);
        ParticleSystem.MainModule main = particleSystem.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
        // This replaces the startColor set in MakeSystem with color blended 70 % toward white; the
        // white gradient below then changes only alpha.
        main.startColor = Color.Lerp(color, Color.white, 0.7f);
        main.maxParticles = 60;
        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.rateOverTime = loop ? 15f : 0f;
        if (!loop)
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 20), new ParticleSystem.Burst(0.4f, 12) });
        ParticleSystem.ShapeModule shape = particleSystem.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = radius * 1.3f; shape.rotation = new Vector3(-90f, 0f, 0f);
        // The ring is 1.3 times the radius, so sparks start just outside the crosses' ring, 0.8
        // above the base, and drift upward.
        shape.position = new Vector3(0f, 0.8f, 0f);
        ParticleSystem.VelocityOverLifetimeModule vel = particleSystem.velocityOverLifetime;
        vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
        vel.y = new ParticleSystem.MinMaxCurve(0.2f, 0.7f);
        vel.x = vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        ParticleSystem.ColorOverLifetimeModule col = particleSystem.colorOverLifetime;
        col.enabled = true; col.color = FadeInOut(Color.white);
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        particleSystem.Play();
    }
}
