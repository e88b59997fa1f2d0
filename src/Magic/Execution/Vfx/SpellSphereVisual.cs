/*
 * Creates client-side translucent sphere shells and ends them again. Create builds a GameObject,
 * parents it to the actor when one is given, fills the fields, binds the shell to a shared
 * SpellSphereRenderer or else draws a fallback sphere mesh, hooks the actor's death event, adds
 * the shell to the static Active list and may schedule an expiry. Close detaches the shell from
 * its renderer, can queue a break effect and a pop sound, and destroys the object; OnDestroy then
 * unhooks the death event and leaves Active. Flight and LocalFlight open or close a levitation
 * shell, and Hit and Stop reach an actor's shell by its child name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    // A translucent energy shell around a caster or a point for the
    // duration of a sphere spell. Client-only, never saved.
    internal sealed class SpellSphereVisual : MonoBehaviour
    {
        /// <summary>
        /// ZDO key of the flight flag; Flight writes it only when this peer owns the actor's
        /// network object.
        /// </summary>
        internal const string FlightKey = "PRIRONOR.Magic.v2.FlightSphere";
        private SpellSphereRenderer _renderer;
        private SpellSphereRenderer.Layer _layer;
        private Character _actor;
        private Vector3 _center;
        private float _offset;
        private float _radius;
        /// <summary>
        /// _born is the Time.time at which growth counts from; _grow is the growth length in
        /// seconds, floored to 0.05 by Create.
        /// </summary>
        private float _born, _grow = 0.35f;
        private Color _tint;
        private bool _shatter;
        private bool _closed;
        private bool _bubble;
        private bool _linearGrowth;
        internal bool CacheTint { get; private set; } = true;
        /// <summary>
        /// Hit sets this to Time.time; the -1000 start lies far before any real hit time.
        /// </summary>
        internal float LastHit { get; private set; } = -1000f;
        internal static bool HasActive => Active.Count > 0;
        internal bool Clear { get; private set; }
        /// <summary>
        /// Every shell between Create and OnDestroy, shared by all instances so RebindAll and
        /// Cleanup can reach each one.
        /// </summary>
        private static readonly List<SpellSphereVisual> Active
            = new List<SpellSphereVisual>();
        // Stock sound prefabs; the first one found is played
        private static readonly string[] BubbleForm =
        {
            "sfx_stafffrostorbs_shield_spawn",
            "sfx_shieldgenerator_startup"
        };
        /// <summary>
        /// Played by Close only when a bubble shell shatters.
        /// </summary>
        private static readonly string[] BubblePop =
        {
            "sfx_blob_death",
            "sfx_stafffrostorbs_shield_bounce",
            "sfx_shieldgenerator_hit"
        };
        // The shell follows the actor at his vertical center, otherwise
        // it stays at its own center.
        internal Vector3 Center => _actor != null
            ? _actor.transform.position + Vector3.up * _offset : _center;
        // Moves the shell to a given center and radius, skipping its
        // growth.
        internal void SetExternalFrame(Vector3 center, float radius)
        {
            _center = center;
            _radius = Mathf.Max(0.001f, radius);
            // Moving _born back by _grow makes the growth fraction 1 at once, so CurrentRadius
            // returns the full radius on the next read.
            _born = Time.time - _grow;
            // For a shell with an actor, Center still follows the actor; this line moves only the
            // GameObject.
            transform.position = center;
        }

        internal float CurrentRadius
        {
            get
            {
                // t is the elapsed fraction of growth. With _grow 0.35, 0.0875 s after birth gives
                // t = 0.25.
                float t = Mathf.Clamp01(
                    (Time.time - _born) / _grow);
                // At t = 0.25 a radius of 2 gives 0.5 when growth is linear, and 0.3125 with
                // SmoothStep (3t² − 2t³ = 0.15625), which starts slowly and eases in.
                return _radius * (_linearGrowth
                    ? t : Mathf.SmoothStep(0f, 1f, t));
            }
        }

        /// <summary>
        /// Returns null when headless, when custom effects are off and the shell is not essential,
        /// or when the radius is zero or less. A seconds value of zero or less means no expiry and
        /// an endless aura.
        /// </summary>
        internal static SpellSphereVisual Create(
            Vector3 center, float radius, float seconds, Color tint,
            Character actor = null, bool shatter = false,
            string purpose = "MT_SpellSphere",
            bool bubble = false, float grow = 0.35f,
            bool formationSound = false, bool linearGrowth = false,
            bool cacheTint = true, bool essential = false,
            bool clear = false)
        {
            // Essential shells ignore the custom-effects setting but never the headless check.
            if (ElementalVfxRpc.Headless
                || ((!MagicVfxSettings.CustomEffects && !essential)
                || radius <= 0f))
                return null;
            GameObject root = new GameObject(purpose);
            if (actor != null)
            {
                // An actor keeps one shell per purpose name: an older child with the same name is
                // destroyed first.
                Transform old = actor.transform.Find(purpose);
                if (old != null) Destroy(old.gameObject);
                // Parented without keeping the world position, then placed at the world center on
                // the next line.
                root.transform.SetParent(actor.transform, false);
            }
            root.transform.position = center;
            SpellSphereVisual v = root.AddComponent<SpellSphereVisual>();
            v._actor = actor;
            if (actor != null)
                PRIRONOR.Visuals.ArcaneAuraParticles.Attach(root.transform, actor, tint,
                    seconds > 0f ? seconds : float.PositiveInfinity);
            v._center = center;
            v._radius = radius;
            v._tint = tint;
            // Half the actor height, at least 0.5. A height of 1.8 gives 0.9, and a height of 0.6
            // gives 0.5. Center and the fallback mesh both use it.
            v._offset = actor != null
                ? Mathf.Max(0.5f, actor.GetHeight() * 0.5f) : 0f;
            v._born = Time.time;
            v._grow = Mathf.Max(0.05f, grow);
            v._shatter = shatter;
            v._bubble = bubble;
            v._linearGrowth = linearGrowth;
            v.CacheTint = cacheTint;
            v.Clear = clear;
            if (bubble || formationSound) FormationSound(center);
            // Rebind with a null renderer only detaches, so the fallback mesh takes over until
            // RebindAll supplies a renderer.
            SpellSphereRenderer renderer = SpellSphereRenderer.Acquire();
            v.Rebind(renderer);
            if (renderer == null) v.CreateFallback();
            // Unhooked in OnDestroy.
            if (actor != null) actor.m_onDeath += v.ActorDied;
            Active.Add(v);
            // Expire closes with the shatter flag chosen here; Close cancels the call if the shell
            // ends sooner.
            if (seconds > 0f) v.Invoke(nameof(Expire), seconds);
            return v;
        }

        // Flight stores its state on the owner's network object and
        // opens or closes the levitation shell locally.
        internal static void Flight(
            Character actor, bool active, bool shatter = true)
        {
            if (actor == null) return;
            ZNetView view = actor.GetComponent<ZNetView>();
            // Only the owner writes the flag, but every caller still opens or closes its own local
            // shell.
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(FlightKey, active);
            LocalFlight(actor, active, shatter);
        }

        // Opens the levitation shell once per actor, or closes it.
        internal static void LocalFlight(
            Character actor, bool active, bool shatter = true)
        {
            if (actor == null) return;
            if (!active)
            {
                Stop(actor, "MT_LevitationSphere", shatter);
                return;
            }
            // Transform.Find with a plain name searches only direct children, so this matches the
            // shell Create parented to the actor.
            if (actor.transform.Find("MT_LevitationSphere") != null)
                return;
            // 0.7 of the actor height, at least 1.2. A height of 2 gives 1.4, and a height of 1.5
            // gives 1.05, which is raised to 1.2.
            float r = Mathf.Max(1.2f, actor.GetHeight() * 0.7f);
            // Zero seconds, so the shell never expires; it lasts until LocalFlight(false), Stop or
            // death. Bubble is true, so the formation sound plays.
            Create(actor.transform.position, r, 0f,
                GravityVisuals.Purple, actor, true,
                "MT_LevitationSphere", true, 0.35f, false, false,
                true, false);
        }

        // The formation sound of a sphere, played at its center.
        internal static void FormationSound(Vector3 center)
        {
            if (ElementalVfxRpc.Headless) return;
            Sound(BubbleForm, center);
        }

        private static void Sound(string[] names, Vector3 at)
        {
            // When none of the names exists, nothing plays; a spawned sound object is destroyed
            // after 10 seconds.
            string n = MagicFx.FirstExisting(names);
            if (n == null) return;
            GameObject o = MagicFx.LocalCopy(
                MagicFx.Prefab(n), at, Quaternion.identity);
            if (o != null) Destroy(o, 10f);
        }

        // Without a renderer, a translucent sphere mesh with a tinted
        // particle material; dropped when a renderer is bound
        private GameObject _fallbackObject;
        /// <summary>
        /// Owned by this shell and destroyed in Rebind or OnDestroy.
        /// </summary>
        private Material _fallback;
        private void CreateFallback()
        {
            GameObject shell = GameObject.CreatePrimitive(
                PrimitiveType.Sphere);
            _fallbackObject = shell;
            Collider dummy = shell.GetComponent<Collider>();
            // The collider is disabled at once, because Destroy takes effect only at the end of
            // the frame.
            dummy.enabled = false;
            Destroy(dummy);
            shell.transform.SetParent(transform, false);
            // Lifted by _offset, the same height Center adds for an actor.
            shell.transform.localPosition = Vector3.up * _offset;
            // The primitive sphere is 1 unit across, so its scale is the diameter.
            shell.transform.localScale = Vector3.one
                * (CurrentRadius * 2f);
            _fallback = MagicMaterials.Counted(new Material(
                MagicMaterials.Particles(false, Texture2D.whiteTexture)));
            Color shellColor = _tint;
            shellColor.a = 0.12f;
            // Particle shaders take their tint from _TintColor; other shaders use the main color.
            if (_fallback.HasProperty("_TintColor"))
                _fallback.SetColor("_TintColor", shellColor);
            else
                _fallback.color = shellColor;
            Renderer r = shell.GetComponent<MeshRenderer>();
            r.sharedMaterial = _fallback;
            r.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // Every live shell re-registers with a new renderer, keeping
        // its own start time
        internal static void RebindAll(SpellSphereRenderer renderer)
        {
            // Closed and null entries are skipped. Each shell keeps _born, so its growth goes on
            // where it was.
            for (int i = 0; i < Active.Count; i++)
                if (Active[i] != null && !Active[i]._closed)
                    Active[i].Rebind(renderer);
        }

        private void Rebind(SpellSphereRenderer renderer)
        {
            // Detaching first keeps a shell from being registered in two renderers.
            Detach();
            _renderer = renderer;
            if (_renderer == null) return;
            // The layer handle returned here is what Detach passes back to Remove.
            _layer = renderer.Add(this, _tint, Clear);
            // The fallback, if one was raised, is no longer needed
            if (_fallbackObject != null) Destroy(_fallbackObject);
            if (_fallback != null) Destroy(_fallback);
            _fallbackObject = null;
            _fallback = null;
        }

        private void Expire()
        {
            Close(_shatter);
        }

        private void Update()
        {
            // Only the fallback mesh follows the growing radius
            if (_fallbackObject != null)
                _fallbackObject.transform.localScale = Vector3.one
                    * (CurrentRadius * 2f);
        }

        // The shell closes with its caster's death
        private void ActorDied()
        {
            Close(false);
        }

        internal void Close(bool shatter)
        {
            // The guard makes repeated closes harmless. Expire, death, Stop, Cleanup and OnDisable
            // can all reach this method.
            if (_closed) return;
            _closed = true;
            // Stops any pending Expire.
            CancelInvoke();
            Detach();
            if (shatter)
            {
                // The values are copied into locals because the scheduled break effect runs after
                // this object is destroyed.
                Vector3 at = Center;
                Color tint = _tint;
                float radius = _radius;
                MagicScheduler.After(0f, () =>
                    SpellSphereBreak.Show(at, tint, radius));
            }
            // The bubble's burst is played at its center before the
            // shell is destroyed
            if (shatter && _bubble) Sound(BubblePop, Center);
            // Destroying the object triggers OnDisable and OnDestroy. Their Detach calls find
            // nothing left to remove, and _closed keeps OnDisable from closing again.
            Destroy(gameObject);
        }

        // Unregisters the shell from its renderer
        private void Detach()
        {
            // Safe to call repeatedly, because both fields are cleared afterwards.
            if (_renderer != null && _layer != null)
                _renderer.Remove(_layer, this);
            _renderer = null;
            _layer = null;
        }

        // A blow for the shell a caster already wears, found on that
        // caster by the sphere's purpose name
        internal static void Hit(Character actor, string purpose)
        {
            if (actor == null) return;
            Transform t = actor.transform.Find(purpose);
            SpellSphereVisual v = t != null
                ? t.GetComponent<SpellSphereVisual>() : null;
            // Only a shell that is still open records the hit.
            if (v != null && !v._closed) v.LastHit = Time.time;
        }

        internal static void Stop(Character actor, string purpose,
            bool shatter)
        {
            if (actor == null) return;
            Transform t = actor.transform.Find(purpose);
            // A child with that name but no SpellSphereVisual is left alone.
            if (t != null)
                t.GetComponent<SpellSphereVisual>()
                    ?.Close(shatter);
        }

        // Closes every live shell.
        internal static void Cleanup()
        {
            // Iterating from the end keeps indexes valid if entries leave Active during the loop.
            for (int i = Active.Count - 1; i >= 0; i--)
                if (Active[i] != null)
                    Active[i].Close(false);
        }

        // A re-enabled live shell binds to the renderer again
        private void OnEnable()
        {
            // This also runs inside AddComponent in Create, before the fields are set. Create's
            // own Rebind then detaches that first layer and adds one with the real tint.
            if (!_closed && _renderer == null)
                Rebind(SpellSphereRenderer.Acquire());
        }

        private void OnDisable()
        {
            // Shells of a living actor stay open while disabled and rebind in OnEnable.
            Detach();
            // A shell without an actor, or with a dead one, closes
            if (_actor == null && !_closed)
            {
                Close(false);
                return;
            }
            if (_actor != null && _actor.IsDead() && !_closed)
                Close(false);
        }

        private void OnDestroy()
        {
            Detach();
            if (_actor != null) _actor.m_onDeath -= ActorDied;
            Active.Remove(this);
            // The fallback GameObject is a child and is destroyed with this object; the material
            // is not, so it is destroyed here.
            if (_fallback != null) Destroy(_fallback);
        }
    }
}
