/*
 * Keeps one lazily created trail renderer per copy index, tracing the moving tip of each
 * reflection copy. Follow starts or continues a copy's trail at the tip position and colour.
 * Release stops emitting so the trail fades out over LingerSeconds, and Dispose destroys every
 * trail that was created.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation
{
    internal sealed class ReflectionSlashTrails
    {
        internal const float LingerSeconds = 0.3f;
        private static readonly AnimationCurve Width = new(
            new Keyframe(0f, 1f), new Keyframe(0.6f, 0.55f), new Keyframe(1f, 0f));
        private readonly TrailRenderer[] _trails;
        /// <summary>
        /// Whether a copy's trail is currently drawing one continuous cut.
        /// </summary>
        private readonly bool[] _cutting;
        internal ReflectionSlashTrails(int copies)
        {
            _trails = new TrailRenderer[copies];
            _cutting = new bool[copies];
        }
        internal void Follow(int copy, Vector3 tip, Color color)
        {
            TrailRenderer trail = Trail(copy);
            // Starts afresh when the copy was not cutting or the tip moved more than 1.5 units
            // since the last call (compared squared, as 2.25), so no streak bridges the jump.
            if (!_cutting[copy] || (trail.transform.position - tip).sqrMagnitude > 1.5f * 1.5f)
            {
                trail.transform.position = tip;
                trail.Clear();
                _cutting[copy] = true;
            }
            trail.transform.position = tip;
            // The head takes the given colour at 0.85 alpha and the tail is fully transparent.
            trail.startColor = new(color.r, color.g, color.b, 0.85f);
            trail.endColor = new(color.r, color.g, color.b, 0f);
            trail.emitting = true;
        }
        internal void Release(int copy)
        {
            if (_trails[copy] != null) _trails[copy].emitting = false;
            _cutting[copy] = false;
        }
        internal void Dispose()
        {
            for (int i = 0; i < _trails.Length; i++)
                if (_trails[i] != null) Object.Destroy(_trails[i].gameObject);
        }
        private TrailRenderer Trail(int copy)
        {
            if (_trails[copy] != null) return _trails[copy];
            // Created without a parent, so each trail is placed purely by world position.
            GameObject g = new("MT_ReflectionSlash");
            TrailRenderer trail = g.AddComponent<TrailRenderer>();
            trail.time = LingerSeconds;
            trail.minVertexDistance = 0.05f;
            trail.widthMultiplier = 0.16f;
            trail.widthCurve = Width;
            trail.numCapVertices = 2;
            trail.textureMode = LineTextureMode.Stretch;
            trail.sharedMaterial = SwordVisualResources.AirRibbon;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.emitting = false;
            return _trails[copy] = trail;
        }
    }
}
