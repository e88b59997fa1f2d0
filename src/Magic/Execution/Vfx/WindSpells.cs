/*
 * Visual wind-spell effects for three cases: a flying crescent, spirits circling a character's
 * feet, and an expanding impulse ring. WindCrescent.Launch creates a GameObject that moves forward
 * each frame, stops at geometry or when its step callback says so, and then fades and destroys
 * itself. Its nested Cutter records which characters were hit so each counts once per crescent.
 * WindFeetSpirits.Attach parents a timed orbit of spirits, ribbons and particle wakes to a
 * character. WindImpulseVisual.Spawn either forwards the impulse through ElementalVfxRpc.Send or,
 * during play, builds a short-lived ring and schedules repeated wind bursts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Creciente de viento: disco cortante con el canto del giro (dos líneas
    /// curvadas que se siguen) y extrusión recta hacia delante a intervalos,
    /// siempre dentro del circular físico de impacto.
    /// </summary>
    internal sealed class WindCrescent : MonoBehaviour
    {
        private const int ArcPoints = 13;
        private const float HalfWidth = 0.9f;
        private const float Bend = 0.45f;
        private const float FadeTail = 0.15f;
        /// <summary>
        /// Layers the per-frame raycast treats as solid; trigger colliders are ignored in the cast
        /// itself.
        /// </summary>
        private static readonly int StopMask =
            LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

        private Vector3 _dir;
        private Vector3 _right;
        private float _speed;
        private float _remaining;
        /// <summary>
        /// Sentinel: a negative value means the crescent is still flying; End sets it to Time.time
        /// and Update switches to fading.
        /// </summary>
        private float _endAt = -1f;
        /// <summary>
        /// Called once per frame with the new center; returning false ends the flight, and a null
        /// callback counts as "keep going".
        /// </summary>
        private Func<Vector3, bool> _onStep;
        private LineRenderer _arc;
        private LineRenderer _streak;
        private Material _material;
        private ParticleSystem _trail;

        internal static void Launch(
            Vector3 origin, Vector3 dir, float range, float speed,
            Func<Vector3, bool> onStep)
        {
            // A direction shorter than 0.1, or a non-positive range or speed, spawns nothing at
            // all.
            if (dir.sqrMagnitude < 0.01f || range <= 0f || speed <= 0f) return;
            var obj = new GameObject("MT_WindCrescent") { transform = { position = origin } };
            var crescent = obj.AddComponent<WindCrescent>();
            crescent.Begin(dir.normalized, range, speed, onStep);
        }

        private void Begin(
            Vector3 dir, float range, float speed, Func<Vector3, bool> onStep)
        {
            _dir = dir;
            // Right vector for the arc's width. For a near-vertical direction the cross product is
            // near zero, so Vector3.right is used instead; with a unit direction the test passes
            // only when its horizontal part is longer than 0.1.
            var right = Vector3.Cross(Vector3.up, dir);
            _right = right.sqrMagnitude > 0.01f ? right.normalized : Vector3.right;
            _speed = speed;
            _remaining = range;
            _onStep = onStep;
            // Movement and the step callback still run when effects are off or headless; only the
            // renderers are skipped, which leaves _arc null so Draw and Tint return early.
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            _material = MagicMaterials.New(MagicMaterials.Tex("heal_streak"), Color.white);
            _arc = NewLine("Arc", ArcPoints, 1f);
            // Width tapers from 0.03 at both tips to 0.2 in the middle, on top of the multiplier
            // of 1.
            _arc.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.03f), new Keyframe(0.5f, 0.2f), new Keyframe(1f, 0.03f));
            _streak = NewLine("Streak", 2, 0.06f);
            // The trail is kept in a field so End can detach it and let its particles outlive the
            // crescent.
            _trail = WindVfx.CrescentTrail(transform);
        }

        private LineRenderer NewLine(string name, int points, float width)
        {
            var line = new GameObject(name);
            line.transform.SetParent(transform, false);
            var lr = line.AddComponent<LineRenderer>();
            // World-space positions, because Draw writes absolute points computed from the center
            // each frame.
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.widthMultiplier = width;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.sharedMaterial = _material;
            return lr;
        }

        private void Update()
        {
            if (_endAt >= 0f)
            {
                // Linear fade over FadeTail seconds; for example 0.075 s after End, fade is 1 -
                // 0.075/0.15 = 0.5, and the object is destroyed once it reaches 0.
                float fade = 1f - Mathf.Clamp01((Time.time - _endAt) / FadeTail);
                Tint(fade);
                if (fade <= 0f) Destroy(gameObject);
                return;
            }
            var pos = transform.position;
            // Step length is capped by the range left. At speed 20 and a 0.02 s frame it is 0.4,
            // but with 0.3 remaining it is 0.3, which brings remaining to 0 and ends the flight
            // this frame.
            float advance = Mathf.Min(_remaining, _speed * Time.deltaTime);
            bool blocked = Physics.Raycast(
                pos, _dir, out var hit, advance, StopMask, QueryTriggerInteraction.Ignore);
            // On a hit the crescent stops at the contact point rather than passing through.
            var center = blocked ? hit.point : pos + _dir * advance;
            transform.position = center;
            _remaining -= advance;
            // The callback sees the clamped center, so on a blocked frame it is tested at the hit
            // point.
            var keep = _onStep == null || _onStep(center);
            Draw(center);
            // A remaining distance of 0.01 or less counts as spent, so leftover float error cannot
            // keep it alive.
            if (blocked || !keep || _remaining <= 0.01f) End();
        }

        private void Draw(Vector3 center)
        {
            if (_arc == null) return;
            for (var i = 0; i < ArcPoints; i++)
            {
                // t runs from -1 to 1 in steps of 1/6 across the 13 points.
                float t = (i / (float) (ArcPoints - 1)) * 2f - 1f;
                // For example, t = -1 gives offsets right -0.9, forward 0, up -0.15; t = 0 gives
                // the tip 0.45 ahead; t = 1 gives right 0.9, up 0.15. The result is a crescent
                // bowed forward and tilted slightly.
                _arc.SetPosition(i, center
                    + _right * (t * HalfWidth)
                    + _dir * (Bend * (1f - t * t))
                    + Vector3.up * (t * FadeTail));
            }
            // The streak is a 1.6-unit line ending at the center. Tint gives it alpha 0 at the
            // back, so it brightens toward the head.
            _streak.SetPosition(0, center - _dir * 1.6f);
            _streak.SetPosition(1, center);
            Tint(1f);
        }

        private void Tint(float alpha)
        {
            if (_arc == null) return;
            // Arc alpha is 0.95 times the given alpha, so it is fully drawn in flight and drops to
            // 0 at the end of the fade.
            _arc.startColor = _arc.endColor =
                new Color(0.92f, 1f, 0.95f, 0.95f * alpha);
            _streak.startColor = new Color(1f, 1f, 1f, 0f);
            _streak.endColor = new Color(1f, 1f, 1f, 0.7f * alpha);
        }

        private void End()
        {
            // Starts the fade, and clearing the callback stops any further gameplay steps.
            _endAt = Time.time;
            _onStep = null;
            if (_trail == null) return;
            _trail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The trail is detached while keeping its world position, so it survives the
            // crescent's destruction, stops emitting, and is destroyed 2 s later.
            _trail.transform.SetParent(null, true);
            Destroy(_trail.gameObject, 2f);
            _trail = null;
        }

        private void OnDestroy()
        {
            // The material is created per crescent in Begin, so it is destroyed with it.
            if (_material != null) Destroy(_material);
        }

        /// <summary>Dedupe por entidad entre pasos de la creciente.</summary>
        internal sealed class Cutter
        {
            private readonly HashSet<Character> _cut = new HashSet<Character>();
            internal int Count => _cut.Count;
            internal bool TryAdd(Character c)
            {
                // Returns true only on the first call for a given living, non-null character;
                // null, dead or already-added characters return false. Count is the number of
                // distinct characters accepted.
                return c != null && !c.IsDead() && _cut.Add(c);
            }
        }
    }

    /// <summary>
    /// Viento en los pies: tres espíritus verdes que orbitan los pies
    /// dejando cintas finas y una estela de aliento.
    /// </summary>
    internal sealed class WindFeetSpirits : MonoBehaviour
    {
        private const int SpiritCount = 3;
        private const float FadeIn = 0.35f;
        private const float FadeOut = 0.6f;
        private static readonly Color Core = new Color(0.85f, 1f, 0.8f, 1f);
        private static readonly Color Green = new Color(0.35f, 1f, 0.55f, 0.85f);
        private readonly Transform[] _spirits = new Transform[SpiritCount];
        private readonly TrailRenderer[] _trails = new TrailRenderer[SpiritCount];
        private readonly ParticleSystem[] _heads = new ParticleSystem[SpiritCount];
        private ParticleSystem _wake;
        private ParticleSystem _leaves;
        private Material _leafMaterial;
        private float _age;
        private float _duration;

        /// <summary>
        /// The holder is parented to the target without changing local values, so the whole effect
        /// follows the character until it destroys itself.
        /// </summary>
        internal static void Attach(Character target, float duration, Texture2D leaf)
        {
            var holder = new GameObject("MT_VientoPies");
            holder.transform.SetParent(target.transform, false);
            PRIRONOR.Visuals.ArcaneAuraParticles.Attach(holder.transform, target, Green, duration);
            holder.AddComponent<WindFeetSpirits>().Build(duration, leaf);
        }

        private void Build(float duration, Texture2D leaf)
        {
            // The duration is at least 0.5 s, so a zero or negative value still gives a short
            // visible effect.
            _duration = Mathf.Max(0.5f, duration);
            var material = MagicMaterials.Particles(true, MagicMaterials.Dot(), -1);
            for (var i = 0; i < SpiritCount; i++)
            {
                var spirit = new GameObject("Spirit").transform;
                spirit.SetParent(transform, false);
                _spirits[i] = spirit;
                _trails[i] = Ribbon(spirit, material);
                _heads[i] = Head(spirit, material);
            }
            _wake = Wake(material);
            _leafMaterial = MagicMaterials.New(leaf, Color.white);
            _leaves = LeafWake(_leafMaterial);
            // Place(0) moves each spirit from the local origin to its first orbit point. Clearing
            // the trails afterwards drops the segment that jump would otherwise leave.
            Place(0f);
            for (var i = 0; i < SpiritCount; i++) _trails[i].Clear();
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_age >= _duration + FadeOut)
            {
                Destroy(gameObject);
                return;
            }
            // Fade-in times fade-out. With duration 2, at age 0.1 alpha is 0.1/0.35 ≈ 0.29; at age
            // 2.3 it is (2.6 - 2.3)/0.6 = 0.5; the object is destroyed at 2.6.
            float alpha = Mathf.Clamp01(_age / FadeIn)
                          * Mathf.Clamp01((_duration + FadeOut - _age) / FadeOut);
            Place(alpha);
            if (_age >= _duration)
            {
                // Once the duration has passed, the wakes stop emitting, so existing particles can
                // finish during the FadeOut window.
                _wake.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _leaves.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        private void Place(float alpha)
        {
            float t = _age;
            for (var i = 0; i < SpiritCount; i++)
            {
                // Phases are 0, 2π/3 and 4π/3, spacing the three spirits evenly. Their angular
                // speeds are 3.4, 3.9 and 4.4 rad/s, so they drift apart over time.
                float phase = i * Mathf.PI * 2f / SpiritCount;
                float angle = t * (3.4f + i * 0.5f) + phase;
                // The radius wobbles between 0.28 and 0.48, and the height below stays between
                // 0.02 and 0.34.
                float radius = 0.38f + 0.1f * Mathf.Sin(t * 2.3f + phase * 2f);
                _spirits[i].localPosition = new Vector3(
                    Mathf.Cos(angle) * radius,
                    0.18f + 0.16f * Mathf.Sin(angle * 2f + phase),
                    Mathf.Sin(angle) * radius);
                // Ribbon width and head color alpha both follow alpha, so the spirits appear and
                // vanish with the fade.
                _trails[i].widthMultiplier = 0.09f * alpha;
                var main = _heads[i].main;
                main.startColor = new Color(Core.r, Core.g, Core.b, alpha);
            }
        }

        private static TrailRenderer Ribbon(Transform parent, Material material)
        {
            var trail = parent.gameObject.AddComponent<TrailRenderer>();
            // Each ribbon covers the last 0.55 s of motion, white at the head shifting to green
            // and fully transparent at the tail.
            trail.time = 0.55f;
            trail.minVertexDistance = 0.03f;
            trail.widthCurve = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.3f, 0.7f), new Keyframe(1f, 0f));
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Core, 0f),
                    new GradientColorKey(Green, 0.35f),
                    new GradientColorKey(new Color(0.2f, 0.8f, 0.6f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0.6f, 0.4f),
                    new GradientAlphaKey(0f, 1f)
                });
            trail.colorGradient = gradient;
            trail.sharedMaterial = material;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            return trail;
        }

        private static ParticleSystem Head(Transform parent, Material material)
        {
            var go = new GameObject("Head");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared, configured, and then started with Play at the
            // end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
            // Local simulation keeps the head sparks moving with their spirit instead of staying
            // behind in the world.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 60;
            var emission = ps.emission;
            emission.rateOverTime = 26;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.03f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(
                1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            ps.Play();
            return ps;
        }

        private ParticleSystem Wake(Material material)
        {
            var go = new GameObject("Wake");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 0.08f;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.4f, 1f, 0.6f, 0.22f), new Color(0.8f, 1f, 0.85f, 0.32f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 160;
            var emission = ps.emission;
            // Emits 3 particles per second at rest, plus 7 per unit of distance the emitter moves,
            // so the wake thickens while the character runs.
            emission.rateOverTime = 3;
            emission.rateOverDistance = 7;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.3f;
            // A 90° rotation on x lays the emission circle flat, around the feet.
            shape.rotation = new Vector3(90f, 0f, 0f);
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.y = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(
                1f, new AnimationCurve(
                    new Keyframe(0f, 0.5f), new Keyframe(0.4f, 1f), new Keyframe(1f, 1.4f)));
            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha rises from 0 to full by 20% of a particle's life and falls back to 0, while
            // size grows from 0.5 to 1.4 times.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.2f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            ps.Play();
            return ps;
        }

        private ParticleSystem LeafWake(Material material)
        {
            var go = new GameObject("Leaves");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 0.15f;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.13f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 1f, 0.45f), new Color(0.9f, 0.85f, 0.35f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.gravityModifier = 0.05f;
            main.maxParticles = 60;
            var emission = ps.emission;
            emission.rateOverTime = 2;
            emission.rateOverDistance = 2.5f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.35f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            // Leaf velocity is in world space with an orbital z term and a small z drift; the
            // lifetime rotation spins each leaf between -6 and 6 rad/s.
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.orbitalZ = 1.6f;
            velocity.z = 0.25f;
            var rotation = ps.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            ps.Play();
            return ps;
        }

        private void OnDestroy()
        {
            // The leaf material is built from the texture passed to Attach for this instance, so
            // it is released here.
            if (_leafMaterial != null) Destroy(_leafMaterial);
        }
    }

    /// <summary>
    /// Impulso de viento en dirección libre: anillo de aire al ras del agua
    /// (o del suelo) que se expande deprisa, el grito del giro a la espalda
    /// cuando hay dirección horizontal y flechas/hojas siguiendo el empuje.
    /// </summary>
    internal sealed class WindImpulseVisual : MonoBehaviour
    {
        private Character _player;
        private Vector3 _direction;
        private LineRenderer _ring;
        private Material _material;
        /// <summary>
        /// Defaults to true and is overwritten by Spawn from its leaves argument.
        /// </summary>
        private bool _leaves = true;
        private float _age;

        /// <summary>
        /// Anillo + estallido de hojas del impulso.
        /// </summary>
        public static void Spawn(Character player, Vector3 direction, bool leaves = true)
        {
            if (player == null) return;
            // When ElementalVfxRpc.IsPlaying is false, nothing is built locally. The impulse goes
            // to ElementalVfxRpc.Send with the WindImpulse style, the player position and
            // direction, the leaves flag as 1 or 0, and the player's ZDOID.
            if (!ElementalVfxRpc.IsPlaying)
            {
                const ElementalVisual StyleCast = ElementalVisual.WindImpulse;
                var origin = player.transform.position;
                var dir = direction;
                float leavesF = leaves ? 1f : 0f;
                float rX = 0f, rY = 0f, rZ = 0f;
                Color c0 = default(Color), c1 = default(Color);
                string t0 = "";
                var net = player.GetZDOID();
                var none = default(ZDOID);
                bool rayHit = true;

                ElementalVfxRpc.Send(StyleCast, origin, dir, leavesF, rX, rY, rZ, c0, c1, t0, net, none, rayHit);
                return;
            }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            var go = new GameObject("MT_ImpulsoVientoVFX");
            // Raised 0.12 above the player's feet. The ring uses local space, so it stays at this
            // spot and does not follow the player.
            go.transform.position = player.transform.position + Vector3.up * 0.12f;
            var effect = go.AddComponent<WindImpulseVisual>();
            effect._player = player;
            effect._direction = direction.normalized;
            effect._leaves = leaves;
            effect._material = MagicMaterials.New(
                Texture2D.whiteTexture, new Color(0.65f, 0.95f, 1f, 1f));
            effect._ring = go.AddComponent<LineRenderer>();
            effect._ring.sharedMaterial = effect._material;
            effect._ring.useWorldSpace = false;
            effect._ring.loop = true;
            effect._ring.positionCount = 48;
            effect._ring.widthMultiplier = 0.07f;
            // The whole effect, including ring and component, lives 0.8 s; the ring's fade takes
            // 0.75 s of that.
            Destroy(go, 0.8f);
            // El anillo se queda un pelín y las pulsaciones del sostenido se
            // solapan, haciéndolo brotar una y otra vez; aquí cada 0,12 s.
            effect.EmitBurst();
            // Each delayed call checks whether the effect still exists, since Unity compares
            // destroyed objects equal to null, giving bursts at 0, 0.12 and 0.24 s.
            MagicScheduler.After(0.12f, () => { if (effect != null) effect.EmitBurst(); });
            MagicScheduler.After(0.24f, () => { if (effect != null) effect.EmitBurst(); });

            // Estela larga a la espalda cuando hay rumbo horizontal; si no,
            // sale un anillo de aire desde abajo.
            var horizontal = Vector3.ProjectOnPlane(direction, Vector3.up);
            // For a unit direction, this branch needs a horizontal part longer than 0.5, which
            // means more than 30° away from straight up or down; steeper impulses get the ring
            // from below instead.
            if (horizontal.sqrMagnitude > 0.25f)
            {
                WindVfx.Lines(player.transform.position + Vector3.up * 0.8f,
                    -horizontal, 5f, 4);
            }
            else
            {
                WindVfx.LinesRing(player.transform.position + Vector3.up * 0.2f,
                    3f, 5, 1);
            }
        }

        private void EmitBurst()
        {
            // Bursts are skipped once the player is gone or dead, including the delayed ones.
            if (_player == null || _player.IsDead()) return;
            ElementalVfxRpc.LocalWind(
                _player.transform.position + Vector3.up * 0.85f, -_direction, _leaves);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // The ring expands from radius 0.25 to 2.0 over 0.75 s; at 0.375 s it is 1.125 wide
            // with alpha 0.5. Its 48 points are 7.5° apart.
            float progress = Mathf.Clamp01(_age / 0.75f);
            float radius = Mathf.Lerp(0.25f, 2.0f, progress);
            for (var i = 0; i < 48; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                _ring.SetPosition(i, new Vector3(
                    Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
            var color = new Color(0.65f, 0.95f, 1f, 1f - progress);
            _ring.startColor = color;
            _ring.endColor = color;
        }

        private void OnDestroy()
        {
            if (_material != null) Destroy(_material);
        }
    }
}
