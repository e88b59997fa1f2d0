/*
 * Builds non-looping particle effects from a Config and recycles the ParticleSystem objects
 * through a pool instead of creating and destroying them. Spawn takes a system from the Free stack
 * or makes a new inactive one. It attaches the system to a follow transform or places it in world
 * space, writes the Config into its modules and records an expiry in Active. A PoolTicker on the
 * pool root checks Active every frame and passes finished, inactive or destroyed systems to
 * Return, which parks up to MaxPooled of them under the root. Earth and IceCage are preset
 * effects, and Cleanup destroys everything, including the root that EnsureRoot recreates on the
 * next Spawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>Code-made particle effects, pooled. Lives only on viewers.</summary>
    internal static class MagicParticles
    {
        // Recycle the systems themselves instead of destroying and instantiating them each time.
        private const int MaxPooled = 200;
        /// <summary>
        /// Parent of idle pooled systems and host of the PoolTicker; while it is null nothing
        /// recycles expired systems.
        /// </summary>
        private static Transform _root;
        /// <summary>
        /// Idle systems, inactive and parented under _root; entries can turn null once Unity
        /// destroys them, so Take skips those.
        /// </summary>
        private static readonly Stack<ParticleSystem> Free = new Stack<ParticleSystem>();

        /// <summary>
        /// Returns null when headless, when custom effects are off or without a config; otherwise
        /// the playing system, which stays owned by the pool and is reclaimed at its expiry.
        /// </summary>
        internal static ParticleSystem Spawn(Vector3 pos, Config c, Transform follow = null)
        {
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects || c == null) return null;
            EnsureRoot();
            var ps = Take();
            var go = ps.gameObject;
            if (follow != null) { go.transform.SetParent(follow, false); go.transform.localPosition = Vector3.zero; go.transform.localRotation = Quaternion.identity; }
            else { go.transform.SetParent(null, false); go.transform.SetPositionAndRotation(pos, Quaternion.identity); }
            // SetParent with worldPositionStays false keeps the old local scale, so it is reset
            // for a reused system.
            go.transform.localScale = Vector3.one;

            var main = ps.main;
            // Zero or negative durations become 0.05 s; the Config default is 0.1 s.
            main.duration = Mathf.Max(0.05f, c.Duration);
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(c.LifeMin, c.LifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(c.SpeedMin, c.SpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(c.SizeMin, c.SizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(c.ColorA, c.ColorB);
            // Each particle starts at a random angle over a full turn, in radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = c.Gravity;
            // Particles stay where they were emitted even when the emitter follows a moving
            // transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = c.Max;

            var emission = ps.emission;
            emission.rateOverTime = c.Rate;
            // Burst takes a short, so the count is capped at short.MaxValue; e.g. Earth at
            // strength 1 gives 14 particles at time 0.
            if (c.Burst > 0) { OneBurst[0] = new ParticleSystem.Burst(0f, (short)Mathf.Min(c.Burst, short.MaxValue)); emission.SetBursts(OneBurst); }
            else emission.SetBursts(NoBursts);

            var shape = ps.shape;
            shape.shapeType = c.Hemisphere ? ParticleSystemShapeType.Hemisphere : ParticleSystemShapeType.Sphere;
            shape.radius = Mathf.Max(0.01f, c.Radius);
            // A -90° turn about X gives the hemisphere the orientation Earth uses for its rising
            // burst; spheres need none.
            shape.rotation = c.Hemisphere ? new Vector3(-90f, 0f, 0f) : Vector3.zero;

            var col = ps.colorOverLifetime;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, Mathf.Clamp(c.FadeIn, 0.01f, 0.9f)), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var size = ps.sizeOverLifetime;
            // Size multiplier runs linearly from 1 to Grow, so 2 doubles a particle by its death
            // and 0.8 shrinks it by a fifth.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, c.Grow));

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = MagicMaterials.Particles(c.Additive, MagicMaterials.Dot());

            // The last particle can be emitted at Duration and live LifeMax more, plus a 0.5 s
            // margin; Earth's debris (0.1 + 1.1 + 0.5) is reclaimed 1.7 s after spawning.
            Active.Add(new Expiry { System = ps, Until = Time.time + c.Duration + c.LifeMax + 0.5f });
            // The object is activated before Clear and Play, and Clear drops any particles left
            // from a previous use.
            go.SetActive(true);
            ps.Clear(true);
            ps.Play();
            return ps;
        }

        /// <summary>Rock/dirt burst rising at the cast point.</summary>
        internal static void Earth(Vector3 pos, float radius = 1f, float strength = 1f)
        {
            // When IsPlaying is false the arguments go to ElementalVfxRpc.Send and nothing is
            // spawned here.
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Earth, pos, default, radius, strength, 0f, 0f, default, default, "", default, default, true);
                return;
            }
            // Debris layer: speed scales with the square root of strength, so strength 4 gives 4
            // to 9 units/s and a 56-particle burst.
            Spawn(pos, new Config
            {
                ColorA = new Color(0.40f, 0.32f, 0.23f, 1f), ColorB = new Color(0.55f, 0.52f, 0.47f, 1f),
                LifeMin = 0.6f, LifeMax = 1.1f, SpeedMin = 2f * Mathf.Sqrt(strength), SpeedMax = 4.5f * Mathf.Sqrt(strength),
                SizeMin = 0.05f, SizeMax = 0.14f, Gravity = 1.4f,
                Radius = radius, Hemisphere = true, Burst = Mathf.RoundToInt(14f * strength), Additive = false, FadeIn = 0.02f,
                Grow = 0.8f
            });
            // Dust layer: slight negative gravity lets it drift upward, and its size scales with
            // the radius.
            Spawn(pos, new Config
            {
                ColorA = new Color(0.55f, 0.46f, 0.34f, 0.55f), ColorB = new Color(0.44f, 0.37f, 0.29f, 0.4f),
                LifeMin = 0.8f, LifeMax = 1.4f, SpeedMin = 0.4f, SpeedMax = 1.2f * Mathf.Sqrt(strength),
                SizeMin = 0.25f * radius, SizeMax = 0.5f * radius, Gravity = -0.03f,
                Radius = radius, Hemisphere = true, Burst = Mathf.RoundToInt(8f * strength), Additive = false, Grow = 2f
            });
        }
        /// <summary>Ice prisms standing around the target, with frost mist, for the given seconds.</summary>
        internal static void IceCage(Character target, float seconds)
        {
            if (target == null || !MagicVfxSettings.CustomEffects) return;
            var col = target.GetComponentInChildren<Collider>();
            // Without a collider a 1×2×1 box is assumed.
            var bounds = col != null ? col.bounds.size : new Vector3(1f, 2f, 1f);
            // Cage radius is 55% of the wider horizontal extent, clamped to 0.5..3; a 1 m wide
            // body gives 0.55.
            float radius = Mathf.Clamp(Mathf.Max(bounds.x, bounds.z) * 0.55f, 0.5f, 3f);
            float height = Mathf.Clamp(bounds.y, 1f, 5f);
            // The holder is not parented to the target, so the cage stays where the target stood.
            var hold = new GameObject("MT_IceCage").transform;
            hold.position = target.transform.position;
            const int pillars = 9;
            var mat = MagicMaterials.Particles(false, Texture2D.whiteTexture);
            for (int i = 0; i < pillars; i++)
            {
                // Nine pillars 40° apart, each jittered by up to 0.2 rad.
                float theta = i / (float)pillars * Mathf.PI * 2f + UnityEngine.Random.Range(-0.2f, 0.2f);
                var prism = GameObject.CreatePrimitive(PrimitiveType.Cube);
                var pillarCol = prism.GetComponent<Collider>();
                // Destroy takes effect at frame end, so the collider is disabled at once to keep
                // it from blocking anything meanwhile.
                if (pillarCol != null) { pillarCol.enabled = false; UnityEngine.Object.Destroy(pillarCol); }
                prism.transform.SetParent(hold, false);
                float height2 = height * UnityEngine.Random.Range(0.6f, 1.1f);
                prism.transform.localScale = new Vector3(radius * 0.35f, height2, radius * 0.35f);
                // Centred at 0.45 of its height, each pillar's base sits 5% of that height below
                // the holder.
                prism.transform.localPosition = new Vector3(Mathf.Cos(theta) * radius, height2 * 0.45f, Mathf.Sin(theta) * radius);
                prism.transform.localRotation = Quaternion.Euler(
                    UnityEngine.Random.Range(-15f, 15f), theta * Mathf.Rad2Deg + 45f, UnityEngine.Random.Range(-20f, 20f));
                var r = prism.GetComponent<Renderer>();
                r.sharedMaterial = mat;
                // A property block tints this renderer without changing the shared material; both
                // colour names are set to cover shaders that read either.
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", new Color(0.65f, 0.88f, 1f, 0.55f));
                block.SetColor("_TintColor", new Color(0.65f, 0.88f, 1f, 0.55f));
                r.SetPropertyBlock(block);
            }
            // frost mist settling around the ice
            Spawn(target.GetCenterPoint(), new Config
            {
                ColorA = new Color(0.7f, 0.9f, 1f, 0.9f), ColorB = Color.white,
                LifeMin = 0.5f, LifeMax = 1f, SpeedMin = 0.1f, SpeedMax = 0.4f, SizeMin = 0.08f, SizeMax = 0.2f,
                Radius = radius, Rate = 40f, Duration = seconds
            });
            // The pillars go after the given seconds, matching the mist's Duration; mist particles
            // can linger up to LifeMax longer.
            UnityEngine.Object.Destroy(hold.gameObject, seconds);
        }

        /// <summary>
        /// Destroys active systems wherever they are parented, every pooled one and the root; a
        /// later Spawn rebuilds the root.
        /// </summary>
        internal static void Cleanup()
        {
            for (int i = 0; i < Active.Count; i++)
                if (Active[i].System != null) UnityEngine.Object.Destroy(Active[i].System.gameObject);
            Active.Clear();
            while (Free.Count > 0)
            {
                var ps = Free.Pop();
                if (ps != null) UnityEngine.Object.Destroy(ps.gameObject);
            }
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
        }

        // ------------------------------------------------------------ pool

        private static ParticleSystem Take()
        {
            // Destroyed pool entries read as null and are discarded.
            while (Free.Count > 0)
            {
                var ps = Free.Pop();
                if (ps != null) return ps;
            }
            var go = new GameObject("MT_Magic_Particles");
            // Created inactive so the system does nothing before Spawn configures it.
            go.SetActive(false);
            var created = go.AddComponent<ParticleSystem>();
            created.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            go.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.Billboard;
            // Both modules are enabled once here; Spawn only sets their values.
            var col = created.colorOverLifetime; col.enabled = true;
            var size = created.sizeOverLifetime; size.enabled = true;
            return created;
        }

        /// <summary>
        /// Beyond MaxPooled (200) idle systems, a returned one is destroyed instead of kept.
        /// </summary>
        private static void Return(ParticleSystem ps)
        {
            if (ps == null) return;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.Clear(true);
            if (Free.Count >= MaxPooled)
            {
                UnityEngine.Object.Destroy(ps.gameObject);
                return;
            }
            EnsureRoot();
            // Re-parenting also detaches the system from any follow transform.
            ps.transform.SetParent(_root, false);
            ps.gameObject.SetActive(false);
            Free.Push(ps);
        }

        private static void EnsureRoot()
        {
            if (_root != null) return;
            var go = new GameObject("MT_Magic_ParticlePool");
            // Keeps the pool and its ticker alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<PoolTicker>();
            _root = go.transform;
        }

        /// <summary>
        /// Spawned systems with their expiry times; PoolTicker removes entries as they finish.
        /// </summary>
        private static readonly List<Expiry> Active = new List<Expiry>(128);

        /// <summary>
        /// Set when a Config has no burst, so a reused system loses the previous burst.
        /// </summary>
        private static readonly ParticleSystem.Burst[] NoBursts = new ParticleSystem.Burst[0];
        private static readonly ParticleSystem.Burst[] OneBurst = new ParticleSystem.Burst[1];

        /// <summary>Emitter configuration.</summary>
        internal sealed class Config
        {
            /// <summary>
            /// With Rate and Burst both left at 0 the emitter emits nothing, so presets set one of
            /// them.
            /// </summary>
            public Color ColorA = Color.white;
            public Color ColorB = Color.white;
            public float LifeMin = 1f, LifeMax = 2f, SpeedMin, SpeedMax = 1f, Gravity;
            public float SizeMin = 0.2f, SizeMax = 0.5f;
            public float Radius = 1f;
            public bool Hemisphere;
            public int Burst;
            public float Rate;
            public bool Additive = true;
            public float Duration = 0.1f;
            public float FadeIn = 0.1f;
            public float Grow = 1f;
            public int Max = 1000;
        }

        /// <summary>Recycles finished systems (play end, inactive or destroyed).</summary>
        private sealed class PoolTicker : MonoBehaviour
        {
            private void Update()
            {
                float now = Time.time;
                // Walks backward and swap-removes: the last entry moves into slot i, and since it
                // was already checked, nothing is skipped.
                for (int i = Active.Count - 1; i >= 0; i--)
                {
                    var e = Active[i];
                    // An entry stays while its time remains and its system exists and is active in
                    // the hierarchy; deactivating a followed object therefore reclaims it early.
                    if (now < e.Until && e.System != null && e.System.gameObject.activeInHierarchy) continue;
                    Return(e.System);
                    int last = Active.Count - 1;
                    Active[i] = Active[last];
                    Active.RemoveAt(last);
                }
            }
        }

        private struct Expiry { public ParticleSystem System; public float Until; }
    }
}
