/*
 * Leans the local player's spine and chest toward the camera's vertical aim while a cast is
 * active, and overrides the settings of every Cloth under the player for the same span. LateUpdate
 * drives the flow: it first undoes last frame's lean, then eases a 0–1 weight toward the casting
 * state. While that weight is above zero it calls HoldCapes to snapshot and override each cloth,
 * switches the animator update mode if configured, and rotates the bones. When the weight reaches
 * zero, the player changes, or the component is disabled, ReleaseCapes writes every saved cloth
 * value back and restores the animator mode.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation
{
    /// <summary>
    /// Client-side casting stance for the local player: while a cast is active the spine
    /// and chest lean toward the vertical camera aim, and the capes found on the player
    /// are held still (optionally without collisions, stiffer or damped) until the cast ends.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    internal sealed class CastAimTilt : MonoBehaviour
    {
        /// <summary>
        /// Static entries are set by Bind and stay null until it runs, so every read below checks
        /// for null first and falls back to a hard-coded value.
        /// </summary>
        private static ConfigEntry<float> _maxTilt;
        private static ConfigEntry<float> _stiffness;
        private static ConfigEntry<float> _spineShare;
        private static ConfigEntry<float> _inertia;
        private static ConfigEntry<bool> _physicsAnimation;
        private static ConfigEntry<bool> _fixedTilt;
        private static ConfigEntry<bool> _noCollisions;
        private static ConfigEntry<bool> _still;
        private static ConfigEntry<bool> _cleanMotion;
        private static ConfigEntry<int> _frequency;

        /// <summary>
        /// Zero-length collider arrays that are assigned to a cloth to strip its collisions; one
        /// pair is shared by every cape.
        /// </summary>
        private static readonly CapsuleCollider[] NoCapsules = new CapsuleCollider[0];
        private static readonly ClothSphereColliderPair[] NoSpheres = new ClothSphereColliderPair[0];

        /// <summary>
        /// One snapshot per Cloth, taken the first time it is seen, so ReleaseCapes can restore it;
        /// the buffer is reused by each GetComponentsInChildren search.
        /// </summary>
        private readonly List<SavedCape> _capes = new List<SavedCape>();
        private readonly List<Cloth> _clothBuffer = new List<Cloth>();

        private Player _player;
        private Animator _animator;
        private Transform _spine;
        private Transform _chest;
        /// <summary>
        /// _weight fades between 0 and 1, _degrees is the smoothed aim pitch, _velocity is
        /// SmoothDamp's state, _searchCapes counts seconds to the next cloth search, and
        /// _fixedTarget is the physics-rate angle.
        /// </summary>
        private float _weight;
        private float _degrees;
        private float _velocity;
        private float _searchCapes;
        private float _fixedTarget;
        /// <summary>
        /// _applied marks that the bones hold a lean written by this component; _modeChanged marks
        /// that _originalMode holds the animator mode to put back.
        /// </summary>
        private bool _applied;
        private bool _modeChanged;
        private AnimatorUpdateMode _originalMode;
        /// <summary>
        /// The base rotations are the pre-lean poses. The last rotations are the post-lean poses,
        /// which the next frame compares against to tell whether the animator rewrote the bone.
        /// </summary>
        private Quaternion _baseSpine;
        private Quaternion _baseChest;
        private Quaternion _lastSpine;
        private Quaternion _lastChest;

        /// <summary>
        /// Original cloth values captured when a cloth is first found. NoCollisions tracks whether
        /// the empty collider arrays are currently assigned. Enabled is the cloth's own state,
        /// which also gates simulation during a cast.
        /// </summary>
        private sealed class SavedCape
        {
            public Cloth Cloth;
            public CapsuleCollider[] Capsules;
            public ClothSphereColliderPair[] Spheres;
            public float Stretch;
            public float Bend;
            public float Damping;
            public float WorldVelocity;
            public float WorldAcceleration;
            public float Frequency;
            public bool NoCollisions;
            public bool Enabled;
        }

        /// <summary>
        /// Registers the Interface and Cape settings with clamped ranges: AimTilt 0–60 degrees,
        /// Stiffness, SpineDistribution and Inertia 0–1, Frequency 0–600 steps.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _maxTilt = config.Bind("Interface",
                "AimTilt", 40f,
                new ConfigDescription(
                    "Max degrees the torso leans toward the aim when casting (more makes the cape clip into the body).",
                    new AcceptableValueRange<float>(0f, 60f)));
            _physicsAnimation = config.Bind("Cape",
                "PhysicsAnimation", false,
                "1) While casting, the animator runs at physics rate (AnimatePhysics), like the cloth.");
            _fixedTilt = config.Bind("Cape",
                "FixedTilt", false,
                "2) The lean is computed at physics rate and the same value is reapplied every frame.");
            _stiffness = config.Bind("Cape",
                "Stiffness", 0f,
                new ConfigDescription(
                    "3) While casting, the cloth becomes firmer and damped (0 = normal, 1 = very firm).",
                    new AcceptableValueRange<float>(0f, 1f)));
            _noCollisions = config.Bind("Cape",
                "NoCollisions", true,
                "While casting, the cape does not collide with the leaning body.");
            _still = config.Bind("Cape",
                "Still", true,
                "While casting, the cape stops waving and stays against the body like an armor piece (no jitter). It moves again when done.");
            _spineShare = config.Bind("Cape",
                "SpineDistribution", 0.75f,
                new ConfigDescription(
                    "4) Part of the lean on the spine (the rest on the chest). 0 = all on the chest, 1 = all on the spine.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _inertia = config.Bind("Cape",
                "Inertia", 1f,
                new ConfigDescription(
                    "5) While casting, how much the cloth reacts to body movement (1 = normal, 0 = none).",
                    new AcceptableValueRange<float>(0f, 1f)));
            _frequency = config.Bind("Cape",
                "Frequency", 0,
                new ConfigDescription(
                    "6) While casting, cloth solver steps per second (0 = game default; more = smoother and costlier, e.g. 240).",
                    new AcceptableValueRange<int>(0, 600)));
            _cleanMotion = config.Bind("Cape",
                "CleanMotion", false,
                "7) While casting, every frame the cloth forgets body motion (ClearTransformMotion).");
        }

        /// <summary>
        /// These fallbacks match the defaults passed to Bind, so the behavior before binding is the
        /// same as the untouched config.
        /// </summary>
        private static float MaxTilt => (object)_maxTilt != null ? _maxTilt.Value : 40f;

        private static float SpineShare => (object)_spineShare != null ? _spineShare.Value : 0.75f;

        private static bool FixedTilt => (object)_fixedTilt != null && _fixedTilt.Value;

        /// <summary>
        /// False when there is no plugin instance or cast controller, and also while the player is
        /// attached or dodging, so the lean fades out in those states.
        /// </summary>
        private static bool Casting(Player p)
        {
            Kernel.MTMagicPlugin plugin = Kernel.MTMagicPlugin.Current;
            return plugin != null && plugin.CastCtrl != null && plugin.CastCtrl.IsActive &&
                   !p.IsAttached() && !p.InDodge();
        }

        /// <summary>
        /// Converts the vertical look component to a pitch with asin in degrees, then clamps it to
        /// ±MaxTilt. For example, y = 0.5 gives 30°, while y = 0.9 gives about 64°, which is
        /// clamped to 40° by default. The inner clamp keeps Asin in its domain.
        /// </summary>
        private static float AimDegrees(Player p)
        {
            return Mathf.Clamp(
                Mathf.Asin(Mathf.Clamp(p.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg,
                -MaxTilt, MaxTilt);
        }

        void HoldCapes(Player player)
        {
            // The search runs at most every half second instead of every frame; ReleaseCapes
            // resets the countdown to 0, so the first held frame of a cast searches at once.
            _searchCapes -= Time.deltaTime;
            if (_searchCapes <= 0f)
            {
                _searchCapes = 0.5f;
                player.GetComponentsInChildren(_clothBuffer);
                for (int i = 0; i < _clothBuffer.Count; i++)
                {
                    Cloth cloth = _clothBuffer[i];
                    // Skipping known cloths keeps the first snapshot; a second snapshot would
                    // capture values this method has already overridden.
                    if (cloth == null || Known(cloth)) continue;
                    _capes.Add(new SavedCape
                    {
                        Cloth = cloth,
                        Capsules = cloth.capsuleColliders,
                        Spheres = cloth.sphereColliders,
                        Stretch = cloth.stretchingStiffness,
                        Bend = cloth.bendingStiffness,
                        Damping = cloth.damping,
                        Enabled = cloth.enabled,
                        WorldVelocity = cloth.worldVelocityScale,
                        WorldAcceleration = cloth.worldAccelerationScale,
                        Frequency = cloth.clothSolverFrequency
                    });
                }
                _clothBuffer.Clear();
            }

            // collide is true when collisions should be stripped, which is also the case before
            // Bind runs. The arrays are reassigned only when this differs from the cape's current
            // state.
            bool collide = _noCollisions == null || _noCollisions.Value;
            float stiffness = (object)_stiffness != null ? _stiffness.Value : 0f;
            float inertia = (object)_inertia != null ? _inertia.Value : 1f;
            int frequency = (object)_frequency != null ? _frequency.Value : 0;
            for (int i = 0; i < _capes.Count; i++)
            {
                SavedCape s = _capes[i];
                if (s.Cloth == null) continue;
                if (collide != s.NoCollisions)
                {
                    s.Cloth.capsuleColliders = collide ? NoCapsules : s.Capsules;
                    s.Cloth.sphereColliders = collide ? NoSpheres : s.Spheres;
                    s.NoCollisions = collide;
                }
                // A cloth keeps simulating during a cast only if it was originally enabled and
                // Still is bound and off. With Still on, or before Bind runs, the cloth is
                // disabled and stays where it was.
                bool simulate = s.Enabled && (object)_still != null && !_still.Value;
                if (s.Cloth.enabled != simulate) s.Cloth.enabled = simulate;
                // Inertia scales the saved values, not the current ones, so repeated frames do not
                // compound: a saved 1.0 with inertia 0.5 stays 0.5 every frame.
                s.Cloth.worldVelocityScale = s.WorldVelocity * inertia;
                s.Cloth.worldAccelerationScale = s.WorldAcceleration * inertia;
                // A Frequency of 0 keeps the cloth's saved solver rate.
                s.Cloth.clothSolverFrequency = frequency > 0 ? frequency : s.Frequency;
                if ((object)_cleanMotion != null && _cleanMotion.Value && simulate)
                    s.Cloth.ClearTransformMotion();
                // Stiffness blends each saved value toward a firm target: stretching and bending
                // toward 1, damping toward 0.9. For example, a saved bend of 0.4 with stiffness
                // 0.5 gives 0.7; stiffness 0 leaves the saved values as they are.
                s.Cloth.stretchingStiffness = Mathf.Lerp(s.Stretch, 1f, stiffness);
                s.Cloth.bendingStiffness = Mathf.Lerp(s.Bend, 1f, stiffness);
                s.Cloth.damping = Mathf.Lerp(s.Damping, 0.9f, stiffness);
            }
        }

        bool Known(Cloth c)
        {
            for (int i = 0; i < _capes.Count; i++)
                if (_capes[i].Cloth == c) return true;
            return false;
        }

        /// <summary>
        /// Cloths that were destroyed meanwhile are skipped; every other cloth gets all its saved
        /// values back, then the list is emptied so the next cast takes fresh snapshots.
        /// </summary>
        void ReleaseCapes()
        {
            for (int i = 0; i < _capes.Count; i++)
            {
                SavedCape s = _capes[i];
                if (s.Cloth == null) continue;
                s.Cloth.capsuleColliders = s.Capsules;
                s.Cloth.sphereColliders = s.Spheres;
                s.Cloth.stretchingStiffness = s.Stretch;
                s.Cloth.bendingStiffness = s.Bend;
                s.Cloth.damping = s.Damping;
                s.Cloth.worldVelocityScale = s.WorldVelocity;
                s.Cloth.worldAccelerationScale = s.WorldAcceleration;
                s.Cloth.clothSolverFrequency = s.Frequency;
                if (s.Cloth.enabled != s.Enabled)
                {
                    s.Cloth.enabled = s.Enabled;
                    // Re-enabling a cloth clears its transform motion, so the body's movement
                    // while the cloth was disabled is not fed into its first simulated step.
                    s.Cloth.ClearTransformMotion();
                }
            }
            _capes.Clear();
            _searchCapes = 0f;
            RestoreAnimatorMode();
        }

        /// <summary>
        /// The original mode is saved only on the first switch, so repeated calls while casting
        /// keep the real original instead of AnimatePhysics.
        /// </summary>
        void AnimatorMode(bool physics)
        {
            if (_animator == null) return;
            if (physics && !_modeChanged)
            {
                _originalMode = _animator.updateMode;
                _animator.updateMode = AnimatorUpdateMode.AnimatePhysics;
                _modeChanged = true;
            }
            else if (!physics)
            {
                RestoreAnimatorMode();
            }
        }

        void RestoreAnimatorMode()
        {
            // The flag is cleared even if the animator is gone, so a later animator is never set
            // to a stale mode.
            if (_modeChanged && _animator != null) _animator.updateMode = _originalMode;
            _modeChanged = false;
        }

        /// <summary>
        /// Moves the target 35% of the remaining distance per physics step: going from 0 toward 30
        /// it reads 10.5, then about 17.3. LateUpdate reuses this value on every frame until the
        /// next step.
        /// </summary>
        void FixedUpdate()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !FixedTilt) return;
            _fixedTarget = Mathf.Lerp(_fixedTarget, AimDegrees(p), 0.35f);
        }

        /// <summary>
        /// Unlike the per-frame undo, this restores the base rotations unconditionally, then
        /// releases the capes and the animator mode.
        /// </summary>
        void OnDisable()
        {
            if (_applied)
            {
                if (_spine != null) _spine.localRotation = _baseSpine;
                if (_chest != null) _chest.localRotation = _baseChest;
                _applied = false;
            }
            _weight = 0f;
            ReleaseCapes();
        }

        void LateUpdate()
        {
            Player p = Player.m_localPlayer;
            // Without a local player, a living one, or a camera, the lean state is dropped without
            // touching the bones, and capes are released only if something is held.
            if (p == null || p.IsDead() || GameCamera.instance == null)
            {
                _weight = 0f;
                _applied = false;
                if (_capes.Count > 0 || _modeChanged) ReleaseCapes();
                return;
            }

            // On a new player the old capes are released and the bones are looked up again; a
            // non-humanoid animator leaves _spine null, and the return below then skips all
            // further work.
            if (p != _player)
            {
                ReleaseCapes();
                _player = p;
                _animator = p.GetComponentInChildren<Animator>();
                _applied = false;
                bool human = _animator != null && _animator.isHuman;
                _spine = human ? _animator.GetBoneTransform(HumanBodyBones.Spine) : null;
                _chest = human ? _animator.GetBoneTransform(HumanBodyBones.Chest) : null;
            }
            if (_spine == null) return;

            // Undo last frame's lean where the animator did not overwrite it.
            if (_applied)
            {
                // Exact equality with the last written rotation means nothing touched the bone
                // since the lean; if the animator wrote a fresh pose, that pose is kept.
                if (_spine.localRotation == _lastSpine) _spine.localRotation = _baseSpine;
                if (_chest != null && _chest.localRotation == _lastChest) _chest.localRotation = _baseChest;
                _applied = false;
            }

            // The weight moves 5 units per second, so the lean fades fully in or out in 0.2 s,
            // about 0.083 per frame at 60 fps.
            _weight = Mathf.MoveTowards(_weight, Casting(p) ? 1f : 0f, Time.deltaTime * 5f);
            if (_weight <= 0f)
            {
                // Resetting the angle and velocity makes the next cast start its smoothing from an
                // upright torso.
                _degrees = 0f;
                _velocity = 0f;
                if (_capes.Count > 0 || _modeChanged) ReleaseCapes();
                return;
            }

            HoldCapes(p);
            AnimatorMode((object)_physicsAnimation != null && _physicsAnimation.Value);

            // In SmoothDamp mode the angle follows the aim with a 0.08 s smoothing time.
            if (FixedTilt) _degrees = _fixedTarget;
            else _degrees = Mathf.SmoothDamp(_degrees, AimDegrees(p), ref _velocity, 0.08f);

            // The tilt is scaled by the weight, then split between the bones. For example, a 30°
            // aim at full weight with share 0.75 gives 22.5° on the spine and 7.5° on the chest.
            float tilt = _degrees * _weight;
            Vector3 right = p.transform.right;
            float share = SpineShare;
            // The base is recaptured every frame right before leaning. The rotation is applied in
            // world space about the player's right axis, so the lean direction does not depend on
            // each bone's local orientation.
            _baseSpine = _spine.localRotation;
            _spine.rotation = Quaternion.AngleAxis(-tilt * share, right) * _spine.rotation;
            _lastSpine = _spine.localRotation;
            if (_chest != null)
            {
                _baseChest = _chest.localRotation;
                _chest.rotation = Quaternion.AngleAxis(-tilt * (1f - share), right) * _chest.rotation;
                _lastChest = _chest.localRotation;
            }
            _applied = true;
        }
    }
}
