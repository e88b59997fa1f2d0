/*
 * Callers only record timing through Show and Smoke. Each frame, LateUpdate reads the body's life
 * and bandit effects and steers the weapon trail. It then either hides the shells, or builds them
 * lazily and pushes one property block whose palette is chosen by priority: announcement, then
 * fury, then harden, then sprint. Shells are rescanned at most every two seconds and are matched
 * to their sources by list index. OnDisable tears the shells down so a re-enabled cue rebuilds
 * them, and OnDestroy also frees the trail object, its material and the smoke copy.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using PRIRONOR.Visuals;

namespace PRIRONOR.Guild.Encounters
{
    /// <summary>
    /// The local visual cue for a hostile bandit: an aura shell over the body's skinned
    /// meshes whose colours follow the active effect (fury, harden, sprint or a short
    /// announcement), a weapon trail while furious, and a smoke burst on demand.
    /// Cosmetic only: no colliders or rigidbodies are created. The shared material is
    /// immutable after construction and all per-object tuning uses a
    /// MaterialPropertyBlock.
    /// </summary>
    internal sealed class BanditGroundCue : MonoBehaviour
    {
        /// <summary>
        /// Name given to every shell object. Shells sit beside their sources under the same parent,
        /// so EnsureShells filters sources by this name to keep shells from being wrapped in shells
        /// of their own.
        /// </summary>
        private const string ShellName = "MT_BanditShaderShell";

        // Per-renderer parameters without a material instance:
        private static readonly int ColorLowId = Shader.PropertyToID("_ColorLow");
        private static readonly int ColorHighId = Shader.PropertyToID("_ColorHigh");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int ThicknessId = Shader.PropertyToID("_Thickness");
        private static readonly int EdgePowerId = Shader.PropertyToID("_EdgePower");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int TongueId = Shader.PropertyToID("_Tongue");
        private static readonly int HazeId = Shader.PropertyToID("_Haze");
        private static readonly int CoreId = Shader.PropertyToID("_Core");
        private static readonly int FlameSpeedId = Shader.PropertyToID("_FlameSpeed");

        // Allocated once, NEVER per frame: the per-object state is changed by
        // MaterialPropertyBlock.
        private static Material _sharedAuraMaterial;
        /// <summary>
        /// Set before the load attempt, so a missing bundle asset is tried only once and every
        /// later call returns null without retrying.
        /// </summary>
        private static bool _auraLoaded;

        /// <summary>The only method that loads or creates the shared aura material:
        /// a single copy of `MT_AuraMantle`, created on first use and shared by all
        /// instances.</summary>
        private static Material GetSharedAuraMaterial()
        {
            if (!_auraLoaded)
            {
                _auraLoaded = true;
                var asset = PRIRONOR.Visuals.BundleMaterials.Material("MT_AuraMantle", "mt_ghost");
                if (asset != null)
                {
                    _sharedAuraMaterial = new Material(asset)
                    {
                        name = "MT_BanditAuraShared"
                    };
                }
            }

            return _sharedAuraMaterial;
        }

        // One shell per SkinnedMeshRenderer of the body, all sharing the same
        // immutable material.
        private readonly List<SkinnedMeshRenderer> _sources = new List<SkinnedMeshRenderer>(4);
        /// <summary>
        /// _shells[i] is the shell for _sources[i]; LateUpdate relies on this index pairing to
        /// mirror each source's visibility onto its shell.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> _shells = new List<SkinnedMeshRenderer>(4);
        /// <summary>
        /// Time.time at which an announcement made through Show ends; while _follow is set, the
        /// announcement palette is suppressed entirely.
        /// </summary>
        private float _until;
        private bool _follow;
        private TrailRenderer _trail;
        private GameObject _trailRoot;
        private Material _trailMaterial;
        private static Shader _trailShader;
        private Humanoid _body;
        private VisEquipment _visuals;
        /// <summary>
        /// Harmony field reference to VisEquipment's private right-hand item instance, giving the
        /// weapon object the trail follows.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightWeapon =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        /// <summary>
        /// Weapon the trail was last attached to; when it changes, the trail is cleared so no
        /// streak joins the old and new weapon positions.
        /// </summary>
        private GameObject _lastWeapon;
        private GameObject _smoke;
        private ParticleSystem[] _smokeSystems;
        private float _smokeUntil;

        private MaterialPropertyBlock _block;
        private bool _shellsBuilt;
        private bool _shellsEnabled;
        /// <summary>
        /// Time.time after which EnsureShells rescans the body for renderers, even when shells
        /// already exist.
        /// </summary>
        private float _nextScanTime;

        private void Awake()
        {
            _body = GetComponent<Humanoid>();
            _visuals = _body != null ? _body.GetVisEquipment() : null;
            _block = new MaterialPropertyBlock();
            // The shader is cached statically across instances. If it cannot be found, no trail is
            // created and _trail stays null, which skips all trail handling in LateUpdate.
            if (_trailShader == null) _trailShader = Shader.Find("Sprites/Default");
            if (_trailShader != null)
            {
                _trailMaterial = new Material(_trailShader);
                _trailRoot = new GameObject("MT_BanditFuryWeaponTrail");
                _trail = _trailRoot.AddComponent<TrailRenderer>();
                _trail.sharedMaterial = _trailMaterial;
                _trail.time = 0.22f;
                _trail.minVertexDistance = 0.05f;
                _trail.startWidth = 0.15f;
                _trail.endWidth = 0.01f;
                _trail.startColor = new Color(1f, 0.15f, 0.04f, 0.9f);
                _trail.endColor = new Color(0.7f, 0.05f, 0f, 0f);
                // Emission starts off; LateUpdate turns it on only while a furious body is
                // attacking with a weapon.
                _trail.emitting = false;
            }

            // Without ZNetScene or this prefab, _smoke stays null and Smoke returns immediately.
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_odin_despawn") : null;
            if (source != null)
            {
                _smoke = GuildBanditLocalVfx.Copy(source, transform.position);
                _smoke.transform.localScale *= 1.6f; // prefab scale, only at clone time
                _smokeSystems = _smoke.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < _smokeSystems.Length; i++)
                {
                    // Each system is stopped, cleared and set to loop, so the copy shows nothing
                    // until Smoke plays it and then keeps emitting until LateUpdate deactivates
                    // it. Particles are capped at 128 per system.
                    _smokeSystems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main = _smokeSystems[i].main;
                    main.loop = true;
                    main.duration = 3f;
                    main.startLifetime = 2f;
                    main.maxParticles = Mathf.Min(main.maxParticles, 128);
                }
                _smoke.SetActive(false);
            }
        }

        /// <summary>
        /// Moves the single smoke copy to the point and plays it for three seconds; a repeated call
        /// relocates and restarts the same copy and pushes the end time forward.
        /// </summary>
        internal void Smoke(Vector3 point)
        {
            if (_smoke == null) return;
            _smoke.transform.position = point;
            _smokeUntil = Time.time + 3f;
            _smoke.SetActive(true);
            for (int i = 0; i < _smokeSystems.Length; i++) _smokeSystems[i].Play(true);
        }

        /// <summary>
        /// Only records state: with follow false the announcement palette holds for duration
        /// seconds from now, and with follow true no announcement is shown.
        /// </summary>
        internal void Show(Vector3 point, float duration, bool follow)
        {
            _follow = follow;
            _until = Time.time + duration;
            // The visuals are derived from the state in LateUpdate.
        }

        private void LateUpdate()
        {
            // Smoke lifetime kept independent: after its time is up, turn it off.
            if (_smoke != null && _smoke.activeSelf && Time.time >= _smokeUntil) _smoke.SetActive(false);
            bool alive = _body != null && !_body.IsDead();
            bool fury = alive && GuildBanditEffects.ActiveFor(_body, GuildBanditEffect.Fury);
            bool ward = alive && GuildBanditEffects.ActiveFor(_body, GuildBanditEffect.Harden);
            bool sprint = alive && GuildBanditEffects.ActiveFor(_body, GuildBanditEffect.Sprint);
            // Example: Show(p, 1.5f, false) at Time.time 10 keeps announced true until 11.5,
            // provided the body stays alive.
            bool announced = alive && !_follow && Time.time < _until;

            if (_trail != null)
            {
                // Fetched every frame, so a weapon swap is picked up without any event.
                GameObject weapon = _visuals != null ? RightWeapon(_visuals) : null;
                if (fury && weapon != null)
                {
                    if (_lastWeapon != weapon) { _lastWeapon = weapon; _trail.Clear(); }
                    // Anchors the trail 0.45 local units along the weapon's forward axis,
                    // converted to world space with the weapon's rotation and scale.
                    _trailRoot.transform.position = weapon.transform.TransformPoint(Vector3.forward * 0.45f);
                }
                // _body is non-null here because fury already requires alive.
                _trail.emitting = fury && weapon != null && _body.InAttack();
            }

            // Hiding happens before the material is fetched, so a cue that never shows an effect
            // never loads the bundle material or builds shells.
            if (!alive || (!fury && !ward && !sprint && !announced))
            {
                SetShellsActive(false);
                return;
            }

            Material mat = GetSharedAuraMaterial();
            // Without the material no shells are built and nothing is shown.
            if (mat == null) return;
            EnsureShells(mat);
            if (_shells.Count == 0) return;

            Color low;
            Color high;
            float intensity;
            // Defaults shared by all palettes. Each branch overrides only some of them, while edge
            // power, haze and core stay fixed.
            float thickness = 0.022f;
            float power = 2f;
            float fill = 0.16f;
            float tongue = 0.07f;
            float haze = 0.008f;
            float core = 0.55f;
            float speed = 2.6f;

            // Branch order sets priority when effects overlap: an announcement outranks fury, fury
            // outranks harden, and the sprint palette is the fallback reached only when none of
            // the others hold.
            if (announced)
            {
                low = new Color(0.95f, 0.48f, 0.06f, 1f);
                high = new Color(1f, 0.88f, 0.35f, 1f);
                intensity = 2.1f;
                thickness = 0.026f;
                fill = 0.24f;
                speed = 3.2f;
            }
            else if (fury)
            {
                low = new Color(0.92f, 0.14f, 0.03f, 1f);
                high = new Color(1f, 0.78f, 0.25f, 1f);
                intensity = 2.05f;
                thickness = 0.026f;
                fill = 0.18f;
                tongue = 0.1f;
                speed = 3f;
            }
            else if (ward)
            {
                low = new Color(0.34f, 0.40f, 0.48f, 1f);
                high = new Color(0.8f, 0.88f, 0.98f, 1f);
                intensity = 1.55f;
                thickness = 0.025f;
                fill = 0.34f;
                tongue = 0.02f;
                speed = 0.6f;
            }
            else
            {
                low = new Color(0.2f, 0.65f, 0.85f, 1f);
                high = new Color(0.82f, 0.96f, 1f, 1f);
                intensity = 1.6f;
                thickness = 0.022f;
                fill = 0.14f;
                speed = 3.4f;
            }

            // One block is filled per frame and applied to every visible shell, so the shared
            // material itself is never modified.
            _block.SetColor(ColorLowId, low);
            _block.SetColor(ColorHighId, high);
            _block.SetFloat(IntensityId, intensity);
            _block.SetFloat(ThicknessId, thickness);
            _block.SetFloat(EdgePowerId, power);
            _block.SetFloat(FillId, fill);
            _block.SetFloat(TongueId, tongue);
            _block.SetFloat(HazeId, haze);
            _block.SetFloat(CoreId, core);
            _block.SetFloat(FlameSpeedId, speed);

            for (int i = 0; i < _shells.Count; i++)
            {
                SkinnedMeshRenderer shell = _shells[i];
                // The index guard leaves any shell without a matching source hidden.
                SkinnedMeshRenderer source = i < _sources.Count ? _sources[i] : null;
                if (shell == null) continue;
                // Mirror the source visibility exactly: a hidden or missing source
                // keeps its shell disabled.
                bool show = source != null && source.enabled && source.gameObject.activeInHierarchy;
                if (shell.enabled != show) shell.enabled = show;
                if (show) shell.SetPropertyBlock(_block);
            }

            // Marks shells as possibly enabled, so the next SetShellsActive(false) walks the list
            // instead of returning early.
            _shellsEnabled = true;
        }

        private void EnsureShells(Material mat)
        {
            // Once shells are built, rescans happen at most every two seconds.
            if (_shellsBuilt && Time.time < _nextScanTime) return;
            _nextScanTime = Time.time + 2f;
            _shellsBuilt = true;

            // Unity clears the list before filling it; inactive children are included.
            _body.GetComponentsInChildren(true, _sources);
            for (int i = _sources.Count - 1; i >= 0; i--)
            {
                SkinnedMeshRenderer source = _sources[i];
                if (source == null || source.sharedMesh == null || source.name == ShellName)
                    _sources.RemoveAt(i); // removes our own shells before counting
            }

            // The rebuild is skipped only when the counts match and no shell has been destroyed.
            // Any change in renderer count, or a lost shell, rebuilds all of them.
            if (_shells.Count == _sources.Count)
            {
                bool complete = true;
                for (int i = 0; i < _shells.Count; i++)
                    if (_shells[i] == null) { complete = false; break; }
                if (complete) return;
            }

            // DestroyShells also clears _sources, so the filtered list is copied first and
            // restored afterwards.
            var found = new List<SkinnedMeshRenderer>(_sources);
            DestroyShells();
            _sources.AddRange(found);
            _shellsBuilt = true;

            for (int i = 0; i < _sources.Count; i++)
            {
                SkinnedMeshRenderer source = _sources[i];
                var child = new GameObject(ShellName) { layer = source.gameObject.layer };
                // With the same parent and the source's local transform, the shell overlaps its
                // source, and sharing bones and root bone makes it deform with the same skeleton.
                child.transform.SetParent(source.transform.parent, false);
                child.transform.localPosition = source.transform.localPosition;
                child.transform.localRotation = source.transform.localRotation;
                child.transform.localScale = source.transform.localScale;

                var shell = child.AddComponent<SkinnedMeshRenderer>();
                shell.sharedMesh = source.sharedMesh;
                shell.bones = source.bones;
                shell.rootBone = source.rootBone;
                // Inflate the bounds so the aura is not culled while the real mesh
                // stays visible.
                Bounds b = source.localBounds;
                // Expand grows the size by 0.3, which is 0.15 per side; example: extents of 0.5
                // become 0.65.
                b.Expand(0.3f);
                shell.localBounds = b;
                shell.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                shell.receiveShadows = false;

                // One material slot per submesh, with at least one, so every submesh draws the
                // aura. Shells start disabled, and LateUpdate enables those whose source is
                // visible.
                int sub = Mathf.Max(1, source.sharedMesh.subMeshCount);
                var mats = new Material[sub];
                for (int s = 0; s < sub; s++) mats[s] = mat;
                shell.sharedMaterials = mats;
                shell.enabled = false;

                _shells.Add(shell);
            }
        }

        private void SetShellsActive(bool active)
        {
            // Skips the loop when the shells are already known to be off, so an idle cue does no
            // per-frame work here.
            if (!_shellsEnabled && !active) return;
            _shellsEnabled = active;
            for (int i = 0; i < _shells.Count; i++)
                if (_shells[i] != null && _shells[i].enabled != active)
                    _shells[i].enabled = active;
        }

        private void DestroyShells()
        {
            for (int i = 0; i < _shells.Count; i++)
                if (_shells[i] != null) Object.Destroy(_shells[i].gameObject);
            // Clearing the flags forces the next EnsureShells call to rescan and rebuild.
            _shells.Clear();
            _sources.Clear();
            _shellsBuilt = false;
            _shellsEnabled = false;
        }

        private void OnDisable()
        {
            // Shells are destroyed rather than hidden, so after re-enabling they are built anew on
            // the next frame that shows an effect.
            DestroyShells();
            if (_smoke != null) _smoke.SetActive(false);
            if (_trail != null) { _trail.emitting = false; _trail.Clear(); }
        }

        private void OnDestroy()
        {
            DestroyShells();
            if (_smoke != null) Object.Destroy(_smoke);
            if (_trailRoot != null) Object.Destroy(_trailRoot);
            // Each instance created its own trail material in Awake, so it is freed here.
            if (_trailMaterial != null) Object.Destroy(_trailMaterial);
            // the shared material is static (a single instance): not destroyed here
        }
    }
}
