/*
 * Builds the gravity-spell presentations. Most entry points check ElementalVfxRpc.IsPlaying. When
 * it is false they forward their arguments through ElementalVfxRpc.Send and return; otherwise they
 * build particle systems, lights and line renderers locally, unless running headless or with
 * custom effects off. GravityCastVisual groups a rock field, an optional sphere and air fronts
 * under one GameObject, and its OnDisable tears all of them down; a static registry lets ClearAll
 * stop any that are left. GravityPresentationResources loads rock meshes and a stone material for
 * GravityRockField, and Cleanup releases them. Materials created for each effect are destroyed on
 * the same timer as their GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    // Transient local presentation only.  DE/MP timing remains authoritative.
    internal sealed class GravityCastVisual : MonoBehaviour
    {
        /// <summary>
        /// The three sub-effects owned by this component. OnDisable stops or destroys each one and
        /// nulls it, so a second disable does nothing.
        /// </summary>
        Visuals.GravityRockField _rocks;
        Visuals.AirWarp _heldAir;
        SpellSphereVisual _sphere;
        /// <summary>
        /// When set, this is used for the death subscription, for the captured follow target and
        /// for re-centring in Front.
        /// </summary>
        Character _actor;
        Vector3 _center;
        GravityCastStyle _style;
        /// <summary>
        /// _born is Time.time at creation. Update and Front measure elapsed time from it.
        /// </summary>
        float _radius, _duration, _born;
        /// <summary>
        /// Registry of live instances. Local adds to it and OnDisable removes from it, so ClearAll
        /// can reach presentations that have not yet timed out.
        /// </summary>
        static readonly System.Collections.Generic.List<GravityCastVisual> Active = new System.Collections.Generic.List<GravityCastVisual>();

        internal static void Cast(Vector3 center, float radius, float duration, GravityCastStyle style, Character actor = null)
        {
            // Style travels as a float in the fifth numeric slot, and the actor as its ZDOID, or
            // default when there is no actor.
            ElementalVfxRpc.Send(PRIRONOR.Magic.Execution.Vfx.ElementalVisual.GravityCast, center, default, radius, duration, (float)style, 0f, default, default, "", actor != null ? actor.GetZDOID() : default, default);
        }

        internal static GravityCastVisual Local(UnityEngine.Vector3 center, float radius, float duration, GravityCastStyle style, Character actor = null, UnityEngine.Transform lifetime = null)
        {
            // The headless check comes before the audio, so no sound plays without graphics. The
            // CustomEffects check comes after it, so sound still plays with custom effects off
            // even though null is returned.
            if (ElementalVfxRpc.Headless) return null;
            // Pressure and Sky share the pressure sound, with the flag set only for Sky. Captured
            // plays nothing here, and every other style plays a pulse.
            if (style == GravityCastStyle.Pressure || style == GravityCastStyle.Sky) GravityMagicAudio.Pressure(center, style == GravityCastStyle.Sky);
            else if (style != GravityCastStyle.Captured) GravityMagicAudio.Pulse(center, true);
            if (!MagicVfxSettings.CustomEffects) return null;
            GameObject go = new GameObject("MT_MagicGravityPresentation"); go.transform.position = center;
            // A lifetime Transform takes priority over the actor. worldPositionStays keeps the
            // object at center after parenting.
            if (lifetime != null) go.transform.SetParent(lifetime, true);
            else if (actor != null) go.transform.SetParent(actor.transform, true);   // life is tied to the actor Transform
            GravityCastVisual gcv = go.AddComponent<GravityCastVisual>(); gcv._center = center; gcv._radius = radius; gcv._duration = duration; gcv._born = Time.time; gcv._style = style; gcv._actor = actor;
            Active.Add(gcv);                                                          // scene-exit cleanup registry (ClearAll)
            // OnDisable removes this with a new delegate for the same method and target, which
            // matches because delegate equality compares target and method.
            if (actor != null) actor.m_onDeath += new System.Action(gcv.Stop);       // dying ends a presentation still inside its cast duration
            // Only Gravity and Pull count as cosmic, and only they get the pulsing sphere.
            bool cosmic = style == GravityCastStyle.Gravity || style == GravityCastStyle.Pull;
            // Pull maps to Pull, Repel to Push, Pressure and Sky to Down, and any other style,
            // such as Gravity, Well or Captured, to Orbit.
            PRIRONOR.Visuals.GravityRockField.Motion motion = style == GravityCastStyle.Pull ? PRIRONOR.Visuals.GravityRockField.Motion.Pull
                : style == GravityCastStyle.Repel ? PRIRONOR.Visuals.GravityRockField.Motion.Push
                : (style == GravityCastStyle.Pressure || style == GravityCastStyle.Sky) ? PRIRONOR.Visuals.GravityRockField.Motion.Down
                : PRIRONOR.Visuals.GravityRockField.Motion.Orbit;
            // Captured with an actor passes the actor's Transform to the rock field and uses 12
            // rocks; every other case passes null and uses 24.
            gcv._rocks = Visuals.GravityRockField.Show(center, radius, duration, motion, style == GravityCastStyle.Captured && actor != null ? actor.transform : null,
                style == GravityCastStyle.Captured ? 12 : 24, 0f);
            // Update drives this sphere's centre and radius on every frame.
            if (cosmic) gcv._sphere = SpellSphereVisual.Create(center, radius, duration, GravityVisuals.Purple, null, false, "MT_GravitySpellPulse", false, 0.35f, false, false, false, false, false);
            // Captured with an actor gets a held-air warp at half the actor's height instead of
            // fronts. Captured without an actor falls through to Front like the other styles.
            if (style == GravityCastStyle.Captured && actor != null)
            {
                gcv._heldAir = Visuals.AirWarp.Follow(actor.transform, duration, radius, 0.55f, actor.GetHeight() * 0.5f, false);
                if (gcv._heldAir != null) gcv._heldAir.SetHeldTint(PRIRONOR.Visuals.GravityAirFronts.Purple);
            }
            else gcv.Front();
            // Well repeats Front every 0.6 s after the immediate call. For example, a 3 s Well
            // fires fronts at 0, 0.6, 1.2, 1.8 and 2.4 s.
            if (style == GravityCastStyle.Well) gcv.InvokeRepeating("Front", 0.6f, 0.6f);
            // If Stop runs earlier, for example on death, CancelInvoke in OnDisable drops this
            // pending call.
            gcv.Invoke(nameof(Stop), duration);
            return gcv;
        }

        private void Front()
        {
            // If custom effects are turned off during a cast, the next repeating Front ends the
            // presentation.
            if (!MagicVfxSettings.CustomEffects) { Stop(); return; }
            // Captured fronts follow the actor's current position instead of the cast point.
            if (_style == GravityCastStyle.Captured && _actor != null) _center = _actor.transform.position;
            // Sky and Pressure use downward fronts. The others use radial fronts, and the boolean
            // is false only for Gravity.
            if (_style == GravityCastStyle.Sky || _style == GravityCastStyle.Pressure) Visuals.GravityAirFronts.Downward(_center, _radius);
            else { Visuals.GravityAirFronts.Radial(_center, _radius, _style != GravityCastStyle.Gravity, Visuals.GravityAirFronts.Purple); }
            // The 0.5 s guard silences the immediate first call, since Local has already played a
            // pulse. The repeating calls from 0.6 s onward each add one.
            if (_style == GravityCastStyle.Well && Time.time - _born > 0.5f) GravityMagicAudio.Pulse(_center, false);
        }

        void Update()
        {
            // The sphere's radius comes from GravityRockField.PulseRadius for the elapsed time.
            // The floor of 0.001 keeps it from ever collapsing to zero.
            if (_sphere != null)
                _sphere.SetExternalFrame(_center, Mathf.Max(0.001f, Visuals.GravityRockField.PulseRadius(Time.time - _born, _radius, _style == GravityCastStyle.Pull)));
        }

        internal void Stop()
        {
            // Unity's overloaded equality is true once the object is destroyed, for example when a
            // death callback arrives after the timed Stop.
            if (this == null) return;
            // Deactivating first runs OnDisable at once, so the sub-effects end this frame instead
            // of waiting for the deferred Destroy.
            gameObject.SetActive(false);
            Object.Destroy(gameObject);
        }

        void OnDisable()
        {
            // Cancels both the pending Stop and the repeating Front.
            CancelInvoke();
            if (_heldAir != null) Object.Destroy(_heldAir.gameObject);
            _heldAir = null;
            if (_rocks != null) _rocks.Stop();
            _rocks = null;
            if (_sphere != null) _sphere.Close(false);
            _sphere = null;
            if (_actor != null) _actor.m_onDeath -= new System.Action(Stop);
            _actor = null;
            Active.Remove(this);
        }

        internal static void ClearAll()
        {
            // Stop triggers OnDisable, which removes entries from Active during the loop. Walking
            // backwards keeps the remaining indices valid. Clear then drops any entries still
            // held, such as destroyed ones skipped by the null check.
            for (int i = Active.Count - 1; i >= 0; i--)
                if (Active[i] != null) Active[i].Stop();
            Active.Clear();
        }
    }

    /// <summary>
    /// Owns the rock meshes and stone material shared by all gravity casts, from Preload until
    /// Cleanup.
    /// </summary>
    internal static class GravityPresentationResources
    {
        static Mesh[] _meshes;
        static Material _stone;

        internal static void Preload(Transform parent)
        {
            if (ElementalVfxRpc.Headless) return;
            // Loading runs only while _meshes is null. The rock field and audio initialisation
            // below run on every call that gets past this block.
            if (_meshes == null)
            {
                string[] names = { "roca_gravedad_01", "roca_gravedad_02", "roca_gravedad_03", "roca_gravedad_04", "roca_gravedad_05", "roca_gravedad_06", "roca_gravedad_07", "roca_gravedad_08" };
                _meshes = new Mesh[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    List<string> log;
                    // Each mesh is read from this assembly's embedded geometry by name. Cleanup
                    // checks every slot for null before destroying it.
                    _meshes[i] = PRIRONOR.Visuals.EmbeddedObjGeometry.LoadMesh(typeof(GravityPresentationResources).Assembly, names[i], out log);
                }
                Material source = PRIRONOR.Visuals.BundleMaterials.Material("MT_CrackedStone", "mt_earth");
                // A missing bundle material returns early, skipping both the rock field and the
                // audio initialisation on this call.
                if (source == null)
                {
                    Debug.LogWarning("MT.Magic: gravity cracked-stone material unavailable.");
                    return;
                }
                // Tinting is applied to a copy, so the bundle's source material keeps its own
                // colours.
                _stone = MagicMaterials.Counted(new Material(source));
                _stone.SetColor("_HotColor", new Color(0.58f, 0.43f, 0.26f, 1f));
                _stone.SetColor("_CoolColor", new Color(0.24f, 0.18f, 0.13f, 1f));
                _stone.SetFloat("_Heat", 0.15f);
            }
            PRIRONOR.Visuals.GravityRockField.Initialize(_meshes, _stone, 192);
            GravityMagicAudio.Initialize(parent);
        }

        internal static void Cleanup()
        {
            // Live presentations stop first, so their OnDisable can still stop their rock fields
            // before the field system is cleaned up.
            GravityCastVisual.ClearAll();
            PRIRONOR.Visuals.GravityRockField.Cleanup();
            GravityMagicAudio.Cleanup();
            if (_meshes != null)
            {
                for (int i = 0; i < _meshes.Length; i++)
                    if (_meshes[i] != null) Object.Destroy(_meshes[i]);
            }
            if (_stone != null) Object.Destroy(_stone);
            // Nulling the fields lets a later Preload load the meshes and material again.
            _meshes = null;
            _stone = null;
        }
    }

    internal static class GravityPressureVisual
    {
        /// <summary>
        /// Sets the number of falling emit points, the fragment particle cap and the number of ring
        /// particles.
        /// </summary>
        const int Fragments = 32;

        internal static void Cast(Vector3 center, float radius)
        {
            // Outside play mode only the centre and radius are sent, and the other numeric slots
            // stay zero.
            if (!ElementalVfxRpc.IsPlaying) { ElementalVfxRpc.Send(PRIRONOR.Magic.Execution.Vfx.ElementalVisual.GravityPressure, center, default, radius, 0f, 0f, 0f, default, default, "", default, default); return; }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            ParticleSystem dust = MagicParticles.Spawn(center, new MagicParticles.Config { ColorA = new Color(0.46f, 0.41f, 0.35f, 0.32f), ColorB = new Color(0.64f, 0.58f, 0.48f, 0.2f), LifeMin = 0.6f, LifeMax = 0.9f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.18f, SizeMax = 0.4f, Radius = 0f, Additive = false, Grow = 1.4f, Max = 80 }, null);
            ParticleSystem fragments = MagicParticles.Spawn(center, new MagicParticles.Config { ColorA = new Color(0.3f, 0.28f, 0.25f), ColorB = new Color(0.49f, 0.45f, 0.39f), LifeMin = 0.55f, LifeMax = 0.75f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.05f, SizeMax = 0.11f, Radius = 0f, Additive = false, Gravity = 0.7f, Max = Fragments }, null);
            // If either system fails to spawn, the whole effect is skipped, including the delayed
            // ring.
            if (dust == null || fragments == null) return;
            for (int i = 0; i < Fragments; i++)
            {
                // Picks a random point in the disc of the given radius, snapped to the ground
                // height when ZoneSystem exists.
                Vector2 offset = Random.insideUnitCircle * radius;
                Vector3 ground = center + new Vector3(offset.x, 0f, offset.y);
                if (ZoneSystem.instance != null) ground.y = ZoneSystem.instance.GetGroundHeight(ground);
                // The inward vector is not normalised, so drift grows with distance. A point 4 m
                // out moves inward at 4 × 0.55 = 2.2 m/s.
                Vector3 inward = Vector3.ProjectOnPlane(center - ground, Vector3.up);
                ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams { position = ground + Vector3.up * Random.Range(0.5f, 1.4f), velocity = inward * 0.55f + Vector3.down * Random.Range(1.2f, 2.1f) };
                // Each point emits 2 dust particles and 1 fragment, giving 64 dust particles under
                // their cap of 80 and 32 fragments at their cap.
                dust.Emit(emit, 2);
                fragments.Emit(emit, 1);
            }
            // The ring follows 0.35 s later and checks CustomEffects again, since the setting may
            // change in between.
            MagicScheduler.After(0.35f, new System.Action(() =>
            {
                if (!MagicVfxSettings.CustomEffects) return;
                ParticleSystem ring = MagicParticles.Spawn(center, new MagicParticles.Config { ColorA = new Color(0.51f, 0.45f, 0.37f, 0.28f), ColorB = new Color(0.66f, 0.59f, 0.48f, 0.15f), LifeMin = 0.5f, LifeMax = 0.8f, SpeedMin = 0f, SpeedMax = 0f, SizeMin = 0.3f, SizeMax = 0.65f, Radius = 0f, Additive = false, Grow = 1.7f, Max = 48 }, null);
                if (ring == null) return;
                for (int i = 0; i < Fragments; i++)
                {
                    // Spreads the 32 directions evenly around the circle, 11.25 degrees apart.
                    float angle = i * Mathf.PI * 2f / Fragments;
                    Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // Particles start 0.5 m out and 0.12 m up and move outward at radius × 1.1.
                    // With radius 4 that is 4.4 m/s.
                    ring.Emit(new ParticleSystem.EmitParams { position = center + dir * 0.5f + Vector3.up * 0.12f, velocity = dir * radius * 1.1f }, 1);
                }
            }));
        }
    }

    internal static class GravityVisuals
    {
        /// <summary>
        /// Attaches a looping purple aura to the target and replaces any existing MT_GravedadAura
        /// child, so repeated casts do not stack.
        /// </summary>
        public static void Gravity(Character target, float duration, float radius = 0.7f)
        {
            if (target == null) return;
            // Here duration goes in the first numeric slot and radius in the second, the reverse
            // of the position-based calls.
            if (!ElementalVfxRpc.IsPlaying) { ElementalVfxRpc.Send(PRIRONOR.Magic.Execution.Vfx.ElementalVisual.GravityAura, target.transform.position, default, duration, radius, 0f, 0f, default, default, "", target.GetZDOID(), default); return; }
            if (target == null || !MagicVfxSettings.CustomEffects) return;
            CharacterMagicVisualLifetime.Bind(target);
            Transform old = target.transform.Find("MT_GravedadAura");
            if (old != null) Object.Destroy(old.gameObject);
            GameObject go = new GameObject("MT_GravedadAura");
            go.transform.SetParent(target.transform, false); go.transform.localPosition = Vector3.up * 0.9f;
            Visuals.ArcaneAuraParticles.Attach(go.transform, target, Purple, duration);
            // The new system is stopped and cleared so that the module setup below takes effect
            // before Play starts emission.
            ParticleSystem ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main; main.loop = true; main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2f); main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.18f); main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.14f); main.startColor = new ParticleSystem.MinMaxGradient(Purple, new Color(0.4f, 0.2f, 0.9f, 1f)); main.simulationSpace = ParticleSystemSimulationSpace.Local; main.maxParticles = 90;
            ParticleSystem.EmissionModule em = ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(22f);
            // Rotating the circle 90 degrees on X lays it flat, giving a horizontal band of the
            // given radius around the body.
            ParticleSystem.ShapeModule shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = radius; shape.radiusThickness = 0.12f; shape.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalY = new ParticleSystem.MinMaxCurve(-1.6f, 2.4f); vel.y = new ParticleSystem.MinMaxCurve(-0.2f, 0.35f); vel.x = vel.z = vel.orbitalX = vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime; col.enabled = true;
            // Alpha rises to 0.95 at 18% of a particle's life, eases to 0.65 at 78%, then fades to
            // zero.
            Gradient g = new Gradient(); g.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.95f, 0.18f), new GradientAlphaKey(0.65f, 0.78f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>(); rend.renderMode = ParticleSystemRenderMode.Billboard; rend.sharedMaterial = MagicMaterials.New(MagicMaterials.Tex("heal_spark"), Purple);
            Light l = go.AddComponent<Light>(); l.color = Purple; l.range = 2.5f; l.intensity = 0.9f;
            // The GameObject and this call's own material both outlive the aura by 0.3 s.
            ps.Play(); Object.Destroy(go, duration + 0.3f); Object.Destroy(rend.sharedMaterial, duration + 0.3f);
        }
        /// <summary>
        /// Plays a single burst of count particles, clamped to 1..120, so 200 becomes 120 and 0
        /// becomes 1. Speed scales with radius: radius 0.5 gives 0.175 to 0.55 m/s.
        /// </summary>
        public static void GravityPoint(Vector3 point, float radius, int count = 48)
        {
            if (!ElementalVfxRpc.IsPlaying) { ElementalVfxRpc.Send(PRIRONOR.Magic.Execution.Vfx.ElementalVisual.GravityPoint, point, default, radius, count, 0f, 0f, default, default, "", default, default); return; }
            if (!MagicVfxSettings.CustomEffects) return;
            GameObject go = new GameObject("MT_GravedadImpacto"); go.transform.position = point;
            ParticleSystem ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main; main.loop = false; main.duration = 0.2f; main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.25f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 0.35f, radius * 1.1f); main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(Purple, new Color(0.45f, 0.2f, 1f, 1f)); main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(0f); em.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(count, 1, 120)) });
            ParticleSystem.ShapeModule sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = radius * 0.15f;
            ParticleSystem.NoiseModule noise = ps.noise; noise.enabled = true; noise.strength = new ParticleSystem.MinMaxCurve(0.45f); noise.frequency = 1.1f;
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>(); rend.sharedMaterial = MagicMaterials.New(MagicMaterials.Tex("heal_spark"), Purple);
            ps.Play(); Object.Destroy(go, 2f); Object.Destroy(rend.sharedMaterial, 2f);
            // Glow checks IsPlaying again. Here it is already true, so the glow is built locally.
            Glow(point, radius);
        }
        public static void Glow(Vector3 point, float radius)
        {
            if (!ElementalVfxRpc.IsPlaying) { ElementalVfxRpc.Send(PRIRONOR.Magic.Execution.Vfx.ElementalVisual.GravityGlow, point, default, radius, 0f, 0f, 0f, default, default, "", default, default); return; }
            if (!MagicVfxSettings.CustomEffects) return;
            GameObject go = new GameObject("MT_Glow"); go.transform.position = point;
            // The light's range has a floor of 3 m: radius 1 gives 3, radius 4 gives 6.4.
            Light l = go.AddComponent<Light>(); l.color = Purple; l.range = Mathf.Max(3f, radius * 1.6f); l.intensity = 2.2f;
            LineRenderer ring = go.AddComponent<LineRenderer>(); ring.useWorldSpace = false; ring.loop = true; ring.positionCount = 48; ring.widthMultiplier = 0.06f;
            Material m = MagicMaterials.New(Texture2D.whiteTexture, Purple); ring.sharedMaterial = m;
            // GravityRingVisual animates the ring for 1.2 s, and the object and material are
            // destroyed at 1.3 s.
            go.AddComponent<GravityRingVisual>().Init(radius, l, ring);
            Object.Destroy(go, 1.3f);
            // The ring material is a Unity asset and must be destroyed explicitly.
            Object.Destroy(m, 1.3f);
        }
        /// <summary>
        /// Draws a line that is shaped once and never updated, and removes it after 0.45 s.
        /// </summary>
        public static void GravityPull(Vector3 from, Vector3 to)
        {
            if (!ElementalVfxRpc.IsPlaying) { ElementalVfxRpc.Send(PRIRONOR.Magic.Execution.Vfx.ElementalVisual.GravityPull, from, to, 0f, 0f, 0f, 0f, default, default, "", default, default); return; }
            if (!MagicVfxSettings.CustomEffects) return;
            GameObject go = new GameObject("MT_GravedadAtraccion"); LineRenderer line = go.AddComponent<LineRenderer>(); line.useWorldSpace = true; line.positionCount = 12; line.widthMultiplier = 0.13f; line.endColor = line.startColor = Purple;
            line.sharedMaterial = MagicMaterials.New(MagicMaterials.Tex("heal_streak"), Purple);
            // sin(t × 4π) gives two full waves along the 12 points with 0.08 m amplitude. The
            // Time.time term only shifts the phase at creation.
            for (int i = 0; i < line.positionCount; i++) { float t = i / (float)(line.positionCount - 1); float wave = Mathf.Sin(t * Mathf.PI * 4f + Time.time * 7f) * 0.08f; line.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.up * wave); }
            Object.Destroy(go, 0.45f); Object.Destroy(line.sharedMaterial, 0.45f);
        }
        /// <summary>
        /// Shared tint used by every gravity effect in this file, including GravityRingVisual and
        /// ObjectHandlingVisual.
        /// </summary>
        internal static readonly Color Purple = new Color(0.7f, 0.35f, 1f, 1f);

        // Leaf wind around the target's feet.
        public static void WindFeet(Character target, float duration)
        {
            // The second null check below runs after the play-mode branch, on the local path.
            if (target == null) return;
            if (!ElementalVfxRpc.IsPlaying) { ElementalVfxRpc.Send(PRIRONOR.Magic.Execution.Vfx.ElementalVisual.WindFeet, target.transform.position, default, duration, 0f, 0f, 0f, default, default, "", target.GetZDOID(), default); return; }
            if (target == null || !MagicVfxSettings.CustomEffects) return;
            CharacterMagicVisualLifetime.Bind(target);
            // Removes a previous MT_VientoPies child before attaching new wind spirits.
            Transform old = target.transform.Find("MT_VientoPies");
            if (old != null) Object.Destroy(old.gameObject);
            WindFeetSpirits.Attach(target, duration, WindVfx.LeafTexture());
        }
    }
    /*<summary>RETAINED as local rotating-ring presentation.</summary>*/
    internal sealed class GravityRingVisual : MonoBehaviour
    {
        float _radius, _elapsed;
        Light _light;
        LineRenderer _ring;

        public void Init(float r, Light light, LineRenderer ring)
        {
            // Radii below 0.6 are raised to 0.6, so a tiny glow still shows a visible ring.
            _radius = Mathf.Max(0.6f, r);
            _light = light;
            _ring = ring;
        }

        void Update()
        {
            _elapsed += Time.deltaTime;
            // f goes from 0 to 1 over 1.2 s. At 0.6 s f is 0.5, so a ring starting at 2 m has a
            // radius of 2 − 0.25 × 1.9 = 1.525 m.
            float f = Mathf.Clamp01(_elapsed / 1.2f);
            // Collapse inward and fade out.
            float radius = Mathf.Lerp(_radius, 0.1f, f * f);
            // Uses 48 points, matching the positionCount set in Glow. The ring spins at 3 rad/s
            // and bobs 0.05 m in three bumps per turn.
            for (int i = 0; i < 48; i++)
            {
                float a = i * Mathf.PI * 2f / 48f + _elapsed * 3f;
                _ring.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a * 3f) * 0.05f, Mathf.Sin(a) * radius));
            }
            Color c = new Color(GravityVisuals.Purple.r, GravityVisuals.Purple.g, GravityVisuals.Purple.b, 1f - f);
            _ring.startColor = c; _ring.endColor = c;
            // Light intensity fades with the ring and flickers by ±25% at 18 rad/s.
            if (_light != null) _light.intensity = 2.2f * (1f - f) * (0.75f + 0.25f * Mathf.Sin(_elapsed * 18f));
        }
    }
    /// <summary>
    /// Draws a purple strand from a player to a held rigidbody. The owner must call Tick for the
    /// strand to follow either end.
    /// </summary>
    internal sealed class ObjectHandlingVisual : MonoBehaviour
    {
        Player _caster;
        Rigidbody _body;
        LineRenderer _line;
        UnityEngine.Material _material;

        internal static ObjectHandlingVisual Create(Player caster, Rigidbody body)
        {
            // Returns null headless or with custom effects off, so callers must handle a missing
            // visual.
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return null;
            GameObject go = new GameObject("MT_ObjectHandlingStrand");
            ObjectHandlingVisual v = go.AddComponent<ObjectHandlingVisual>();
            v._caster = caster; v._body = body;
            v._line = go.AddComponent<LineRenderer>(); v._line.useWorldSpace = true; v._line.positionCount = 12; v._line.widthMultiplier = 0.045f;
            v._material = MagicMaterials.New(MagicMaterials.Tex("heal_streak"), GravityVisuals.Purple);
            v._line.sharedMaterial = v._material; v._line.startColor = GravityVisuals.Purple; v._line.endColor = new Color(0.45f, 0.25f, 0.7f, 0.40f);
            // Positions the strand at once so it does not show at the origin before the first
            // external Tick.
            v.Tick();
            // Marks the grab with a small 16-particle burst at the body's centre of mass.
            GravityVisuals.GravityPoint(body.worldCenterOfMass, 0.5f, 16);
            return v;
        }

        internal void Tick()
        {
            if (_body == null || _caster == null || _line == null) return;
            // The strand starts 0.35 m to the caster's right of their centre point.
            Vector3 a = _caster.GetCenterPoint() + _caster.transform.right * 0.35f;
            Vector3 b = _body.worldCenterOfMass;
            for (int i = 0; i < 12; i++)
            {
                float t = i / 11f;
                // A sine arch lifts the middle of the strand by up to 0.12 m at t = 0.5.
                _line.SetPosition(i, Vector3.Lerp(a, b, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.12f));
            }
        }

        /// <summary>
        /// Frees the material this component created in Create.
        /// </summary>
        void OnDestroy() { if (_material != null) Object.Destroy(_material); }
    }
    /// <summary>
    /// Encloses a target in a zero-gravity shell and a captured rock presentation that lives as
    /// long as the shell.
    /// </summary>
    internal static class ZeroGravitySphere
    {
        internal static void Show(Character target, float duration)
        {
            if (target == null) return;
            // For height 1.8 and radius 0.5, max(max(1, 1.8), 1.0) × 0.675 = 1.215. For height 0.6
            // and radius 0.8, the result is 1.6 × 0.675 = 1.08.
            float h = Mathf.Max(Mathf.Max(1f, target.GetHeight()), target.GetRadius() * 2f) * 0.675f;
            SpellSphereVisual shell = SpellSphereVisual.Create(target.transform.position, h, duration, GravityVisuals.Purple, target, true, "MT_GravedadCero",
                true, 0.35f, false, false, true, false, false);
            // Passing the shell's Transform as lifetime parents the presentation to the shell
            // rather than to the target.
            if (shell != null) GravityCastVisual.Local(target.transform.position, h, duration, GravityCastStyle.Captured, target, shell.transform);
        }
    }
}
