/*
 * Draws short streak lines around a character from a fixed pool of line renderers.
 * TriggerStepBurst fires an opening volley and opens a 0.35 s window. During that window Update
 * adds lines along the character's smoothed horizontal velocity, and every frame AnimateLine moves
 * and fades each live line until its 0.28 s life ends. A line's slot is free while its Age is
 * below zero, which SpawnLine searches for. StopStepBurst, OnDisable and death hide all lines at
 * once.
 */
using PRIRONOR.Touki.Progression;
using PRIRONOR.Touki.UI;
using UnityEngine;

namespace PRIRONOR.Touki.Step
{
    /// <summary>
    /// Draws thin velocity lines that streak past and behind the actor while a
    /// step burst is active.
    /// </summary>
    public class StepLinesEffect : MonoBehaviour
    {
        /// <summary>
        /// When every pooled line is alive, a spawn request is dropped instead of recycling a line.
        /// </summary>
        private const int MaxLines = 28;
        private const float Lifetime = 0.28f;

        private readonly LineTrace[] _traces = new LineTrace[MaxLines];
        /// <summary>
        /// Shared by all lines; created in CreatePool and destroyed in OnDestroy.
        /// </summary>
        private Material _material;

        private float _nextSpawn;
        /// <summary>
        /// Time.time until which burst spawning continues.
        /// </summary>
        private float _burstUntil;

        private Vector3 _lastPos;
        private Vector3 _velocity;
        /// <summary>
        /// False until a position has been sampled, so the first frame does not derive velocity
        /// from a stale position.
        /// </summary>
        private bool _hasLast;

        private Character _actor;
        private Player _player;

        private void CreatePool()
        {
            _material = new Material(Shader.Find("Sprites/Default"));
            // Width tapers from 0.022 at the head to 0.002 at the tail, before each line's own
            // multiplier.
            AnimationCurve curve = new AnimationCurve(
                new Keyframe(0f, 0.022f),
                new Keyframe(1f, 0.002f));

            for (int i = 0; i < MaxLines; i++)
            {
                GameObject obj = new GameObject("MT_LineaVelocidad");
                // Children of this object, so they are destroyed with it; their positions are
                // still set in world space.
                obj.transform.SetParent(transform, false);

                LineRenderer lr = obj.AddComponent<LineRenderer>();
                lr.sharedMaterial = _material;
                lr.useWorldSpace = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.numCapVertices = 1;
                lr.widthCurve = curve;
                lr.positionCount = 2;
                lr.enabled = false;

                _traces[i] = new LineTrace { Renderer = lr };
            }
        }

        private void Awake()
        {
            _actor = GetComponent<Character>();
            _player = _actor as Player;
            CreatePool();
        }

        /// <summary>
        /// Starts a short burst of velocity lines.
        /// </summary>
        public void TriggerStepBurst()
        {
            Character actor = _actor;
            if (actor == null) return;

            _burstUntil = Time.time + 0.35f;

            // A small initial volley at the start of the burst.
            for (int i = 0; i < 12; i++)
                SpawnLine(actor, actor.transform.forward, 1.6f, 2.6f);
        }

        /// <summary>
        /// Hides all lines and ends the burst.
        /// </summary>
        internal void StopStepBurst()
        {
            HideAll();
            _burstUntil = 0f;
            // Resetting the timer lets the next burst spawn on its first frame.
            _nextSpawn = 0f;
        }

        private void OnDisable()
        {
            HideAll();
            _hasLast = false;
            _burstUntil = 0f;
        }

        private void OnDestroy()
        {
            if (_material != null) Destroy(_material);
        }

        private void Update()
        {
            Character actor = _actor;
            // A dead or missing actor hides the lines and restarts velocity sampling.
            if (actor == null || actor.IsDead())
            {
                HideAll();
                _hasLast = false;
                return;
            }

            float dt = Time.deltaTime;

            // Estimate the actor's actual velocity from position change.
            Vector3 pos = actor.transform.position;
            Vector3 rawVelocity = _hasLast && dt > 0f
                ? (pos - _lastPos) / dt
                : Vector3.zero;
            _lastPos = pos;
            _hasLast = true;

            rawVelocity.y = 0f;
            // Samples faster than 50 units per second (2500 squared) are ignored as position
            // jumps. Others blend in by dt × 10, for example about 0.167 at 60 fps.
            if (rawVelocity.sqrMagnitude < 2500f)
                _velocity = Vector3.Lerp(_velocity, rawVelocity, Mathf.Clamp01(dt * 10f));

            float speed = _velocity.magnitude;

            // Spawn a short streak of lines while the burst lasts.
            if (Time.time < _burstUntil)
            {
                _nextSpawn -= dt;
                if (_nextSpawn <= 0f)
                {
                    // One line per frame at most, so below about 66 fps the frame rate limits the
                    // spawn rate, not the 0.015 s interval.
                    _nextSpawn = 0.015f;
                    // Below 0.5 speed the smoothed direction is unreliable, so the facing
                    // direction is used instead.
                    Vector3 forward = speed > 0.5f ? _velocity / speed : actor.transform.forward;
                    SpawnLine(actor, forward, 1.2f, 2f);
                }
            }

            for (int i = 0; i < MaxLines; i++)
                AnimateLine(_traces[i], dt);
        }

        private void SpawnLine(Character p, Vector3 forward, float minLength, float maxLength)
        {
            LineTrace target = null;
            for (int i = 0; i < MaxLines; i++)
            {
                if (_traces[i].Age < 0f) { target = _traces[i]; break; }
            }
            if (target == null) return;

            // Streamlines wrap the body and trail behind it: spawn ahead/above/beside
            // the actor and let Direction = -forward drag them backward in AnimateLine.
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            float angle = Random.Range(0f, Mathf.PI * 2f);
            float radius = Random.Range(0.35f, 0.7f);

            // The start point lies on a ring 0.35 to 0.7 around the body, squashed to a quarter
            // vertically, 0.25 to 1.75 above the feet and slightly ahead.
            target.Start = p.transform.position
                           + Vector3.up * Random.Range(0.25f, 1.75f)
                           + side * (Mathf.Cos(angle) * radius)
                           + Vector3.up * (Mathf.Sin(angle) * radius * 0.25f)
                           + forward * Random.Range(-0.2f, 0.4f);
            target.Direction = -forward;
            target.Length = Random.Range(minLength, maxLength);
            target.Width = Random.Range(0.6f, 1.2f);
            // Mastered players get blue; other characters get gold inside the burst window and
            // white outside it.
            target.Color = _player != null && ToukiPalette.Mastered(_player) ? ToukiPalette.BlueCore
                 : Time.time < _burstUntil ? Gold : White;
            target.Age = 0f;

            target.Renderer.widthMultiplier = target.Width;
            target.Renderer.enabled = true;
        }

        private static void AnimateLine(LineTrace tr, float dt)
        {
            if (tr.Age < 0f) return;

            tr.Age += dt;
            float t = tr.Age / Lifetime;
            if (t >= 1f)
            {
                tr.Age = -1f;
                tr.Renderer.enabled = false;
                return;
            }

            // The line reaches full length within the first third of its life, while its head
            // slides back 0.6 of its length. Example: Length 2 at t = 0.5 gives a 2 m line
            // starting 0.6 m back.
            float trailLength = tr.Length * Mathf.Min(1f, t * 3f);
            Vector3 start = tr.Start + tr.Direction * (tr.Length * 0.6f * t);
            tr.Renderer.SetPosition(0, start);
            tr.Renderer.SetPosition(1, start + tr.Direction * trailLength);

            // Holds 0.8 of the color's alpha for the first half of life, then fades linearly; t =
            // 0.75 gives 0.4 × alpha.
            float alpha = Mathf.Clamp01((1f - t) / 0.5f) * 0.8f * tr.Color.a;
            Color head = tr.Color;
            head.a = alpha;

            Color tail = head;
            // A transparent tail turns each line into a gradient streak.
            tail.a = 0f;

            tr.Renderer.startColor = head;
            tr.Renderer.endColor = tail;
        }

        private void HideAll()
        {
            // Nothing to hide before the pool exists.
            if (_material == null) return;

            for (int i = 0; i < MaxLines; i++)
            {
                if (_traces[i].Age >= 0f)
                {
                    _traces[i].Age = -1f;
                    _traces[i].Renderer.enabled = false;
                }
            }
        }

        private static readonly Color White = new Color(1f, 0.97f, 0.92f, 1f);
        private static readonly Color Gold = new Color(1f, 0.80f, 0.30f, 0.65f);

        private class LineTrace
        {
            public LineRenderer Renderer;
            public Vector3 Start;
            public Vector3 Direction;
            public float Length;
            public float Width;
            public Color Color;
            /// <summary>
            /// Negative age marks the slot as free.
            /// </summary>
            public float Age = -1f;
        }
    }
}
