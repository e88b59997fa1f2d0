/*
 * Shows a translucent copy of the local player's body and equipped weapon at the Raven Step
 * landing point while the runtime is aiming. Begin adds this component to the player or reuses the
 * existing one, then drops any earlier copy. It builds one holder per collected mesh or skinned
 * renderer under a hidden root and poses them once. Each LateUpdate checks the runtime and moves
 * the root to the point RavenStepTargeting picks. It also shows or hides holders to match their
 * sources, rebakes skinned poses every quarter second and pulses the overlay alpha. End, OnDisable
 * and OnDestroy hide the copy and cancel any aim still running, and ReleaseVisual destroys the
 * meshes and material the component created.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.UI;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives
{
    internal sealed class RavenStepPreview : MonoBehaviour
    {
        /// <summary>
        /// Seconds between skinned-mesh rebakes. Between bakes the copy keeps the last captured
        /// pose.
        /// </summary>
        private const float BakeEvery = 0.25f;
        /// <summary>
        /// How long, in seconds, the last good target stays shown after selection stops finding
        /// one, so short misses do not make the ghost flicker.
        /// </summary>
        private const float MissGrace = 0.3f;
        private static readonly Color Tint = new Color(0.75F, 0.45F, 1F, 0.8F);
        private static readonly int StrengthId = Shader.PropertyToID("_Strength");
        private static readonly int RippleId = Shader.PropertyToID("_Ripple");
        private static readonly int EdgeId = Shader.PropertyToID("_Edge");
        private static readonly int EdgePowerId = Shader.PropertyToID("_EdgePower");
        private static readonly int InnerGlowId = Shader.PropertyToID("_InnerGlow");
        private static readonly int BoostId = Shader.PropertyToID("_Boost");
        /// <summary>
        /// Scratch list shared by all instances for GetComponentsInChildren. Collect clears it
        /// after each pass, so it holds no renderers between calls.
        /// </summary>
        private static readonly List<Renderer> _allRenderers = new List<Renderer>(32);
        /// <summary>
        /// These six lists are parallel: index i in each refers to the same source renderer.
        /// _meshes holds a mesh owned by this component for a skinned source and null for a static
        /// one, and Bake and ReleaseVisual use that null to tell the two apart.
        /// </summary>
        private readonly List<Renderer> _sources = new List<Renderer>(24);
        private readonly List<Mesh> _meshes = new List<Mesh>(24);
        private readonly List<MeshFilter> _filters = new List<MeshFilter>(24);
        private readonly List<MeshRenderer> _copies = new List<MeshRenderer>(24);
        private readonly List<MeshRenderer> _overlays = new List<MeshRenderer>(24);
        private readonly List<MaterialPropertyBlock> _propertyBlocks = new List<MaterialPropertyBlock>(24);
        /// <summary>
        /// Time of the last successful selection, compared against MissGrace.
        /// </summary>
        private float _lastHit;
        private RavenStepRuntime _runtime;
        private Player _player;
        private GameObject _root;
        private Material _overlayMaterial;
        private float _nextBake;
        private Vector3 _point;
        private Vector3 _look;
        private Quaternion _facing;
        private bool _hasTarget;

        /// <summary>
        /// Returns null without adding anything when player is null or the GUI manager reports
        /// headless. If Build yields no copies, the partial build is released and the component is
        /// disabled before returning null. On success the first pose is baked at once and the next
        /// bake is scheduled one BakeEvery later.
        /// </summary>
        internal static RavenStepPreview Begin(Player player, RavenStepRuntime runtime)
        {
            if (player == null || Jotunn.Managers.GUIManager.IsHeadless()) return null;
            RavenStepPreview preview = player.GetComponent<RavenStepPreview>();
            if (preview == null) preview = player.gameObject.AddComponent<RavenStepPreview>();
            preview._player = player;
            preview._runtime = runtime;
            preview.ReleaseVisual();
            if (!preview.Build())
            {
                preview.ReleaseVisual();
                preview.enabled = false;
                return null;
            }
            preview.Bake();
            preview._nextBake = Time.time + BakeEvery;
            preview.enabled = true;
            return preview;
        }

        /// <summary>
        /// Aiming is refused while the menu, inventory, minimap, console, text input or focused
        /// chat is open, or while the foundation focus service reports focus. If no focus service
        /// can be obtained, that last check passes.
        /// </summary>
        internal static bool CanAim(Player player)
        {
            if (player == null || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen())
                return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Chat.instance != null && Chat.instance.HasFocus())
                return false;
            IFocusService focus;
            return !MTFoundationPlugin.TryGetFocus(out focus) || !focus.HasFocus;
        }

        /// <summary>
        /// LateUpdate runs after Unity's animation step, so a bake here captures the pose of the
        /// current frame.
        /// </summary>
        private void LateUpdate()
        {
            // End disables this component, and OnDisable then hides the copy.
            if (_runtime == null || !_runtime.Aiming)
            {
                End();
                return;
            }
            if (!_runtime.Valid)
            {
                // Cancel ends the preview through End, so the next frame finds Aiming false.
                _runtime.Cancel();
                return;
            }
            RefreshTarget();
            // RefreshTarget has already hidden the root once the grace window ran out, so nothing
            // else needs updating.
            if (!_hasTarget) return;
            RefreshSources();
            // The next bake is scheduled from now, not from the old deadline, so a long stall
            // causes one bake rather than a burst.
            if (Time.time >= _nextBake)
            {
                _nextBake = Time.time + BakeEvery;
                Bake();
            }
            // The alpha oscillates between 0.72 and 0.84, with a period of pi seconds because of
            // the factor 2 inside Sin.
            float alpha = 0.78F + 0.06F * Mathf.Sin(Time.time * 2F);
            GhostSilhouette.SetTint(_overlayMaterial, new Color(Tint.r, Tint.g, Tint.b, alpha));
        }

        /// <summary>
        /// A fresh selection replaces the stored point, facing and look and restarts the grace
        /// timer. If selection fails while still aiming, the previous target stays for up to
        /// MissGrace. For example, a hit at t=10.0 keeps the ghost through t=10.3 and hides it
        /// after that. Losing aim state hides it at once.
        /// </summary>
        internal void RefreshTarget()
        {
            bool aiming = _runtime != null && _runtime.Aiming && CanAim(_player);
            Vector3 point;
            Quaternion facing;
            Vector3 look;
            if (aiming && RavenStepTargeting.Select(_player, out point, out facing, out look))
            {
                _point = point;
                _facing = facing;
                _look = look;
                _hasTarget = true;
                _lastHit = Time.time;
            }
            else if (!aiming || !_hasTarget || Time.time - _lastHit > MissGrace)
            {
                Hide();
                return;
            }
            // The stored point is applied again even on a miss inside the grace window, so the
            // ghost stays where it was last valid.
            _root.transform.SetPositionAndRotation(_point, _facing);
            if (!_root.activeSelf)
                _root.SetActive(true);
        }

        /// <summary>
        /// The outputs carry the last stored values even when the method returns false, so callers
        /// must check the result. The CanAim check rejects the target while a menu or UI has focus,
        /// even inside the grace window.
        /// </summary>
        internal bool TryGetTarget(out Vector3 point, out Quaternion facing, out Vector3 look)
        {
            point = _point;
            facing = _facing;
            look = _look;
            return _hasTarget && CanAim(_player);
        }

        /// <summary>
        /// Clones each collected renderer into a holder under _root. A skinned source gets a new
        /// mesh that Bake fills, while a static source shares its original mesh. Each copy keeps
        /// the source's materials and property block, and a child rim renderer reuses the same mesh
        /// with the overlay material. A ring is drawn at the feet, and the root starts inactive
        /// until RefreshTarget places it. The method returns false when no renderer had a mesh.
        /// </summary>
        private bool Build()
        {
            _overlayMaterial = SwordVisualResources.Counted(GhostSilhouette.Create(Tint));
            ConfigureOverlay(_overlayMaterial);
            _root = new GameObject("MT_RavenStepPreview");
            GameObject visual = _player.GetVisual();
            if (visual != null) Collect(visual.transform);
            GameObject weapon = PreparedWeaponVisual.EquippedWeaponRoot(_player);
            if (weapon != null) Collect(weapon.transform);
            for (int i = 0; i < _sources.Count; i++)
            {
                Renderer renderer = _sources[i];
                Mesh sourceMesh = renderer is SkinnedMeshRenderer skinned
                    ? skinned.sharedMesh
                    : renderer.GetComponent<MeshFilter>().sharedMesh;
                if (sourceMesh == null)
                {
                    // i-- revisits the slot that the next source shifts into, which keeps _sources
                    // aligned with the lists filled below.
                    _sources.RemoveAt(i--);
                    continue;
                }
                bool skinned2 = renderer is SkinnedMeshRenderer;
                Mesh ownedMesh = skinned2 ? new Mesh() : sourceMesh;
                if (skinned2) ownedMesh.name = "MT_RavenStepPose";
                GameObject holder = new GameObject(renderer.name);
                holder.transform.SetParent(_root.transform, false);
                MeshFilter filter = holder.AddComponent<MeshFilter>();
                filter.sharedMesh = ownedMesh;
                MeshRenderer copy = holder.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                copy.receiveShadows = false;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                copy.SetPropertyBlock(block);
                MeshRenderer overlay = null;
                if (_overlayMaterial != null)
                {
                    GameObject rimHolder = new GameObject(renderer.name + "_Rim");
                    rimHolder.transform.SetParent(holder.transform, false);
                    rimHolder.AddComponent<MeshFilter>().sharedMesh = ownedMesh;
                    overlay = rimHolder.AddComponent<MeshRenderer>();
                    Material[] rimMaterials = new Material[ownedMesh.subMeshCount];
                    for (int j = 0; j < rimMaterials.Length; j++) rimMaterials[j] = _overlayMaterial;
                    overlay.sharedMaterials = rimMaterials;
                    overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    overlay.receiveShadows = false;
                }
                // Null marks a static source whose mesh is borrowed, not owned.
                _meshes.Add(skinned2 ? ownedMesh : null);
                _filters.Add(filter);
                _copies.Add(copy);
                _overlays.Add(overlay);
                _propertyBlocks.Add(block);
            }
            LineRenderer trail = SwordVisualResources.NewLine(_root.transform, false,
                AnimationCurve.Linear(0F, 1F, 1F, 1F));
            trail.sharedMaterial = SwordVisualResources.Water;
            trail.widthMultiplier = 0.045F;
            trail.positionCount = 33;
            trail.endColor = trail.startColor = new Color(0.85F, 0.65F, 1F, 0.85F);
            // 33 points with theta stepping 2π/32, so the last point repeats the first and closes
            // the 0.45 m ring, 0.07 above the root.
            for (int i = 0; i < 33; i++)
            {
                float theta = i * Mathf.PI * 2F / 32F;
                trail.SetPosition(i, new Vector3(Mathf.Cos(theta) * 0.45F, 0.07F, Mathf.Sin(theta) * 0.45F));
            }
            _root.SetActive(false);
            return _copies.Count > 0;
        }

        /// <summary>
        /// Sets only the properties the material's shader declares, so a shader lacking one keeps
        /// its own value. A null material is ignored.
        /// </summary>
        private static void ConfigureOverlay(Material material)
        {
            if (material == null) return;
            if (material.HasProperty(StrengthId)) material.SetFloat(StrengthId, 0.003F);
            if (material.HasProperty(RippleId)) material.SetFloat(RippleId, 0.0008F);
            if (material.HasProperty(EdgeId)) material.SetFloat(EdgeId, 0.8F);
            if (material.HasProperty(EdgePowerId)) material.SetFloat(EdgePowerId, 3.5F);
            if (material.HasProperty(InnerGlowId)) material.SetFloat(InnerGlowId, 0.025F);
            if (material.HasProperty(BoostId)) material.SetFloat(BoostId, 1F);
        }

        /// <summary>
        /// Takes only enabled renderers on active objects: skinned ones with a shared mesh, and
        /// mesh renderers whose MeshFilter has a mesh. Collect runs for the body and then for the
        /// weapon root, and AddSource drops a renderer already gathered.
        /// </summary>
        private void Collect(Transform hierarchy)
        {
            hierarchy.GetComponentsInChildren(false, _allRenderers);
            for (int i = 0; i < _allRenderers.Count; i++)
            {
                Renderer renderer = _allRenderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || Excluded(renderer))
                    continue;
                if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                    AddSource(renderer);
                else if (renderer is MeshRenderer && renderer.GetComponent<MeshFilter>()?.sharedMesh != null)
                    AddSource(renderer);
            }
            _allRenderers.Clear();
        }

        /// <summary>
        /// Linear duplicate check. It returns false for a renderer already present.
        /// </summary>
        private bool AddSource(Renderer renderer)
        {
            for (int i = 0; i < _sources.Count; i++)
                if (_sources[i] == renderer) return false;
            _sources.Add(renderer);
            return true;
        }

        /// <summary>
        /// Keeps this preview's own objects, anything named MT_AuraCopia, names containing Echo or
        /// Trail in any case, and renderers under a particle system out of the copy.
        /// </summary>
        private static bool Excluded(Renderer renderer)
        {
            string name = renderer.name;
            return name == "MT_AuraCopia" || name.StartsWith("MT_RavenStep", StringComparison.Ordinal)
                || name.IndexOf("Echo", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Trail", StringComparison.OrdinalIgnoreCase) >= 0
                || renderer.GetComponentInParent<ParticleSystem>() != null;
        }

        /// <summary>
        /// Runs every frame, so a source shown or hidden between bakes changes the copy without
        /// waiting for the next bake.
        /// </summary>
        private void RefreshSources()
        {
            for (int i = 0; i < _filters.Count; i++)
            {
                Renderer source = _sources[i];
                bool visible = source != null && source.enabled && source.gameObject.activeInHierarchy;
                _filters[i].gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Poses each holder relative to the player rather than the world, using the inverse of the
        /// player's rotation. For example, a weapon 0.5 m above and 0.3 m ahead of the player stays
        /// 0.5 above and 0.3 ahead of the ghost whichever way the player faces. Skinned meshes are
        /// baked without scale and get unit scale, while static copies take the source's lossy
        /// scale.
        /// </summary>
        private void Bake()
        {
            Transform playerTransform = _player.transform;
            Quaternion inverse = Quaternion.Inverse(playerTransform.rotation);
            for (int i = 0; i < _filters.Count; i++)
            {
                Renderer source = _sources[i];
                if (source == null || !source.enabled || !source.gameObject.activeInHierarchy)
                {
                    _filters[i].gameObject.SetActive(false);
                    continue;
                }
                if (_meshes[i] != null)
                {
                    ((SkinnedMeshRenderer)source).BakeMesh(_meshes[i], false);
                    // Bounds are recalculated so culling uses the new pose.
                    _meshes[i].RecalculateBounds();
                }
                _filters[i].gameObject.SetActive(true);
                Transform child = _filters[i].transform;
                child.localPosition = inverse * (source.transform.position - playerTransform.position);
                child.localRotation = inverse * source.transform.rotation;
                child.localScale = _meshes[i] != null ? Vector3.one : source.transform.lossyScale;
                MaterialPropertyBlock block = _propertyBlocks[i];
                source.GetPropertyBlock(block);
                // The source's current property block is copied on every bake, so per-renderer
                // values keep following the source.
                _copies[i].SetPropertyBlock(block);
            }
        }

        private void Hide()
        {
            // Clearing _hasTarget also closes the grace window, so the next miss hides at once
            // until a new hit.
            _hasTarget = false;
            if (_root != null) _root.SetActive(false);
        }

        internal void End()
        {
            Hide();
            enabled = false;
        }

        private void OnDisable()
        {
            Hide();
            // Cancel calls End again, which only repeats Hide and disabling, because Aiming is
            // already false by then.
            if (_runtime != null && _runtime.Aiming) _runtime.Cancel();
        }

        /// <summary>
        /// Destroys only what this component created: the root tree, the baked skinned meshes and
        /// the overlay material. Static meshes belong to their sources and are left alone. Every
        /// parallel list is cleared so a rebuild starts aligned.
        /// </summary>
        private void ReleaseVisual()
        {
            Hide();
            if (_root != null) Destroy(_root);
            _root = null;
            for (int i = 0; i < _meshes.Count; i++)
                if (_meshes[i] != null) Destroy(_meshes[i]);
            _meshes.Clear();
            _filters.Clear();
            _sources.Clear();
            _copies.Clear();
            _overlays.Clear();
            _propertyBlocks.Clear();
            if (_overlayMaterial != null) Destroy(_overlayMaterial);
            _overlayMaterial = null;
        }

        private void OnDestroy()
        {
            if (_runtime != null && _runtime.Aiming) _runtime.Cancel();
            ReleaseVisual();
        }
    }
}
