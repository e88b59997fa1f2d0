/*
 * Draws a short-lived coating effect that follows a character's equipped weapon through one thrust
 * or sweep, then hides itself and is later destroyed. Attach builds a new object with three
 * stacked line layers, optional streak lines, an optional water ribbon and a particle spray, and
 * schedules the object's destruction. Slash reuses that setup as a recolored sweep that emits no
 * particles. Each LateUpdate reads the weapon position and lays out points with PlaceThrust or
 * PlaceSweep, then colors, draws and emits from those points in that order. It also stores the tip
 * so the next frame can estimate velocity. A static counter shared by all instances caps how many
 * can be alive at once.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal sealed class AtgeirCoatingFollower : MonoBehaviour
    {
        private const int Points = 32;
        private const float ThrustSeconds = 0.5f;
        private const float SweepSeconds = 0.8f;
        private const float SweepFade = 0.4f;
        private const float SweepEchoEvery = 0.05f;
        private const float SweepArc = 45f;
        /// <summary>
        /// Live instance count across all followers. Attach raises it and refuses to create a
        /// ninth, and OnDestroy lowers it.
        /// </summary>
        private static int _active;
        /// <summary>
        /// Thrust streak layout in _streaks, in this order: Ahead lines around the blade, then
        /// Behind lines trailing from the chest, then Rings circles behind the tip. Water thrusts
        /// get only the Ahead lines.
        /// </summary>
        private const int Ahead = 6;
        private const int Behind = 5;
        private const int Rings = 2;
        private const int StreakPoints = 14;
        private const int RingPoints = 18;
        private static readonly AnimationCurve ThrustProfile = new AnimationCurve(
            new Keyframe(0f, .15f), new Keyframe(.3f, 1f),
            new Keyframe(.75f, .7f), new Keyframe(1f, 0f));
        private static readonly AnimationCurve SweepProfile = new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(.35f, .9f), new Keyframe(1f, 0f));
        private static readonly AnimationCurve StreakProfile =
            new AnimationCurve(new Keyframe(0f, .2f),
                new Keyframe(.45f, 1f), new Keyframe(1f, 0f));
        private static readonly AnimationCurve RingProfile =
            AnimationCurve.Constant(0f, 1f, 1f);
        /// <summary>
        /// Layer 0 is the edge, 1 the body and 2 the core. Paint, SetPoints and both width formulas
        /// choose colors, depth offsets and widths by this index.
        /// </summary>
        private readonly LineRenderer[] _layers = new LineRenderer[3];
        private readonly Vector3[] _points = new Vector3[Points];
        /// <summary>
        /// Sweep tip samples, newest first. _samples counts how many slots are filled, up to
        /// Points.
        /// </summary>
        private readonly Vector3[] _history = new Vector3[Points];
        /// <summary>
        /// Scratch buffer holding _points back to front, for the thrust ribbon.
        /// </summary>
        private readonly Vector3[] _reversed = new Vector3[Points];
        private LineRenderer[] _streaks;
        private Humanoid _actor;
        private ParticleSystem _spray;
        private Color _edge, _body, _core;
        private bool _water, _sweep, _plain;
        /// <summary>
        /// _age is seconds since Attach. _nextDrop and _nextEcho are Time.time deadlines for the
        /// next particle burst and the next water echo.
        /// </summary>
        private float _age, _nextDrop, _nextEcho;
        private int _samples;
        /// <summary>
        /// Blade point from the previous drawn frame, used by Emit to estimate how fast the tip is
        /// moving.
        /// </summary>
        private Vector3 _lastTip;
        private AnimeWaterRibbon _ribbon;

        /// <summary>
        /// Builds a wind sweep follower and recolors it for a weapon slash: red for the axe code,
        /// violet for the knife code, blue for any other code. Marking it plain makes Emit return
        /// at once, so the spray created by Attach never fires. Widths are rewritten with the same
        /// 1.3, 1 and 0.3 layer ratios; for example, an axe gives 0.975, 0.75 and 0.225.
        /// </summary>
        internal static void Slash(Humanoid actor, int kind)
        {
            var follower = Attach(actor, false, true);
            if (follower == null) return;
            bool red = kind == AtgeirCoatingRelease.AxeSlash;
            bool violet = kind == AtgeirCoatingRelease.KnifeSlash;
            follower._plain = true;
            follower._edge = red ? new Color(.45f, .02f, .02f, .9f)
                : violet ? new Color(.3f, .08f, .45f, .9f)
                : new Color(.05f, .25f, .6f, .9f);
            follower._body = red ? new Color(1f, .16f, .12f, 1f)
                : violet ? new Color(.8f, .3f, 1f, 1f)
                : new Color(.25f, .65f, 1f, 1f);
            follower._core = red ? new Color(1f, .85f, .7f, 1f)
                : violet ? new Color(.95f, .85f, 1f, 1f)
                : new Color(.85f, .95f, 1f, 1f);
            float size = red ? 0.75f : (violet ? 0.45f : 0.55f);
            for (int i = 0; i < follower._layers.Length; i++)
                follower._layers[i].widthMultiplier =
                    size * (i == 1 ? 1f : i == 0 ? 1.3f : 0.3f);
        }

        /// <summary>
        /// Returns null when there is no actor or eight followers are already alive, so callers
        /// must check the result. Each follower that is created is counted, and its object is
        /// destroyed 1.5 seconds after its drawing life ends.
        /// </summary>
        internal static AtgeirCoatingFollower Attach(
            Humanoid actor, bool water, bool sweep)
        {
            if (actor == null || _active >= 8) return null;
            var go = new GameObject(water
                ? "MT_AtgeirWaterCoating" : "MT_AtgeirWindCoating");
            var follower = go.AddComponent<AtgeirCoatingFollower>();
            _active++;
            follower._actor = actor;
            follower._water = water;
            follower._sweep = sweep;
            follower._edge = water
                ? new Color(.95f, .98f, 1f, .95f) : new Color(.18f, .55f, .2f, .9f);
            follower._body = water
                ? new Color(.05f, .36f, .95f, 1f) : new Color(.45f, .9f, .45f, 1f);
            follower._core = water
                ? new Color(.45f, .85f, 1f, 1f) : new Color(1f, .98f, .85f, 1f);
            var profile = sweep ? SweepProfile : ThrustProfile;
            // Sweeps are wider than thrusts, and water is wider than wind. For example, a water
            // sweep's edge layer gets 1 × 1.3 = 1.3.
            float size = sweep ? (water ? 1f : .85f) : (water ? .55f : .45f);
            for (int i = 0; i < follower._layers.Length; i++)
            {
                var line = SwordVisualResources.NewLine(go.transform, true, profile);
                line.sharedMaterial = SwordVisualResources.Water;
                line.numCapVertices = 0;
                line.positionCount = Points;
                line.widthMultiplier = size * (i == 1 ? 1f : i == 0 ? 1.3f : 0.3f);
                follower._layers[i] = line;
            }
            if (!sweep)
            {
                // Water thrusts get 6 streaks and wind thrusts get 6 + 5 + 2 = 13. PlaceThrust
                // indexes into the array in this same order.
                follower._streaks = new LineRenderer[Ahead + (water ? 0 : Behind + Rings)];
                for (int i = 0; i < follower._streaks.Length; i++)
                {
                    // Only the last Rings entries are closed loops with RingPoints positions. The
                    // others hold StreakPoints positions, which Curve fills.
                    bool ring = i >= Ahead + Behind;
                    var line = SwordVisualResources.NewLine(
                        go.transform, true, ring ? RingProfile : StreakProfile);
                    line.sharedMaterial = SwordVisualResources.Water;
                    line.numCapVertices = 0;
                    line.loop = ring;
                    line.positionCount = ring ? RingPoints : StreakPoints;
                    line.widthMultiplier = ring ? 0.06f
                        : i < Ahead ? (water ? 0.16f : 0.13f) : 0.07f;
                    follower._streaks[i] = line;
                }
            }
            if (water && AnimeWaterRibbon.Available)
                follower._ribbon = new AnimeWaterRibbon(go.transform, Points);
            follower._spray = SwordVisualResources.Particles(go.transform,
                water ? new Color(.45f, .8f, 1f, 1f)
                      : new Color(.55f, .78f, .3f, 1f),
                water ? .7f : 2.6f, water ? .14f : .28f, 400,
                water ? 1.2f : .02f);
            follower._spray.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                water ? SwordVisualResources.WaterDroplet : SwordVisualResources.Leaf;
            // Water droplets keep their start color. Wind leaves get a random start rotation
            // between 0 and 2π.
            if (water)
            {
                var colors = follower._spray.colorOverLifetime;
                colors.enabled = false;
            }
            else
            {
                var main = follower._spray.main;
                main.startRotation =
                    new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            }
            Destroy(go, (sweep ? SweepSeconds : ThrustSeconds) + 1.5f);
            return follower;
        }

        private void LateUpdate()
        {
            _age += Time.deltaTime;
            float life = _sweep ? SweepSeconds : ThrustSeconds;
            var weapon = _actor != null
                ? Weapons.UI.PreparedWeaponVisual.EquippedWeaponRoot(_actor) : null;
            // Hiding disables this component, so LateUpdate stops running. The object stays until
            // the timed Destroy from Attach removes it.
            if (weapon == null || _age >= life)
            {
                Hide();
                return;
            }
            var tip = weapon.transform.position;
            var blade = WeaponArtLooks.BladePoint(
                _actor, tip + _actor.transform.forward * 1.3f);
            var along = blade - tip;
            // A blade point within 0.1 units of the weapon root gives no usable direction. The
            // frame is then skipped, and the previous drawing stays as it was.
            if (along.sqrMagnitude < .01f) return;
            along.Normalize();
            // Thrusts fade over the last 45% of their life. With a life of 0.5 s, fading starts at
            // 0.275 s; at 0.3875 s alpha is 1 − 0.1125 / 0.225 = 0.5.
            float alpha = _sweep ? 1f
                : 1f - Mathf.Clamp01((_age - life * .55f) / (life * .45f));
            // Both placement methods fill _points, which the painting, ribbon and emission steps
            // after them read.
            if (_sweep) PlaceSweep(blade, along);
            else PlaceThrust(blade, along);
            Paint(alpha);
            PaintStreaks(alpha);
            DrawRibbon(alpha, life);
            Emit(blade, along);
            _lastTip = blade;
        }

        private void PlaceThrust(Vector3 tip, Vector3 along)
        {
            // Builds a frame around the blade. side is horizontal and perpendicular to the blade,
            // falling back to the actor's right when the blade points almost straight up or down.
            // up completes the right angle.
            var side = Vector3.Cross(along, Vector3.up);
            if (side.sqrMagnitude < .01f) side = _actor.transform.right;
            side.Normalize();
            var up = Vector3.Cross(side, along).normalized;
            // grow eases from 0 to 1 over the first 0.14 s (28% of 0.5 s). It controls how far the
            // streaks and rings have unfolded.
            float grow = Mathf.SmoothStep(0f, 1f, _age / (ThrustSeconds * .28f));
            float reach = _water ? 3.3f : 2.8f;
            var far = tip + along * reach;
            // A straight line from the tip to far. Thrusts never call SetPoints, so these points
            // feed only the ribbon and the particle sources.
            for (int i = 0; i < Points; i++)
                _points[i] = Vector3.Lerp(tip, far, i / (float)(Points - 1));
            for (int i = 0; i < Ahead; i++)
            {
                // Six streaks sit 60° apart, starting at 25°. They alternate between 0.55 and 0.8
                // from the axis and start 1.1, 1.3 or 1.5 behind the tip. All of them bend in to
                // meet at far.
                float angle = (i * 360f / Ahead + 25f) * Mathf.Deg2Rad;
                float out_ = .55f + .25f * (i % 2);
                var dir = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                var start = tip - along * (1.1f + .2f * (i % 3)) + dir * out_;
                var mid = tip + along * (reach * .35f) + dir * out_ * .9f;
                Curve(_streaks[i], start, mid, far, grow);
            }
            // Water has only the Ahead streaks, so returning here keeps the indexes below in
            // range.
            if (_water) return;
            var back = -_actor.transform.forward;
            var chest = _actor.GetCenterPoint();
            for (int i = 0; i < Behind; i++)
            {
                // Five back streaks sit 72° apart on an ellipse 0.7 wide and 0.6 tall around the
                // chest. Each starts a further 0.15 back than the one before and trails 1.4 or 1.7
                // behind its start.
                float angle = (i * 360f / Behind + 10f) * Mathf.Deg2Rad;
                var dir = _actor.transform.right * Mathf.Cos(angle) * .7f
                        + Vector3.up * Mathf.Sin(angle) * .6f;
                var start = chest + back * (.6f + .15f * i) + dir;
                Curve(_streaks[Ahead + i], start, start + back * .7f,
                    start + back * (1.4f + .3f * (i % 2)), grow);
            }
            for (int r = 0; r < Rings; r++)
            {
                var ring = _streaks[Ahead + Behind + r];
                // Ring 0 sits 0.6 behind the tip with radius 0.32, and ring 1 sits 1.3 behind with
                // radius 0.44. Both radii are scaled by grow, and both rings lie in the plane
                // across the blade.
                var center = tip - along * (.6f + .7f * r);
                float radius = (.32f + .12f * r) * grow;
                for (int i = 0; i < RingPoints; i++)
                {
                    float angle = i * Mathf.PI * 2f / RingPoints;
                    ring.SetPosition(i, center + (side * Mathf.Cos(angle)
                        + up * Mathf.Sin(angle)) * radius);
                }
            }
        }

        /// <summary>
        /// Samples a quadratic Bézier curve from start through control toward end, but t only runs
        /// up to grow. At grow 0.5 the last point lands at the curve's midpoint, so the streak
        /// lengthens as grow rises.
        /// </summary>
        private static void Curve(
            LineRenderer line, Vector3 start, Vector3 control, Vector3 end, float grow)
        {
            for (int i = 0; i < StreakPoints; i++)
            {
                float t = grow * i / (StreakPoints - 1);
                float u = 1f - t;
                line.SetPosition(i, u * u * start + 2f * u * t * control + t * t * end);
            }
        }

        private void PlaceSweep(Vector3 tip, Vector3 along)
        {
            // Newest sample goes to index 0, and the oldest drops off once 32 are held. Slots past
            // _samples repeat the oldest sample. For example, after three frames, points 3 to 31
            // all equal _history[2], so the line bunches there.
            if (_samples < Points) _samples++;
            for (int i = _samples - 1; i > 0; i--) _history[i] = _history[i - 1];
            // Each sample is pushed 0.45 (water) or 0.55 (wind) further along the blade past its
            // tip.
            _history[0] = tip + along * (_water ? 0.45f : 0.55f);
            for (int i = 0; i < Points; i++)
                _points[i] = _history[Mathf.Min(i, _samples - 1)];
            SetPoints();
        }

        /// <summary>
        /// Moves layer r by r × 0.015 toward the main camera, so the core draws in front of the
        /// body and the body in front of the edge. Without a main camera, all three layers share
        /// the same positions.
        /// </summary>
        private void SetPoints()
        {
            var camera = Camera.main;
            for (int r = 0; r < _layers.Length; r++)
                for (int i = 0; i < Points; i++)
                {
                    var lift = camera != null
                        ? (camera.transform.position - _points[i]).normalized
                        : Vector3.zero;
                    _layers[r].SetPosition(i, _points[i] + lift * (r * 0.015f));
                }
        }

        private void Paint(float alpha)
        {
            for (int i = 0; i < _layers.Length; i++)
            {
                var color = i == 0 ? _edge : (i == 1 ? _body : _core);
                var start = color;
                var end = color;
                start.a *= alpha;
                // On a sweep the end alpha is zero, fading each layer toward its oldest sample.
                // Layers are enabled only for wind sweeps, which include Slash followers.
                end.a *= _sweep ? 0f : alpha;
                _layers[i].startColor = start;
                _layers[i].endColor = end;
                _layers[i].enabled = _sweep && !_water;
            }
        }

        private void DrawRibbon(float alpha, float life)
        {
            if (_ribbon == null) return;
            if (_sweep)
            {
                // Fades over the last SweepFade seconds. With a life of 0.8, fading starts at 0.4
                // s, reaches 0.5 at 0.6 s and reaches 0 at 0.8 s.
                float fade = 1f - Mathf.Clamp01((_age - (life - SweepFade)) / SweepFade);
                _ribbon.Draw(_points, _samples, 0.95f, alpha * fade);
                return;
            }
            // The thrust ribbon runs from far back to the tip. Its width eases from 0 to 0.5 over
            // the first 0.12 s.
            for (int i = 0; i < Points; i++) _reversed[i] = _points[Points - 1 - i];
            _ribbon.Draw(
                _reversed, Points, 0.5f * Mathf.SmoothStep(0f, 1f, _age / 0.12f), alpha);
        }

        private void PaintStreaks(float alpha)
        {
            if (_streaks == null) return;
            // When a ribbon exists it replaces the streaks, so they stay hidden.
            if (_ribbon != null)
            {
                for (int i = 0; i < _streaks.Length; i++)
                    _streaks[i].enabled = false;
                return;
            }
            for (int i = 0; i < _streaks.Length; i++)
            {
                // Ahead streaks blend from body to a near-white tip (water) or to the core (wind)
                // at 55% alpha. Back streaks and rings blend from core to body at 70% alpha.
                bool ahead = i < Ahead;
                var color = ahead ? _body : _core;
                var tip = ahead
                    ? (_water ? new Color(.95f, .98f, 1f, 1f) : _core) : _body;
                color.a *= alpha * (ahead ? 0.55f : 0.7f);
                tip.a *= alpha;
                _streaks[i].startColor = color;
                _streaks[i].endColor = tip;
            }
        }

        private void Emit(Vector3 tip, Vector3 along)
        {
            if (_plain) return;
            if (Time.time >= _nextDrop)
            {
                // Burst interval is 0.025 s for water, 0.012 s for a wind sweep and 0.03 s for a
                // wind thrust. Bursts hold 4, 5 or 3 particles respectively.
                _nextDrop = Time.time + (_water ? 0.025f : (_sweep ? .012f : .03f));
                // Tip speed in units per second since the last frame. ClampMagnitude caps it at 8
                // (water) or 4 (wind) before it is scaled into the drift.
                var sweep = (tip - _lastTip) / Mathf.Max(0.001f, Time.deltaTime);
                var drift = _water
                    ? (_sweep ? Vector3.ClampMagnitude(sweep, 8f) * .5f : along * 4f)
                        + Random.insideUnitSphere * 1.8f + Vector3.up * 1.4f
                    : Vector3.ClampMagnitude(sweep, 4f) * .15f
                        + Random.insideUnitSphere * .9f + Vector3.up * .35f;
                // For a sweep, the source point is picked from filled history slots only; for a
                // thrust, from all 32 points.
                var source = _points[Random.Range(0, Mathf.Max(1, _sweep ? _samples : Points))];
                SwordVisualResources.Emit(_spray,
                    source + Random.insideUnitSphere * 0.25f, drift,
                    _water ? 4 : (_sweep ? 5 : 3));
            }
            // Echoes appear only for water sweeps drawn without the ribbon, at most once every
            // 0.05 s.
            if (!_water || !_sweep || _ribbon != null || Time.time < _nextEcho) return;
            _nextEcho = Time.time + SweepEchoEvery;
            var origin = _actor.transform.position;
            var span = tip - origin;
            span.y = 0f;
            // Crescent length is the horizontal distance from the actor to the tip plus 0.4, and
            // anything under 0.6 is skipped. facing is that direction's angle measured from +x
            // toward +z. For example, a tip straight along +z gives 90, and the angle argument
            // becomes 22.5 − 90 = −67.5.
            float length = span.magnitude + SweepFade;
            if (length < .6f) return;
            float facing = Mathf.Atan2(span.z, span.x) * Mathf.Rad2Deg;
            SwordWaterRing.Crescent(
                new Vector3(origin.x, tip.y - .2f, origin.z),
                length, SweepArc, SweepArc / 2f - facing,
                .65f, .9f, -60f, .55f, 0f);
            SwordWindTrails.Curls(tip, along, 1,
                new Color(.25f, .6f, 1f), 1f, 1f);
        }

        private void Hide()
        {
            for (int i = 0; i < _layers.Length; i++)
                if (_layers[i] != null) _layers[i].enabled = false;
            if (_streaks != null)
                for (int i = 0; i < _streaks.Length; i++)
                    if (_streaks[i] != null) _streaks[i].enabled = false;
            if (_ribbon != null) _ribbon.Hide();
            // Disabling the component ends all further placement, emission and echoes.
            enabled = false;
        }

        private void OnDestroy()
        {
            // The count is clamped at zero so it cannot go negative. The ribbon was created with
            // new rather than added as a component, so it is torn down explicitly here.
            _active = Mathf.Max(0, _active - 1);
            if (_ribbon != null) _ribbon.Destroy();
        }
    }
}
