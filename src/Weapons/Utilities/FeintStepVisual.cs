/*
 * Draws a short burst of tapered white streaks and three drifting afterimages around a character
 * when it makes a feint step. Burst keeps one component per character, reusing it if present.
 * Awake builds a fixed pool of hidden LineRenderers that share one material. Fire picks a new
 * dodge direction and claims free pool slots. Update animates each active slot and returns it to
 * the pool when its Lifetime ends, marked by an Age of -1. The component owns the material and
 * destroys it.
 */
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Utilities
{
    internal sealed class FeintStepVisual : MonoBehaviour
    {
        private static readonly Color White = new Color(1f, 1f, 1f, .9f);
        private static readonly Color Ghost = new Color(1f, 1f, 1f, .3f);
        /// <summary>
        /// This is the pool size, and each Fire asks for 12 streaks. A second burst within Lifetime
        /// therefore gets only the 6 slots still free; further Spawn calls find no slot and draw
        /// nothing.
        /// </summary>
        private const int MaxLines = 18;
        private const float Lifetime = .28f;
        private readonly Trace[] _traces = new Trace[MaxLines];
        private Material _material;
        /// <summary>
        /// Advances by 137.5 degrees per burst, about the golden angle, so successive dodge
        /// directions spread out: 0, 137.5, 275, 52.5 and so on.
        /// </summary>
        private float _angle;

        internal static void Burst(Character carrier)
        {
            if (carrier == null || !SwordPresentationConfig.SlashEffects)
                return;

            var visual = carrier.GetComponent<FeintStepVisual>()
                ?? carrier.gameObject.AddComponent<FeintStepVisual>();
            visual.Fire(carrier);
        }
        private void Awake()
        {
            var shader = SwordVisualResources.FindShader("Sprites/Default");
            // Without the shader no material or lines are built. Spawn then returns at once and
            // Update skips the null slots, but Fire still spawns the afterimages.
            if (shader == null) return;
            _material = SwordVisualResources.Counted(new Material(shader));
            // Each streak narrows from 0.022 at its start point to 0.002 at its tip.
            var taper = new AnimationCurve(new Keyframe(0f, .022f), new Keyframe(1f, .002f));
            for (var i = 0; i < MaxLines; i++)
            {
                var line = new GameObject("MT_FeintLine");
                line.transform.SetParent(transform, false);
                var renderer = line.AddComponent<LineRenderer>();
                renderer.sharedMaterial = _material;
                renderer.useWorldSpace = true;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.numCapVertices = 1;
                renderer.widthCurve = taper;
                renderer.positionCount = 2;
                renderer.enabled = false;
                _traces[i] = new Trace { Renderer = renderer };
            }
        }
        private void Fire(Character carrier)
        {
            _angle = Mathf.Repeat(_angle + 137.5f, 360f);
            var dodge = Quaternion.AngleAxis(_angle, Vector3.up) * carrier.transform.forward;
            for (var i = 0; i < 12; i++)
                Spawn(carrier.transform, dodge);
            for (var i = 0; i < 3; i++)
            {
                // The three afterimages get alphas of 0.3, 0.2 and 0.1. They head at -70, 0 and
                // +70 degrees from the dodge, with speeds of 0.8, 1.5 and 2.2.
                var color = Ghost * new Color(1f, 1f, 1f, 1f - i / 3f);
                var direction = Quaternion.AngleAxis((i - 1) * 70f, Vector3.up) * dodge;
                ShadowAfterimage.SpawnDrifting(carrier, color, direction * (0.8f + 0.7f * i), 0.35f);
            }
        }
        private void Spawn(Transform root, Vector3 dodge)
        {
            if (_material == null) return;
            // Trace is a class, so this starts as null and stays null when every slot is busy.
            var trace = default(Trace);
            for (var i = 0; i < MaxLines; i++)
                if (_traces[i].Age < 0)
                {
                    trace = _traces[i];
                    break;
                }

            if (trace == null)
                return;

            var back = dodge;
            // The horizontal axis perpendicular to the dodge. With spin, it places each start
            // point on a flattened ellipse around the body, whose vertical extent is a quarter of
            // the horizontal.
            var right = Vector3.Cross(Vector3.up, back).normalized;
            var spin = Random.Range(0f, Mathf.PI * 2f);
            var offset = Random.Range(.35f, .7f);
            trace.Start = root.position + Vector3.up * Random.Range(.25f, 1.75f)
                + right * Mathf.Cos(spin) * offset + Vector3.up * Mathf.Sin(spin) * offset * .25f
                + back * Random.Range(-.2f, .4f);
            // Streaks point against the dodge direction. Age 0 marks the slot as taken.
            trace.Direction = -back; trace.Length = Random.Range(1.4f, 2.4f); trace.Age = 0;
            trace.Renderer.widthMultiplier = Random.Range(.6f, 1.2f);
            trace.Renderer.enabled = true;
        }
        private void Update()
        {
            var delta = Time.deltaTime;
            for (var i = 0; i < MaxLines; i++)
            {
                var trace = _traces[i];
                if (trace == null || trace.Age < 0) continue;
                trace.Age += delta;
                var progress = trace.Age / Lifetime;
                if (progress >= 1f) { trace.Age = -1f; trace.Renderer.enabled = false; continue; }
                // A streak reaches full length in the first third of its life; at progress 0.2 it
                // is 60% long.
                var length = trace.Length * Mathf.Min(1f, progress * 3f);
                // The whole streak slides along its direction by 60% of its length over its life.
                var start = trace.Start + trace.Direction * (trace.Length * .6f * progress);
                trace.Renderer.SetPosition(0, start);
                trace.Renderer.SetPosition(1, start + trace.Direction * length);
                // Alpha holds at 0.8 × 0.9 = 0.72 until half the lifetime, then falls linearly; at
                // progress 0.75 it is 0.5 × 0.72 = 0.36.
                var color = White; color.a = Mathf.Clamp01((1f - progress) / .5f) * .8f * White.a;
                // The tip is fully transparent, so each streak fades toward its end.
                var fade = color; fade.a = 0; trace.Renderer.startColor = color; trace.Renderer.endColor = fade;
            }
        }
        private void OnDestroy()
        {
            if (_material != null) Destroy(_material);
        }
        private sealed class Trace
        {
            public LineRenderer Renderer;
            public Vector3 Start, Direction;
            public float Length;
            public float Age = -1f;
        }
    }
}
