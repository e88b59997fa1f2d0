/*
 * Spawns short-lived club visuals: radial air fronts, expanding or pulsing purple bubbles, capture
 * bubbles that follow a character, and a capped host for burst objects. Create builds a host
 * object carrying a ClubBubbleVisual. It prefers a sphere from SphereVisuals and otherwise falls
 * back to a collider-less primitive sphere with its own material copy. Update then resizes
 * whichever visual exists each frame and destroys the host when its time runs out. The static
 * Captured map links each target to its newest bubble, so a new capture replaces the old one and
 * cleanup never removes a newer entry.
 */
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;

namespace PRIRONOR.Weapons.Clubs
{
    // Short-lived club air effects.
    internal static class ClubAirFronts
    {
        internal static void Radial(Vector3 center, float radius, bool inward = false, bool gravity = false)
        {
            if (Jotunn.Managers.GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
            // The gravity flag only picks the tint; both variants share the same radial front.
            GravityAirFronts.Radial(center, radius, inward, gravity ? Gravity : Earth);
        }

        internal static readonly Color Earth=new Color(.72f,.48f,.2f,.9f), Gravity=new Color(.7f,.26f,1f,.85f);
    }

    // Re-targetable capture record. Capture replaces any existing record for the target.
    internal sealed class ClubBubbleVisual : MonoBehaviour
    {
        private static readonly Color Purple = new Color(.7f,.35f,1f,1f);
        /// <summary>
        /// Holds at most one bubble per character; entries are removed in OnDisable.
        /// </summary>
        private static readonly Dictionary<Character, ClubBubbleVisual> Captured = new Dictionary<Character, ClubBubbleVisual>();
        private ISphereVisual _sphere;
        private Character _target;
        private Vector3 _center;
        private float _radius, _age, _captureSeconds;
        private Transform _fallback;
        private Material _material;
        private bool _pulse, _inward;

        internal static void Expand(Vector3 center, float radius) { Create(center, radius, null); }
        internal static void Pulse(Vector3 center, float radius, bool inward)
        { Create(center, radius, null, 0f, true, inward); }
        internal static void Capture(Character target, float seconds)
        {
            if (target == null) return;
            // Stopping first disables the old record, whose OnDisable drops its map entry before
            // Create stores the new one; in headless mode the old capture is still stopped.
            StopCapture(target);
            // The radius is 70% of the target's height but at least 1.2; for example, height 2
            // gives 1.4 and height 1 gives 1.2.
            Create(target.GetCenterPoint(), Mathf.Max(1.2f, target.GetHeight() * .7f), target, seconds);
        }
        private static void Create(Vector3 center, float radius, Character target, float seconds = 0f, bool pulse = false, bool inward = false)
        {
            if (Jotunn.Managers.GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
            GameObject root = new GameObject("MT_ClubGravityBubble"); ClubBubbleVisual c = root.AddComponent<ClubBubbleVisual>();
            c._pulse = pulse; c._inward = inward;
            c._center = center; c._radius = radius; c._target = target; c._captureSeconds = seconds;
            if (target != null) { Captured[target] = c; ArcaneAuraParticles.Attach(root.transform, target, Purple, seconds); }
            // Inward pulses start at full radius and other bubbles start near zero; Update sets
            // the real size from the first frame on.
            c._sphere = SphereVisuals.Create(center, pulse && inward ? radius : .01f, Purple);
            // A successful sphere visual makes the primitive fallback unnecessary.
            if (c._sphere != null) return;
            Material material = SharedVfxBundle.Material("MT_SoundSphere", "mt_ghost");
            if (material == null) return;
            GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is disabled at once because Destroy only takes effect at the end of the
            // frame.
            Collider visualCollider = visual.GetComponent<Collider>(); visualCollider.enabled = false; UnityEngine.Object.Destroy(visualCollider);
            visual.transform.SetParent(root.transform, false); c._fallback = visual.transform;
            // A primitive sphere has diameter 1, so the scale is twice the radius.
            visual.transform.position = center; visual.transform.localScale = Vector3.one * (pulse && inward ? radius * 2f : .02f);
            // The copy keeps the purple tint off the shared bundle material and is destroyed in
            // OnDestroy.
            c._material = SwordVisualResources.Counted(new Material(material)); c._material.SetColor("_Color", Purple);
            visual.GetComponent<MeshRenderer>().sharedMaterial = c._material;
        }
        private void Update()
        {
            _age += Time.deltaTime;
            float radius;
            // The reference cast tells a capture bubble apart from a free one even after the
            // target object is destroyed; the following Unity null check then catches that
            // destroyed target.
            if ((object)_target != null)
            {
                if (_target == null || _target.IsDead() || _age >= _captureSeconds)
                { UnityEngine.Object.Destroy(gameObject); return; }
                _center = _target.GetCenterPoint(); radius = _radius;
            }
            else if (_pulse)
            {
                radius = ClubGravityRules.PulseRadius(_age, _radius, _inward);
                // Pulses last 1.05 s and plain bubbles 1.4 s; capture bubbles last for their given
                // seconds.
                if (_age >= 1.05f) { UnityEngine.Object.Destroy(gameObject); return; }
            }
            else
            {
                radius = ClubGravityRules.BubbleRadius(_age, _radius);
                if (_age >= 1.4f) { UnityEngine.Object.Destroy(gameObject); return; }
            }
            _sphere?.SetFrame(_center, radius);
            if (_fallback != null) { _fallback.position = _center; _fallback.localScale = Vector3.one * (radius * 2f); }
        }
        internal static void StopCapture(Character target)
        {
            ClubBubbleVisual oldRecord;
            if (target == null || !Captured.TryGetValue(target, out oldRecord) || oldRecord == null) return;
            // Disabling runs OnDisable immediately, freeing the sphere and the map entry before
            // the deferred Destroy.
            oldRecord.enabled = false; UnityEngine.Object.Destroy(oldRecord.gameObject);
        }
        private void OnDisable()
        {
            _sphere?.Dispose(); _sphere = null;
            // The entry is removed only if it still points to this record, so a replaced bubble's
            // teardown leaves the newer capture registered.
            ClubBubbleVisual record; if ((object)_target != null && Captured.TryGetValue(_target, out record) && (object)record == this) Captured.Remove(_target);
        }
        private void OnDestroy() { if (_material != null) UnityEngine.Object.Destroy(_material); }
    }
    // Self-destroying host object with a bounded number alive at once.
    internal sealed class ClubEarthBurstLifetime : MonoBehaviour
    {
        /// <summary>
        /// Create returns null once 12 hosts are alive, so callers must handle a null result.
        /// </summary>
        private const int Maximum = 12;
        private static int _active;
        internal static GameObject Create(string name, float seconds)
        { if (_active >= Maximum) return null; GameObject o = new GameObject(name); o.AddComponent<ClubEarthBurstLifetime>(); _active++; UnityEngine.Object.Destroy(o, seconds); return o; }
        /// <summary>
        /// Each host is counted down once when its timed Destroy fires; the count is clamped so it
        /// never goes below zero.
        /// </summary>
        private void OnDestroy() { _active = Mathf.Max(0, _active - 1); }
    }
}
