/*
 * Builds client-side magic effects for characters and projectiles out of GameObjects, particle
 * systems, lights and textured sphere meshes. Each CharacterMagicVisuals entry point checks
 * ElementalVfxRpc.IsPlaying. When that is false it packs its arguments into ElementalVfxRpc.Send
 * and builds nothing locally. ChargeOrb is a self-contained orb whose colour, spin, emission and
 * light follow a single Heat value. ElementalProjectileVisual has the owning peer write projectile
 * look settings into the ZDO and apply them locally. Other peers poll until a ready flag appears,
 * then apply the same values exactly once.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx {
    internal static class CharacterMagicVisuals {
        /// <summary>
        /// A default (0,0,0,0) colour is treated as unset, so fully transparent black cannot be
        /// requested and falls back to HealingColor. The loop flag travels over RPC as b = 1f or
        /// 0f.
        /// </summary>
        internal static void Heal (Character target, float duration = 1.5f, Color color = default, bool loop = false) {
            if (target == null) return;
            if (color == default) color = HealingColor;
            if (!ElementalVfxRpc.IsPlaying) {
                ElementalVfxRpc.Send(ElementalVisual.Heal, target.transform.position, a: duration, b: loop ? 1f : 0f, first: color, actor: target.GetZDOID());
                return;
            }
            // Headless instances and disabled custom effects stop here, after the RPC branch, so
            // they build no GameObjects.
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            CharacterMagicVisualLifetime.Bind(target);
            // Removes any existing looping effect first, so StopRegeneration's Find by name only
            // ever meets the newest regeneration child.
            if (loop) StopRegeneration(target);
            var go = new GameObject(loop ? "MT_RegenerationVFX" : "MT_HealVFX");
            // Parenting with worldPositionStays false keeps the effect at the character's local
            // origin and makes it follow the character.
            go.transform.SetParent(target.transform, false);
            PRIRONOR.Visuals.ArcaneAuraParticles.Attach(go.transform, target, color, duration);
            var v = go.AddComponent<HealingVisual>();
            v.style = HealingVisual.Style.Glitter;
            v.color = color;
            v.duration = duration;
            v.loop = loop;
            v.crossTexture = MagicMaterials.Tex("heal_cross");
            v.sparkTexture = MagicMaterials.Tex("heal_spark");
            v.columnTexture = MagicMaterials.Tex("heal_column");
            v.star4Texture = MagicMaterials.Tex("heal_star4");
            v.streakTexture = MagicMaterials.Tex("heal_streak");
            v.groundGlowTexture = MagicMaterials.Tex("heal_ground_glow");
            // Particles start one unit above the feet, inside a 0.9 radius. The burst of 25 and
            // the rate of 40/s run for the effect duration, and negative gravity lets them drift
            // upward.
            MagicParticles.Spawn(
                target.transform.position + Vector3.up, new MagicParticles.Config {
                    ColorA = color,
                    ColorB = new Color(1f, 0.95f, 0.7f), LifeMin = 1.2f, LifeMax = 2f,
                    SpeedMin = 0.2f, SpeedMax = 0.6f, SizeMin = 0.05f, SizeMax = 0.14f,
                    Radius = 0.9f, Rate = 40f, Duration = duration, Gravity = -0.12f, Burst = 25
                }, go.transform);
            var lg = new GameObject("MT_LuzCura");
            lg.transform.SetParent(go.transform, false);
            // The light sits 1.2 units above the effect root and lights the area around the target
            // without casting shadows.
            lg.transform.localPosition = Vector3.up * 1.2f;
            var l = lg.AddComponent<Light>();
            l.color = color; l.range = 5f; l.intensity = 1.8f; l.shadows = LightShadows.None;
            // Destruction is scheduled at creation time, duration + 2 seconds later, for example
            // 3.5 s for the default 1.5 s.
            Object.Destroy(go, duration + 2f);
        }

        /// <summary>
        /// Removes only the child named MT_RegenerationVFX, which looping Heal calls create.
        /// One-shot heal effects are left alone.
        /// </summary>
        internal static void StopRegeneration (Character target) {
            if (target == null) return;
            if (!ElementalVfxRpc.IsPlaying) {
                ElementalVfxRpc.Send(ElementalVisual.HealStop, target.transform.position, actor: target.GetZDOID());
                return;
            }
            var old = target.transform.Find("MT_RegenerationVFX");
            if (old != null) {
                // Destroy takes effect at the end of the frame, so the child is detached first. A
                // Heal call in the same frame then cannot find the old object by name.
                old.SetParent(null, true);
                Object.Destroy(old.gameObject);
            }
        }

        /// <summary>
        /// Removes the stone skin through its own RemoveLocal. It then destroys every direct child
        /// that carries a HealingVisual or ElectricVisual, or has one of the two listed names.
        /// </summary>
        internal static void Cleanup (Character target) {
            if (target != null) {
                var stone = target.GetComponent<StoneSkinVisual>();
                if (stone != null)
                    stone.RemoveLocal();
            }
            if (target == null) return;
            var t = target.transform;
            // Children are walked from the last index down to the first.
            for (int i = t.childCount - 1; i >= 0; i--) {
                var c = t.GetChild(i);
                if (c.GetComponent<HealingVisual>() != null || c.GetComponent<ElectricVisual>() != null
                    || c.name == "MT_GravedadAura" || c.name == "MT_VientoPies")
                    Object.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Plays a short hand burst at a world point with no parent and no character. Only the
        /// position is sent over RPC.
        /// </summary>
        internal static void HealHand (Vector3 origin) {
            if (!ElementalVfxRpc.IsPlaying) {
                ElementalVfxRpc.Send(ElementalVisual.HealHand, origin);
                return;
            }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            // Sharp sparkles: 45 small particles at once, spreading at 0.5–2 units/s.
            MagicParticles.Spawn(
                origin, new MagicParticles.Config {
                    ColorA = HealingColor, ColorB = Color.white,
                    LifeMin = 0.5f, LifeMax = 1f, SpeedMin = 0.5f, SpeedMax = 2f,
                    SizeMin = 0.08f, SizeMax = 0.25f, Radius = 0.15f, Burst = 45, Gravity = -0.2f
                });
            // Soft glow: 6 large, nearly still puffs at partial alpha that grow over their
            // lifetime.
            MagicParticles.Spawn(
                origin, new MagicParticles.Config {
                    ColorA = new Color(HealingColor.r, HealingColor.g, HealingColor.b, 0.6f),
                    ColorB = new Color(1f, 1f, 0.8f, 0.5f),
                    LifeMin = 0.6f, LifeMax = 0.8f, SpeedMin = 0f, SpeedMax = 0.1f,
                    SizeMin = 0.8f, SizeMax = 1.2f, Radius = 0.05f, Burst = 6, Grow = 1.5f
                });
            var lg = new GameObject("MT_LuzManoCura") { transform = { position = origin } };
            var l = lg.AddComponent<Light>();
            l.color = HealingColor; l.range = 6f; l.intensity = 3f; l.shadows = LightShadows.None;
            // The hand light is destroyed after 0.8 s, which is within the longest particle
            // lifetime of the bursts.
            Object.Destroy(lg, 0.8f);
        }

        internal static void Electric (Character target, float duration = 2f) {
            if (target == null) return;
            if (!ElementalVfxRpc.IsPlaying) {
                ElementalVfxRpc.Send(ElementalVisual.Electric, target.transform.position, a: duration, actor: target.GetZDOID());
                return;
            }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            CharacterMagicVisualLifetime.Bind(target);
            // Any earlier electric effect is replaced at once, not stacked. Its pending timed
            // Destroy then targets an object that is already gone.
            var old = target.transform.Find("MT_ElectricVFX");
            if (old != null) Object.Destroy(old.gameObject);
            var go = new GameObject("MT_ElectricVFX");
            go.transform.SetParent(target.transform, false);
            PRIRONOR.Visuals.ArcaneAuraParticles.Attach(go.transform, target, new Color(0.35f, 0.75f, 1f), duration);
            var v = go.AddComponent<ElectricVisual>();
            v.duration = duration;
            v.boltsTexture = MagicMaterials.Tex("electric_bolts");
            v.sparkTexture = MagicMaterials.Tex("heal_spark");
            // The root lives half a second past the duration.
            Object.Destroy(go, duration + 0.5f);
        }

        /// <summary>
        /// Used as the fallback heal colour and as the fixed colour of HealHand.
        /// </summary>
        private static readonly Color HealingColor = new Color(0.85f, 1f, 0.5f);
    }

    /// <summary>
    /// Runs a charging orb whose appearance is driven each frame by Heat. Mathf.Lerp and Color.Lerp
    /// clamp, so Heat acts as a 0..1 value.
    /// </summary>
    internal sealed class ChargeOrb : MonoBehaviour {
        /// <summary>
        /// Base diameters of the outer and inner spheres. OuterCore is also used as the time key
        /// for the particle fade-in.
        /// </summary>
        const float OuterCore = 0.2f, InnerCore = 0.12f; // radio del halo y del nucleo
        ParticleSystem _core, _swirl, _sparks;
        Light _light;
        Color _cold, _mid, _hot;
        Material _outerMat, _innerMat;
        Transform _outer, _inner;
        public float Heat;
        /// <summary>
        /// When set, this replaces the Heat-based colour ramp entirely.
        /// </summary>
        internal Color? ResolvedColor;

        /// <summary>
        /// Each factory passes a cold, mid and hot colour. Update blends cold→mid for Heat below
        /// 0.5 and mid→hot above it.
        /// </summary>
        internal static ChargeOrb Fire () => Create(new Color(1f, 0.45f, 0.1f), new Color(0.25f, 0.45f, 1f), new Color(0.65f, 0.15f, 1f));
        internal static ChargeOrb Ice () => Create(new Color(0.5f, 0.8f, 1f), new Color(0.7f, 0.9f, 1f), new Color(0.9f, 0.97f, 1f));

        static ChargeOrb Create (Color cold, Color mid, Color hot) {
            var go = new GameObject("MT_ChargeOrb");
            var orb = go.AddComponent<ChargeOrb>();
            orb._cold = cold; orb._mid = mid; orb._hot = hot;
            // Core and sparks use additive materials and the swirl uses alpha blending. Only the
            // swirl gets orbital velocity, 2.5 to start.
            orb._core = orb.Part(go.transform, 0.45f, 0.22f, 0f, 120f, true);
            orb._swirl = orb.Part(go.transform, 0.22f, 0.42f, 2.5f, 110f, false);
            orb._sparks = orb.Part(go.transform, 0.07f, 0.25f, 0f, 60f, true);
            var sm = orb._sparks.main;
            sm.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            // The sparks alone simulate in world space, so sparks already emitted stay behind
            // while the orb moves or spins.
            sm.simulationSpace = ParticleSystemSimulationSpace.World;
            orb._outer = orb.Ball(go.transform, OuterCore, out orb._outerMat);
            orb._inner = orb.Ball(go.transform, InnerCore, out orb._innerMat);
            // The light is a child at the orb's origin. Its colour and intensity are set only in
            // Update.
            orb._light = new GameObject("Light").AddComponent<Light>();
            orb._light.transform.SetParent(go.transform, false);
            orb._light.range = 3f;
            return orb;
        }

        /// <summary>
        /// Creates a sphere used purely as a visual. It gets its own material, which is returned
        /// through mat and destroyed in OnDestroy.
        /// </summary>
        Transform Ball (Transform parent, float size, out Material mat) {
            var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = g.GetComponent<Collider>();
            // Destroy is deferred to the end of the frame, so the collider is also disabled to
            // take it out of physics right away.
            if (col != null) { col.enabled = false; Object.Destroy(col); }
            g.transform.SetParent(parent, false);
            g.transform.localScale = Vector3.one * size;
            var r = g.GetComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var shader = MagicMaterials.FindShader("Legacy Shaders/Particles/Alpha Blended") ?? MagicMaterials.FindShader("Sprites/Default");
            // A render queue of 3100 sorts the spheres after the standard transparent queue value
            // of 3000.
            mat = MagicMaterials.Counted(new Material(shader) { mainTexture = Texture2D.whiteTexture, renderQueue = 3100 });
            r.sharedMaterial = mat;
            return g.transform;
        }

        /// <summary>
        /// Creates a looping particle child with zero start speed. Particles spawn inside a sphere
        /// of the given radius and are sized between 60% and 100% of size.
        /// </summary>
        ParticleSystem Part (Transform parent, float size, float radius, float orbital, float rate, bool additive) {
            var go = new GameObject("Particles");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared while its modules are configured, and Play at the
            // end starts it with the final settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 1000;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // Orbital spin is enabled only for a positive orbital value, and linear velocity is
            // zeroed so particles circle without drifting.
            if (orbital > 0f) {
                var vel = ps.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.Local;
                vel.orbitalZ = new ParticleSystem.MinMaxCurve(orbital);
                vel.x = vel.y = vel.z = 0f;
            }
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha rises from 0 to 1 over the first 20% of each particle's life, then fades back
            // to 0 at death.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                    {
                        new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, OuterCore),
                        new GradientAlphaKey(0f, 1f)
                    });
            col.color = grad;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = MagicMaterials.Particles(additive, MagicMaterials.Dot());
            ps.Play();
            return ps;
        }

        void Update () {
            // Spin rate scales from 120°/s when cold to 1400°/s at full heat.
            transform.Rotate(0f, 0f, Mathf.Lerp(120f, 1400f, Heat) * Time.deltaTime, Space.Self);
            // Example: Heat 0.25 gives Lerp(cold, mid, 0.5) and Heat 0.75 gives Lerp(mid, hot,
            // 0.5). Both are halfway blends.
            var c = ResolvedColor ?? (Heat < 0.5f
                                      ? Color.Lerp(_cold, _mid, Heat * 2f)
                                      : Color.Lerp(_mid, _hot, (Heat - 0.5f) * 2f));
            var cm = _core.main;
            cm.startColor = c;
            var sw = _swirl.main;
            sw.startColor = Color.Lerp(c, Color.white, 0.15f);
            var em = _core.emission;
            // Emission of all three systems rises with Heat. The core starts at the same 120/s set
            // in Create.
            em.rateOverTime = Mathf.Lerp(120f, 380f, Heat);
            var es = _swirl.emission;
            es.rateOverTime = Mathf.Lerp(110f, 480f, Heat);
            var esk = _sparks.emission;
            esk.rateOverTime = Mathf.Lerp(45f, 260f, Heat);
            var ks = _sparks.main;
            ks.startColor = Color.Lerp(c, Color.white, 0.35f);
            var vo = _swirl.velocityOverLifetime;
            vo.orbitalZ = new ParticleSystem.MinMaxCurve(Mathf.Lerp(2.5f, 12f, Heat));
            // The pulse swings the sphere size between 0.92 and 1.08, and pulses faster as Heat
            // rises.
            float pulse = 1f + 0.08f * Mathf.Sin(Time.time * Mathf.Lerp(6f, 18f, Heat));
            // Dividing by the orb's world scale keeps the spheres at a constant world size however
            // the orb is scaled. With lossyScale 2, the outer sphere's local scale is 0.1. The
            // 0.01 floor avoids dividing by zero.
            float wanted = pulse / Mathf.Max(0.01f, transform.lossyScale.x);
            _outer.localScale = Vector3.one * (OuterCore * wanted);
            _inner.localScale = Vector3.one * (InnerCore * wanted);
            _outerMat.color = new Color(c.r, c.g, c.b, 0.75f);
            _innerMat.color = new Color(Mathf.Lerp(c.r, 1f, 0.7f), Mathf.Lerp(c.g, 1f, 0.7f),
                Mathf.Lerp(c.b, 1f, 0.7f), 0.95f);
            _light.color = c;
            // Intensity rises with Heat from 0.8 to 3 and flickers by ±10%.
            _light.intensity = Mathf.Lerp(0.8f, 3f, Heat) * (0.9f + 0.1f * Mathf.Sin(Time.time * 30f));
        }

        /// <summary>
        /// The sphere materials were created by this instance and are not freed along with the
        /// GameObject, so they are destroyed explicitly.
        /// </summary>
        void OnDestroy () {
            if (_outerMat != null) Destroy(_outerMat);
            if (_innerMat != null) Destroy(_innerMat);
        }
    }

    internal sealed class ElementalProjectileVisual : MonoBehaviour {
        /// <summary>
        /// Stable hashes of fixed strings, used as ZDO keys that match on every peer.
        /// </summary>
        private static readonly int Ready = "MT_Magic_VisualVersion".GetStableHashCode();
        private static readonly int Look = "MT_Magic_VisualLook".GetStableHashCode();
        private static readonly int Scale = "MT_Magic_VisualScale".GetStableHashCode();
        private static readonly int Charge = "MT_Magic_VisualCharge".GetStableHashCode();
        private static readonly int ColorKey = "MT_Magic_VisualColor".GetStableHashCode();
        private static readonly int Fire = "MT_Magic_VisualFire".GetStableHashCode();
        private static readonly int Trail = "MT_Magic_VisualTrail".GetStableHashCode();
        private ZNetView _view;
        /// <summary>
        /// Set once the look has been applied. Later Publish or ZDO values are then ignored.
        /// </summary>
        private bool _applied;

        /// <summary>
        /// Ensures the component exists and applies the look locally. When this peer owns a valid
        /// ZNetView, it also writes the values to the ZDO for other peers.
        /// </summary>
        internal static void Publish (
            Projectile projectile, ProjectileLook look, float scale, float charge, Color color,
            bool fire, int trail) {
            var visual = projectile.GetComponent<ElementalProjectileVisual>();
            if (visual == null) visual = projectile.gameObject.AddComponent<ElementalProjectileVisual>();
            var view = projectile.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner()) {
                var zdo = view.GetZDO();
                zdo.Set(Look, (int) look, false);
                zdo.Set(Scale, scale);
                zdo.Set(Charge, charge);
                // Only RGB is stored, so peers rebuild the colour with alpha 1.
                zdo.Set(ColorKey, new Vector3(color.r, color.g, color.b));
                zdo.Set(Fire, fire);
                zdo.Set(Trail, trail, false);
                // The ready flag is written after all the other keys, so a peer that sees 1 reads
                // values that were written alongside it.
                zdo.Set(Ready, 1, false);
            }
            visual.Apply(look, scale, charge, color, fire, trail);
        }

        private void Awake () { _view = GetComponent<ZNetView>(); }

        /// <summary>
        /// Polls the ZDO each frame on non-applied instances until the ready flag is 1. Apply then
        /// disables the component, which ends the polling.
        /// </summary>
        private void Update () {
            if (_applied || _view == null || !_view.IsValid())
                return;
            var zdo = _view.GetZDO();
            if (zdo.GetInt(Ready) != 1)
                return;
            // Missing keys fall back to white, scale 1 and charge 1.
            var color = zdo.GetVec3(ColorKey, Vector3.one);
            Apply((ProjectileLook) zdo.GetInt(Look), zdo.GetFloat(Scale, 1f),
                zdo.GetFloat(Charge, 1f), new Color(color.x, color.y, color.z),
                zdo.GetBool(Fire), zdo.GetInt(Trail));
        }

        private void Apply (
            ProjectileLook look, float scale, float charge, Color color, bool fire, int trail) {
            if (_applied)
                return;
            // The instance is marked applied and disabled before validation, so non-finite scale
            // or charge also stops polling. In that case the visuals are skipped.
            _applied = true;
            enabled = false;
            if (float.IsNaN(scale) || float.IsInfinity(scale) || float.IsNaN(charge) || float.IsInfinity(charge))
                return;
            // Scale is clamped to 0.01–20. For example, 50 becomes 20.
            transform.localScale = Vector3.one * Mathf.Clamp(scale, 0.01f, 20f);
            // Headless instances keep the scale but create no visuals.
            if (ElementalVfxRpc.Headless)
                return;
            // Only trail 4 passes the colour to the ice lance. Otherwise the colour argument is
            // null.
            if (look == ProjectileLook.IceLance)
                IceLanceVisual.OnProjectile(gameObject, trail == 4 ? color : (Color?) null);
            else if (look == ProjectileLook.WaterBall)
                WaterBallVisual.OnProjectile(gameObject);
            // The fire flag and the trail code are independent of the look, so a projectile can
            // combine them.
            if (fire)
                MagicFx.Tint(gameObject, color);
            // Trail 3 is a colour-tinted fire trail and 1 an untinted fire trail. Both 2 and 4
            // give an air trail, and any other value gives no trail.
            if (trail == 3)
                ProjectileTrail.Attach(gameObject, ProjectileTrail.Kind.Fire, charge, color);
            else if (trail == 1)
                ProjectileTrail.Attach(gameObject, ProjectileTrail.Kind.Fire, charge);
            else if (trail == 2 || trail == 4)
                ProjectileTrail.Attach(gameObject, ProjectileTrail.Kind.Air, charge);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class ElementalProjectileVisualPatch {
        /// <summary>
        /// Adds the component after every Projectile.Setup if it is absent. A projectile that never
        /// went through Publish on this peer can still pick up the published values from its ZDO.
        /// </summary>
        private static void Postfix (Projectile __instance) {
            if (__instance != null && __instance.GetComponent<ElementalProjectileVisual>() == null)
                __instance.gameObject.AddComponent<ElementalProjectileVisual>();
        }
    }
}
