/*
 * Draws a purely cosmetic aura around one character: two spiral ribbons, an hourglass outline with
 * two pause bars above the head, and a cloud of drifting motes. Create builds everything once. A
 * caller then drives Step with a freeze amount from 0 to 1, which slows the spiral and the motes
 * and shifts the colors from violet toward pale blue; at full freeze the pause bars appear.
 * LateUpdate places the hourglass and bars facing the camera, using the phase and freeze that Step
 * last stored. Both methods destroy the aura once the actor is gone or dead.
 */
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magic.Presentation.Gravity
{
    /// <summary>
    /// Standalone cosmetic aura for a frozen character. It is
    /// intentionally not parented to caster VFX or emitted through gameplay RPC.
    /// </summary>
    internal sealed class ChronoStasisVisual : MonoBehaviour
    {
        /// <summary>
        /// Color at freeze 0; Step lerps it toward Stopped as freeze rises to 1.
        /// </summary>
        private static readonly Color Violet = new Color(0.64f, 0.44f, 1f);
        private static readonly Color Stopped = new Color(0.78f, 0.85f, 1f);
        /// <summary>
        /// Vertex count of each ribbon; Step divides by AuraPoints - 1, so it must stay at least 2.
        /// </summary>
        private const int AuraPoints = 28;
        private Character _actor;
        private LineRenderer[] _ribbons;
        private LineRenderer _clock;
        private LineRenderer _leftPause;
        private LineRenderer _rightPause;
        private ParticleSystem _motes;
        private float _height;
        private float _radius;
        /// <summary>
        /// Spiral angle in radians, advanced only by Step, so it stops moving at full freeze and
        /// LateUpdate's hourglass tilt stops with it.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Last clamped freeze from Step, read again in LateUpdate.
        /// </summary>
        private float _freeze;

        internal static void Preload()
        {
            // Warm up the material singletons used by the aura.
            MagicMaterials.Particles(
                false,
                MagicMaterials.Dot());
            MagicMaterials.Particles(
                false,
                MagicMaterials.Tex("heal_streak"));
        }

        /// <summary>
        /// Returns null when there is no actor, when headless, or when custom effects are off, so
        /// callers must null-check. The object has no parent; Step snaps it to the actor's position
        /// instead.
        /// </summary>
        internal static ChronoStasisVisual Create(Character actor)
        {
            if (actor == null || ElementalVfxRpc.Headless ||
                !MagicVfxSettings.CustomEffects) return null;
            var go = new GameObject("MT_ChronoStasisAura");
            var visual = go.AddComponent<ChronoStasisVisual>();
            visual.Build(actor);
            return visual;
        }

        /// <summary>
        /// Adds a child LineRenderer in local space, so its points move with this object, which
        /// Step keeps on the actor.
        /// </summary>
        private LineRenderer Line(string label, int count, float width, Texture texture)
        {
            var go = new GameObject(label);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = MagicMaterials.Particles(false, texture);
            line.useWorldSpace = false;
            line.positionCount = count;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void Build(Character actor)
        {
            _actor = actor;
            // Clamping keeps the aura visible and bounded for any character size. The 0.18 pad
            // puts the ribbons outside the body: a radius of 0.1 becomes 0.28 and is then raised
            // to 0.35.
            _height = Mathf.Clamp(actor.GetHeight(), 0.7f, 10f);
            _radius = Mathf.Clamp(actor.GetRadius() + 0.18f, 0.35f, 4f);
            _ribbons = new LineRenderer[2];
            // Width tapers to zero at both ends of each ribbon and peaks around 60% of its length.
            var width = new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(0.22f, 0.8f),
                new Keyframe(0.6f, 1f),
                new Keyframe(1f, 0f));
            for (int ribbon = 0; ribbon < _ribbons.Length; ribbon++)
            {
                _ribbons[ribbon] = Line(
                    "TemporalVeil", AuraPoints, 0.1f,
                    MagicMaterials.Tex("heal_streak"));
                _ribbons[ribbon].widthCurve = width;
            }
            _clock = Line("Hourglass", 5, 0.035f, MagicMaterials.Dot());
            _leftPause = Line("TimeStoppedLeft", 2, 0.035f, MagicMaterials.Dot());
            _rightPause = Line("TimeStoppedRight", 2, 0.035f, MagicMaterials.Dot());
            // Hidden until Step sees a freeze of 1.
            _leftPause.enabled = false;
            _rightPause.enabled = false;

            // The particle system is stopped and cleared while it is configured, then started by
            // Play below.
            _motes = gameObject.AddComponent<ParticleSystem>();
            _motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _motes.main;
            main.loop = true;
            main.playOnAwake = false;
            // Local space makes the motes follow the aura root as Step moves it.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = 4f;
            main.startSpeed = 0.06f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.075f);
            main.startColor = new Color(0.7f, 0.57f, 1f, 0.5f);
            main.maxParticles = 24;
            var emission = _motes.emission;
            emission.rateOverTime = 6f;
            var shape = _motes.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // A unit sphere scaled into an ellipsoid the size of the aura radius by 48% of the
            // height, centered at mid-height.
            shape.radius = 1f;
            shape.position = Vector3.up * (_height * 0.5f);
            shape.scale = new Vector3(_radius, _height * 0.48f, _radius);
            var renderer = _motes.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = MagicMaterials.Particles(false, MagicMaterials.Dot());
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            _motes.Play();
            // Gives the ribbons positions and colors before the first frame.
            Step(0f);
        }

        /// <summary>
        /// Advances by Time.fixedDeltaTime per call, so it expects one call per fixed step. The
        /// phase speed is 0.7 rad/s at freeze 0, 0.35 at freeze 0.5, and 0 at freeze 1.
        /// </summary>
        internal void Step(float freeze)
        {
            if (_actor == null || _actor.IsDead())
            {
                Stop();
                return;
            }
            _freeze = Mathf.Clamp01(freeze);
            _phase += Time.fixedDeltaTime * (1f - _freeze) * 0.7f;
            transform.SetPositionAndRotation(_actor.transform.position, Quaternion.identity);
            var main = _motes.main;
            // A simulation speed of 0 at full freeze holds the motes in place.
            main.simulationSpeed = 1f - _freeze;
            Color color = Color.Lerp(Violet, Stopped, _freeze);
            // Alpha rises from 0.22 to 0.48 as the freeze deepens.
            color.a = Mathf.Lerp(0.22f, 0.48f, _freeze);
            for (int ribbon = 0; ribbon < _ribbons.Length; ribbon++)
            {
                LineRenderer line = _ribbons[ribbon];
                line.startColor = line.endColor = color;
                for (int i = 0; i < AuraPoints; i++)
                {
                    float t = i / (float)(AuraPoints - 1);
                    // Each ribbon spans three quarters of a turn, and the second is offset by π so
                    // the two sit on opposite sides.
                    float theta = (t * Mathf.PI * 1.5f) + ribbon * Mathf.PI + _phase;
                    // The radius wobbles by ±6%, three wobbles per radian cycle of theta.
                    float sway = _radius * (0.94f + 0.06f * Mathf.Sin(theta * 3f));
                    // The ribbon climbs from 12% to 88% of the height: at t = 0, y = 0.12h, and at
                    // t = 1, y = 0.88h.
                    float y = _height * (0.12f + 0.76f * t);
                    line.SetPosition(i, new Vector3(
                        Mathf.Cos(theta) * sway, y, Mathf.Sin(theta) * sway));
                }
            }
            // Visible only when freeze has clamped to exactly 1.
            _leftPause.enabled = _rightPause.enabled = _freeze >= 1f;
            // The hourglass and bars reuse the ribbon tint but are nearly opaque.
            color.a = 0.9f;
            _clock.startColor = _clock.endColor = color;
            _leftPause.startColor = _leftPause.endColor = color;
            _rightPause.startColor = _rightPause.endColor = color;
        }

        /// <summary>
        /// Falls back to world axes when there is no game camera.
        /// </summary>
        private void LateUpdate()
        {
            if (_actor == null || _actor.IsDead())
            {
                Stop();
                return;
            }
            Transform camera = GameCamera.instance != null
                ? GameCamera.instance.transform
                : null;
            Vector3 right = camera != null ? camera.right : Vector3.right;
            Vector3 up = camera != null ? camera.up : Vector3.up;
            // Subtracting the root position converts the world point to the lines' local space.
            // This is enough without any rotation because Step keeps the root at identity
            // rotation.
            Vector3 anchor = _actor.GetTopPoint() - transform.position + Vector3.up * 0.3f;
            // Scales with height within 0.15 to 0.28; for example, a height of 1.8 gives 0.18.
            float size = Mathf.Clamp(_height * 0.1f, 0.15f, 0.28f);
            // Rocks by up to 0.25 rad and settles upright as freeze reaches 1.
            float tilt = Mathf.Sin(_phase * 2f) * (1f - _freeze) * 0.25f;
            // Rotates the camera's right and up axes by the tilt within the screen plane.
            Vector3 rotatedX = (right * Mathf.Cos(tilt) + up * Mathf.Sin(tilt)) * size;
            Vector3 rotatedY = (up * Mathf.Cos(tilt) - right * Mathf.Sin(tilt)) * size;
            // The path runs top-left, top-right, bottom-left, bottom-right and back to top-left,
            // so the two diagonals cross into an hourglass.
            _clock.SetPosition(0, anchor - rotatedX + rotatedY);
            _clock.SetPosition(1, anchor + rotatedX + rotatedY);
            _clock.SetPosition(2, anchor - rotatedX - rotatedY);
            _clock.SetPosition(3, anchor + rotatedX - rotatedY);
            _clock.SetPosition(4, anchor - rotatedX + rotatedY);
            // The two bars sit just right of the hourglass, 0.09 apart and 1.2 × size tall, and do
            // not follow the tilt.
            Vector3 pauseCenter = anchor + right * (size + 0.1f);
            _leftPause.SetPosition(0, pauseCenter - up * size * 0.6f);
            _leftPause.SetPosition(1, pauseCenter + up * size * 0.6f);
            pauseCenter += right * 0.09f;
            _rightPause.SetPosition(0, pauseCenter - up * size * 0.6f);
            _rightPause.SetPosition(1, pauseCenter + up * size * 0.6f);
        }

        internal void Stop()
        {
            // Deactivating first hides the aura at once, because Destroy only takes effect at the
            // end of the frame.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }
}
