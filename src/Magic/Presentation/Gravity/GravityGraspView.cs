/*
 * Marks a held character with a translucent purple bubble carrying two orbit rings, a tether from
 * the caster to the target, and a GravityCastVisual attached to the bubble. Create adds the
 * component to the target and builds everything hidden. Show sets the caster and turns the visuals
 * on, LateUpdate tracks both characters each frame while enabled, and Hide or OnDisable turns them
 * off. If either character is lost or dies, the view hides itself. OnDestroy removes the bubble
 * and tether it created.
 */
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation.Gravity
{
    /// <summary>
    /// Continuous ownership visual for the actual held target. It is purely local;
    /// it has no transport and does not alter determinism.
    /// </summary>
    internal sealed class GravityGraspView : MonoBehaviour
    {
        /// <summary>
        /// Low alpha keeps the bubble translucent.
        /// </summary>
        private static readonly Color Purple = new Color(0.65f, 0.25f, 1f, 0.18f);
        private GravityCastVisual _gravity;
        private Character _target;
        private Player _caster;
        private GameObject _sphere;
        private LineRenderer _tether;
        private Renderer _renderer;
        /// <summary>
        /// A property block tints only this renderer and leaves the shared material unchanged.
        /// </summary>
        private readonly MaterialPropertyBlock _tint = new MaterialPropertyBlock();

        /// <summary>
        /// Each call adds another component to the target, so callers should keep the returned
        /// view.
        /// </summary>
        internal static GravityGraspView Create(Character target)
        {
            var visual = target.gameObject.AddComponent<GravityGraspView>();
            visual.Build(target);
            return visual;
        }

        private void Build(Character target)
        {
            _target = target;
            _sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphere.name = "MT_GravityGraspBubble";
            var col = _sphere.GetComponent<Collider>();
            if (col != null)
            {
                // Disabled at once because Destroy is deferred; the bubble never collides, even in
                // its first frame.
                col.enabled = false;
                Destroy(col);
            }
            _sphere.transform.SetParent(transform, false);
            // The primitive has a diameter of 1, so this sets the diameter. For a height of 1.8
            // and a radius of 0.5, that is max(2.34, 1.25) = 2.34.
            _sphere.transform.localScale = Vector3.one *
                Mathf.Max(target.GetHeight() * 1.3f, target.GetRadius() * 2.5f);
            _renderer = _sphere.GetComponent<Renderer>();
            _renderer.sharedMaterial = MagicMaterials.Particles(false, Texture2D.whiteTexture);
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // Both color property names are set, so the tint applies whichever one the material's
            // shader uses.
            _tint.SetColor("_Color", Purple);
            _tint.SetColor("_TintColor", Purple);
            _renderer.SetPropertyBlock(_tint);

            // Two open arcs of 1.7π at radius 0.52, just outside the primitive's 0.5 surface. One
            // is flattened in y and the other in z; as children of the bubble, they scale and spin
            // with it.
            for (int i = 0; i < 2; i++)
            {
                var orb = new GameObject("GravityOrbit");
                orb.transform.SetParent(_sphere.transform, false);
                var line = orb.AddComponent<LineRenderer>();
                line.sharedMaterial = MagicMaterials.Particles(false, Texture2D.whiteTexture);
                line.useWorldSpace = false;
                line.positionCount = 32;
                line.widthMultiplier = 0.012f;
                line.startColor = line.endColor = new Color(0.65f, 0.3f, 1f, 0.65f);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                for (int j = 0; j < line.positionCount; j++)
                {
                    float t = j / (float)(line.positionCount - 1) * Mathf.PI * 1.7f;
                    Vector3 position;
                    if (i == 0)
                        position = new Vector3(Mathf.Cos(t), Mathf.Sin(t) * 0.3f, Mathf.Sin(t));
                    else
                        position = new Vector3(Mathf.Cos(t), Mathf.Sin(t), Mathf.Sin(t) * 0.3f);
                    line.SetPosition(j, position * 0.52f);
                }
            }

            var tetherGo = new GameObject("MT_GravityGraspTether");
            tetherGo.transform.SetParent(transform, false);
            _tether = tetherGo.AddComponent<LineRenderer>();
            _tether.sharedMaterial = MagicMaterials.Particles(false, Texture2D.whiteTexture);
            _tether.positionCount = 2;
            // World space is used because both endpoints are world positions of two separate
            // characters.
            _tether.useWorldSpace = true;
            _tether.widthMultiplier = 0.045f;
            _tether.startColor = _tether.endColor = new Color(0.7f, 0.35f, 1f, 0.75f);
            _tether.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Starts hidden until Show is called.
            Hide();
        }

        internal void Show(Player caster)
        {
            _caster = caster;
            _sphere.SetActive(true);
            _tether.enabled = true;
            enabled = true;
            // Created only once per showing; a later Show call reuses it until Hide clears it. Its
            // radius is at least 1.2.
            if (_gravity == null)
            {
                _gravity = GravityCastVisual.Local(_target.transform.position,
                    Mathf.Max(1.2f, _target.GetRadius() + 0.8f), 3600f,
                    GravityCastStyle.Captured, _target, _sphere.transform);
            }
        }

        /// <summary>
        /// Disabling the component also fires OnDisable, which repeats this cleanup harmlessly. The
        /// null checks cover calls made after the children are destroyed.
        /// </summary>
        internal void Hide()
        {
            if (_gravity != null)
                _gravity.Stop();
            _gravity = null;
            if (_sphere != null)
                _sphere.SetActive(false);
            if (_tether != null)
                _tether.enabled = false;
            enabled = false;
        }

        private void LateUpdate()
        {
            // The caster is null until Show has been called.
            if (_target == null || _target.IsDead() || _caster == null || _caster.IsDead())
            {
                Hide();
                return;
            }
            _sphere.transform.position = _target.GetCenterPoint();
            // Spins the bubble and rings 20° per second about the vertical axis, with a fixed 15°
            // tilt.
            _sphere.transform.rotation = Quaternion.Euler(0, Time.time * 20f, 15f);
            // The tether starts 0.3 units in front of the caster's center.
            _tether.SetPosition(0, _caster.GetCenterPoint() +
                _caster.transform.forward * 0.3f);
            _tether.SetPosition(1, _target.GetCenterPoint());
        }

        /// <summary>
        /// Covers cases where the component is disabled without going through Hide, so the cast
        /// visual is still stopped.
        /// </summary>
        private void OnDisable()
        {
            if (_gravity != null) _gravity.Stop();
            _gravity = null;
            if (_sphere != null) _sphere.SetActive(false);
            if (_tether != null) _tether.enabled = false;
        }

        /// <summary>
        /// The bubble and tether are separate objects created in Build, so they are removed
        /// explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (_sphere != null)
                Destroy(_sphere);
            if (_tether != null)
                Destroy(_tether.gameObject);
        }
    }
}
