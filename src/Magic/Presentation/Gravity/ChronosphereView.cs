/*
 * Builds the local visuals for one chronosphere around a center point: a 96-point ring at radius
 * 20 that follows the terrain, a sphere visual of the same radius, the sound, and an optional echo
 * trail on the caster. Create builds it all once. The owner then calls Render, which fades the
 * ring by the clamped 0..1 part of its argument and steps the caster trail. Release hands the
 * sound off so it can finish its tail. OnDestroy removes the sound and trail if they are still
 * held.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magic.Presentation.Gravity
{
    /// <summary>Standalone client-local view. Boundary rays follow real terrain.</summary>
    internal sealed class ChronosphereView : MonoBehaviour
    {
        private static readonly Color BoundaryColor =
            new Color(0.55f, 0.2f, 0.9f, 0.22f);
        private LineRenderer _boundary;
        private SpellSphereVisual _sphere;
        private ChronosphereAudio _audio;
        private TemporalEchoTrail _casterTrail;
        private Character _caster;
        private Vector3 _casterCenter;
        private Vector3 _lastCasterPosition;
        private bool _hasCasterPosition;

        /// <summary>
        /// Clearing the reference stops OnDestroy from destroying a sound that Release has detached
        /// to play its tail.
        /// </summary>
        internal void Release(bool naturalExpiry)
        {
            if (_audio != null)
                _audio.Release(naturalExpiry);
            _audio = null;
        }

        /// <summary>
        /// Destroys the sound and trail explicitly, even if they were re-parented elsewhere.
        /// </summary>
        private void OnDestroy()
        {
            if (_audio != null)
                Destroy(_audio.gameObject);
            if (_casterTrail != null)
                Destroy(_casterTrail.gameObject);
            _casterTrail = null;
            _caster = null;
        }

        /// <summary>
        /// Returns null when headless; the caster may be null, and then no trail is made.
        /// </summary>
        internal static ChronosphereView Create(Vector3 center, float remaining, Character caster = null)
        {
            if (ElementalVfxRpc.Headless)
                return null;
            var go = new GameObject("MT_ChronosphereView");
            go.transform.position = center;
            var view = go.AddComponent<ChronosphereView>();
            view.Build(center, remaining, caster);
            return view;
        }

        internal void Render(float remaining)
        {
            StepCasterTrail();
            if (_boundary == null)
                return;
            // NaN becomes 0, so the ring turns invisible rather than taking a NaN alpha. Values
            // above 1 cap at the base alpha of 0.22.
            float strength = float.IsNaN(remaining)
                ? 0f
                : Mathf.Clamp01(remaining);
            Color color = BoundaryColor;
            color.a *= strength;
            _boundary.startColor = color;
            _boundary.endColor = color;
        }

        private void Build(Vector3 center, float remaining, Character caster)
        {
            _caster = caster;
            _casterCenter = center;
            // The trail is made only with a caster and custom effects on. Its world pose is kept
            // when it is parented here.
            if (_caster != null && MagicVfxSettings.CustomEffects)
            {
                _lastCasterPosition = _caster.transform.position;
                _hasCasterPosition = true;
                _casterTrail = TemporalEchoTrail.Create(_caster);
                if (_casterTrail != null)
                    _casterTrail.transform.SetParent(transform, true);
            }
            _audio = ChronosphereAudio.Create(transform, remaining);
            _boundary = gameObject.AddComponent<LineRenderer>();
            _boundary.positionCount = 96;
            _boundary.loop = true;
            _boundary.useWorldSpace = true;
            _boundary.widthMultiplier = 0.12f;
            _boundary.sharedMaterial = MagicMaterials.Particles(false, MagicMaterials.Tex("heal_streak"));

            // 25 keys at steps of 1/24 alternate full and 45% width around the loop, giving a
            // beaded ring.
            var keys = new Keyframe[25];
            for (int i = 0; i < keys.Length; i++)
                keys[i] = new Keyframe(i / 24f, i % 2 == 0 ? 1f : 0.45f);
            _boundary.widthCurve = new AnimationCurve(keys);
            _boundary.startColor = BoundaryColor;
            _boundary.endColor = BoundaryColor;
            _boundary.shadowCastingMode = ShadowCastingMode.Off;
            _boundary.receiveShadows = false;

            // The terrain-following ring is used only when the ground is within 20 units
            // vertically of the center; otherwise the ring is a flat circle just above the center
            // height.
            bool terrain = ZoneSystem.instance != null &&
                Mathf.Abs(ZoneSystem.instance.GetGroundHeight(center) - center.y) < 20f;
            for (int i = 0; i < _boundary.positionCount; i++)
            {
                // 96 directions, evenly spaced 3.75° apart.
                float angle = i * (Mathf.PI * 2f / _boundary.positionCount);
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _boundary.SetPosition(i, BoundaryPoint(center, direction, terrain));
            }

            // The sphere uses the same center, the same radius of 20 and the same tint as the
            // ring. It is re-parented with its world pose kept so it is destroyed along with this
            // view.
            _sphere = SpellSphereVisual.Create(
                center,
                20f,
                remaining,
                BoundaryColor,
                purpose: "MT_ChronosphereVisual",
                grow: 0f);
            if (_sphere != null)
            {
                _sphere.transform.SetParent(transform, true);
                _sphere.SetExternalFrame(center, 20f);
            }
            // Applies the starting alpha.
            Render(remaining);
        }

        /// <summary>
        /// A missing or dead caster gets Step(1). Otherwise the trail gets 0 only while the caster
        /// is inside and moved more than 0.01 units since the last call; the first call compares
        /// against the position stored in Build.
        /// </summary>
        private void StepCasterTrail()
        {
            if (_casterTrail == null)
                return;
            Character caster = _caster;
            if (caster == null || caster.IsDead())
            {
                _casterTrail.Step(1f);
                return;
            }

            Vector3 position = caster.transform.position;
            bool inside = ChronosphereRules.Contains(
                (position - _casterCenter).sqrMagnitude);
            bool moving = _hasCasterPosition &&
                (position - _lastCasterPosition).sqrMagnitude > 1e-4f;
            _lastCasterPosition = position;
            _hasCasterPosition = true;
            _casterTrail.Step(inside && moving ? 0f : 1f);
        }

        /// <summary>
        /// Bisects for the horizontal distance at which the ground point lies exactly 20 from the
        /// center in 3D, so that the ring traces where the sphere meets the terrain. For example,
        /// ground 12 higher than the center converges near 16, since 16² + 12² = 400. Nine halvings
        /// of 20 leave about 0.04 of error.
        /// </summary>
        private static Vector3 BoundaryPoint(Vector3 center, Vector3 direction, bool terrain)
        {
            if (!terrain)
                return center + direction * 20f + Vector3.up * 0.05f;

            float inside = 0f;
            float outside = 20f;
            for (int i = 0; i < 9; i++)
            {
                float middle = (inside + outside) * 0.5f;
                Vector3 point = center + direction * middle;
                point.y = ZoneSystem.instance.GetGroundHeight(point);
                if ((point - center).sqrMagnitude <= 400f)
                    inside = middle;
                else
                    outside = middle;
            }
            // Taking the inside bound keeps the point within the sphere. The 0.05 lift holds the
            // line just above the ground surface.
            Vector3 result = center + direction * inside;
            result.y = ZoneSystem.instance.GetGroundHeight(result) + 0.05f;
            return result;
        }
    }
}
