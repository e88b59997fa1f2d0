/*
 * Draws a temporary shell around a character by cloning each of its skinned meshes into a sibling
 * renderer. Each clone shares the source's bones and draws with a per-instance copy of a lazily
 * loaded template material. Attach and AttachTimed add the component and call Init, which tunes
 * the material for the ShellStyle and starts rune particles; for Stone it also builds orbiting
 * shard meshes. Refresh, scheduled from OnEnable every half second, drops clones whose source or
 * clone has vanished and clones newly found meshes. Update animates intensity and shards and
 * mirrors each source's visibility onto its clone, while OnDisable and OnDestroy tear down clones,
 * shards, runes and the material.
 */
using System.Collections.Generic;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    /// <summary>Temporary local body-shell renderer used by powerful attacks and status auras.</summary>
    internal sealed class FuryShellVisual : MonoBehaviour
    {
        /// <summary>
        /// Fury template shared by every shell; _attempted makes the bundle lookup happen once even
        /// when it yields null, so a missing asset keeps Fury and Gold shells off while these
        /// statics live.
        /// </summary>
        private static Material _template;
        /// <summary>
        /// Stone template, loaded at most once under the same rule via _stoneAttempted.
        /// </summary>
        private static Material _stone;
        private static Mesh _stoneShardMesh;
        private static bool _attempted;
        private static bool _stoneAttempted;
        /// <summary>
        /// Name given to every clone; Refresh skips renderers with this name because clones sit
        /// under the actor and would otherwise be found and cloned again.
        /// </summary>
        private const string CopyName = "MT_AuraCopia";
        private const int StoneShardCount = 10;
        /// <summary>
        /// Fury gradient endpoints; High is also the rune colour for any style other than Stone and
        /// Gold.
        /// </summary>
        private static readonly Color Low = new Color(0.55f, 0.02f, 0.01f);
        private static readonly Color High = new Color(1f, 0.35f, 0.25f);
        private ShellStyle _style;
        private Character _actor;
        private ArcaneAuraParticles _runes;
        private Material _material;
        private Transform _shardRoot;
        private readonly Transform[] _shards = new Transform[StoneShardCount];
        private readonly List<SkinnedMeshRenderer> _sources = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Maps each source renderer to its clone; the key check in Refresh stops a source from
        /// being cloned twice.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer,SkinnedMeshRenderer> _copies = new Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer>();
        /// <summary>
        /// Scratch list for stale keys, since _copies cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> _removed = new List<SkinnedMeshRenderer>();

        internal ShellStyle Style => _style;

        /// <summary>
        /// Adds an untimed Fury shell and returns it so the caller can schedule its removal;
        /// returns null when the actor is null, slash effects are off or no template loaded. Unlike
        /// AttachTimed it leaves existing shells in place.
        /// </summary>
        internal static FuryShellVisual Attach(Character actor)
        {
            if (actor == null || !SwordPresentationConfig.SlashEffects) return null;
            if (!_attempted)
            {
                _attempted = true;
                // The second bundle is only asked when the first returns null.
                _template = SharedVfxBundle.Material("MT_AuraMantle", "mt_ghost") ?? SwordVisualBundle.Material("MT_ToukiAura");
            }

            if (_template == null) return null;
            FuryShellVisual component = actor.gameObject.AddComponent<FuryShellVisual>();
            component.Init(ShellStyle.Fury, _template);
            return component;
        }

        /// <summary>
        /// Adds a shell of the given style that destroys itself after the given seconds, first
        /// destroying any shell of the same style on the actor so a repeat call restarts rather
        /// than stacks it. Nothing happens on zero or negative seconds, on a headless client or
        /// with slash effects off.
        /// </summary>
        internal static void AttachTimed(Character actor, ShellStyle style, float seconds)
        {
            if (actor == null || seconds <= 0f || Jotunn.Managers.GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
            Material template;
            if (style == ShellStyle.Stone)
            {
                if (!_stoneAttempted)
                {
                    _stoneAttempted = true;
                    _stone = SwordVisualBundle.Material("MT_PielPiedra");
                }

                template = _stone;
            }
            else
            {
                if (!_attempted)
                {
                    _attempted = true;
                    _template = SharedVfxBundle.Material("MT_AuraMantle", "mt_ghost") ?? SwordVisualBundle.Material("MT_ToukiAura");
                }

                template = _template;
            }
            if (template == null) return;
            FuryShellVisual[] existing = actor.GetComponents<FuryShellVisual>();
            for (int i = 0; i < existing.Length; i++)
            {
                // Destroy takes effect at frame end; the old shell's OnDestroy then removes its
                // clones and shards.
                if (existing[i]._style == style) Destroy(existing[i]);
            }
            FuryShellVisual component = actor.gameObject.AddComponent<FuryShellVisual>();
            component.Init(style, template);
            // Only the component is destroyed on the timer; its OnDestroy cleans up everything it
            // created.
            Destroy(component, seconds);
        }

        private void Init(ShellStyle style, Material template)
        {
            _style = style;
            _actor = GetComponent<Character>();
            // Rune colour: tan for Stone, amber for Gold, otherwise High.
            Color ritual = style == ShellStyle.Stone ? new Color(0.68f,0.50f,0.34f) : style == ShellStyle.Gold ? new Color(1f,0.70f,0.18f) : High;
            // Runes get an unlimited lifetime and are stopped in OnDisable instead.
            _runes = ArcaneAuraParticles.Attach(transform, _actor, ritual, float.PositiveInfinity);
            // A private copy lets per-style values and the per-frame _Intensity writes change this
            // shell only; OnDestroy destroys it.
            _material = SwordVisualResources.Counted(new Material(template));
            if (style == ShellStyle.Stone)
            {
                // Each property is set only if the shader has it, so a template built on another
                // shader still works.
                if (_material.HasProperty("_Thickness")) _material.SetFloat("_Thickness",0.034f);
                if (_material.HasProperty("_ColorDark")) _material.SetColor("_ColorDark",new Color(0.28f,0.18f,0.11f,1f));
                if (_material.HasProperty("_ColorLight")) _material.SetColor("_ColorLight",new Color(0.68f,0.50f,0.34f,1f));
                if (_material.HasProperty("_CrackColor")) _material.SetColor("_CrackColor",new Color(0.18f,0.11f,0.06f,1f));
                if (_material.HasProperty("_CrackGlow")) _material.SetFloat("_CrackGlow",0.45f);
                if (_material.HasProperty("_CrackWidth")) _material.SetFloat("_CrackWidth",0.085f);
                if (_material.HasProperty("_CellScale")) _material.SetFloat("_CellScale",9.5f);
                if (_material.HasProperty("_Opacity")) _material.SetFloat("_Opacity",0.96f);
                BuildStoneShards();
            }
            else if (style == ShellStyle.Gold)
            {
                if (_material.HasProperty("_Thickness")) _material.SetFloat("_Thickness",0.035f);
                if (_material.HasProperty("_ColorLow")) _material.SetColor("_ColorLow",new Color(0.7f,0.35f,0.02f));
                if (_material.HasProperty("_ColorHigh")) _material.SetColor("_ColorHigh",new Color(1f,0.85f,0.35f));
                if (_material.HasProperty("_Tongue")) _material.SetFloat("_Tongue",0.12f);
                if (_material.HasProperty("_FlameSpeed")) _material.SetFloat("_FlameSpeed",2.2f);
            }
            else
            {
                _material.SetFloat("_Thickness", 0.04f);
                _material.SetFloat("_EdgePower", 2.2f);
                _material.SetFloat("_Fill", 0.2f);
                if (_material.HasProperty("_ColorLow")) _material.SetColor("_ColorLow", Low);
                if (_material.HasProperty("_ColorHigh")) _material.SetColor("_ColorHigh", High);
                if (_material.HasProperty("_Tongue")) _material.SetFloat("_Tongue", 0.14f);
                if (_material.HasProperty("_Haze")) _material.SetFloat("_Haze", 0.02f);
                if (_material.HasProperty("_FlameSpeed")) _material.SetFloat("_FlameSpeed", 3f);
            }
        }

        /// <summary>
        /// Creates a child root with StoneShardCount shard objects sharing one mesh and this
        /// shell's material; returns early if shards already exist or the material is missing.
        /// Update places the shards each frame.
        /// </summary>
        private void BuildStoneShards()
        {
            if (_shardRoot != null || _material == null) return;
            var root = new GameObject("MT_StoneShellShards");
            root.transform.SetParent(transform,false);
            _shardRoot = root.transform;
            Mesh mesh = GetStoneShardMesh();
            for (int i = 0; i < StoneShardCount; i++)
            {
                var shard = new GameObject("MT_StoneShard_" + i);
                shard.transform.SetParent(_shardRoot,false);
                shard.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = shard.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // Three size tiers by i % 3: 0.08, 0.105 and 0.13, then stretched to be taller
                // than wide.
                float size = 0.08f + i % 3 * 0.025f;
                shard.transform.localScale = new Vector3(size * 0.78f,size * 1.4f,size * 0.68f);
                _shards[i] = shard.transform;
            }
        }

        /// <summary>
        /// Builds once and caches a closed eight-face crystal: four upper faces meet at (0,1,0) and
        /// four lower at (0,-0.95,0), around a skewed four-point girdle. Each face owns its three
        /// vertices (24 in all), so normals stay flat per face. HideAndDontSave keeps the mesh out
        /// of the hierarchy and alive across scene loads.
        /// </summary>
        private static Mesh GetStoneShardMesh()
        {
            if (_stoneShardMesh != null) return _stoneShardMesh;
            var vertices = new[] { new Vector3(0,1,0), new Vector3(0.75f,0.12f,0.18f), new Vector3(-0.15f,0.05f,0.82f),
                new Vector3(0,1,0), new Vector3(-0.15f,0.05f,0.82f), new Vector3(-0.78f,-0.08f,-0.14f),
                new Vector3(0,1,0), new Vector3(-0.78f,-0.08f,-0.14f), new Vector3(0.18f,0.04f,-0.76f),
                new Vector3(0,1,0), new Vector3(0.18f,0.04f,-0.76f), new Vector3(0.75f,0.12f,0.18f),
                new Vector3(0,-0.95f,0), new Vector3(-0.15f,0.05f,0.82f), new Vector3(0.75f,0.12f,0.18f),
                new Vector3(0,-0.95f,0), new Vector3(-0.78f,-0.08f,-0.14f), new Vector3(-0.15f,0.05f,0.82f),
                new Vector3(0,-0.95f,0), new Vector3(0.18f,0.04f,-0.76f), new Vector3(-0.78f,-0.08f,-0.14f),
                new Vector3(0,-0.95f,0), new Vector3(0.75f,0.12f,0.18f), new Vector3(0.18f,0.04f,-0.76f) };
            var normals = new Vector3[24]; var triangles = new int[24];
            for (int face = 0, i = 0; face < 8; face++, i += 3)
            {
                // Face normal from the cross product of two edges; the vertex winding sets which
                // way it points.
                Vector3 normal = Vector3.Cross(vertices[i + 1] - vertices[i], vertices[i + 2] - vertices[i]).normalized;
                normals[i] = normals[i + 1] = normals[i + 2] = normal;
                // Vertices are already grouped per face, so the indices are simply sequential.
                triangles[i] = i; triangles[i + 1] = i + 1; triangles[i + 2] = i + 2;
            }
            _stoneShardMesh = new Mesh { name = "MT_WeaponStoneShard", hideFlags = HideFlags.HideAndDontSave };
            _stoneShardMesh.vertices = vertices; _stoneShardMesh.normals = normals; _stoneShardMesh.triangles = triangles; _stoneShardMesh.RecalculateBounds();
            return _stoneShardMesh;
        }

        private void OnEnable()
        {
            // The carrier's visible meshes can appear or disappear while the
            // shell is active, so copies are discovered repeatedly.
            InvokeRepeating(nameof(Refresh), 0f, 0.5f);
        }
        /// <summary>
        /// Runs in two passes. First it removes entries whose source or clone was destroyed,
        /// destroying a surviving clone so none is orphaned. Then it clones every active skinned
        /// mesh under the actor not yet in _copies. The null guard covers calls made before Init
        /// has set the actor and material.
        /// </summary>
        private void Refresh()
        {
            if (_actor == null || _material == null) return;
            _removed.Clear();
            foreach (KeyValuePair<SkinnedMeshRenderer,SkinnedMeshRenderer> item in _copies)
                if (item.Key == null || item.Value == null) _removed.Add(item.Key);
            for (int i = 0; i < _removed.Count; i++)
            {
                // The clone may itself be the destroyed half, so only a live clone is destroyed.
                if (_copies[_removed[i]] != null) Destroy(_copies[_removed[i]].gameObject);
                _copies.Remove(_removed[i]);
            }

            // This overload clears the list and fills it with active renderers only, including
            // earlier clones.
            _actor.GetComponentsInChildren(_sources);
            foreach (SkinnedMeshRenderer source in _sources)
            {
                if (source == null || source.name == CopyName || source.sharedMesh == null || _copies.ContainsKey(source)) continue;
                // Same layer as the source so the same cameras and culling masks apply.
                var copy = new GameObject(CopyName) { layer = source.gameObject.layer };
                copy.transform.SetParent(source.transform.parent, false);
                copy.transform.localPosition = source.transform.localPosition;
                copy.transform.localRotation = source.transform.localRotation;
                // Same parent and local transform as the source, scaled up by 1%.
                copy.transform.localScale = source.transform.localScale * 1.01f;
                var renderer = copy.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = source.sharedMesh;
                // Sharing the source's bone array keeps the copy skinned to
                // the same skeleton.
                renderer.bones = source.bones;
                renderer.rootBone = source.rootBone;
                Bounds bounds = source.localBounds;
                // Bounds.Expand grows the total size, so each face moves out by 0.15; this keeps
                // the clone from being culled while the source is still on screen.
                bounds.Expand(0.3f);
                renderer.localBounds = bounds;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // One slot per submesh, all set to the shell material, so every submesh of the
                // source is covered.
                Material[] materials = new Material[source.sharedMesh.subMeshCount];
                for (int i = 0; i < materials.Length; i++) materials[i] = _material;
                renderer.sharedMaterials = materials;
                _copies.Add(source, renderer);
            }
        }
        private void Update()
        {
            if (_material == null) return;
            // Gold shimmers between 1.1 and 1.7 at 7 radians per second, a period of about 0.9 s.
            if (_style == ShellStyle.Gold) _material.SetFloat("_Intensity",1.4f + 0.3f * Mathf.Sin(Time.time * 7f));
            if (_style == ShellStyle.Stone && _shardRoot != null)
            {
                float now = Time.time;
                for (int i = 0; i < StoneShardCount; i++)
                {
                    Transform shard = _shards[i];
                    if (shard == null) continue;
                    // Shard orbit example for i = 4: fraction 0.4, speed 1.1 rad/s counter to odd
                    // shards, radius 0.60, height 0.85 ± 0.06. Heights span 0.35 to 1.475 over the
                    // ten shards.
                    float fraction = i / (float)StoneShardCount;
                    float angle = now * (0.9f + i % 3 * 0.2f) * (i % 2 == 0 ? 1f : -1f) + fraction * Mathf.PI * 2f;
                    float radius = 0.52f + i % 3 * 0.08f;
                    float height = 0.35f + fraction * 1.25f + 0.06f * Mathf.Sin(now * 2.5f + i);
                    shard.localPosition = new Vector3(Mathf.Cos(angle) * radius,height,Mathf.Sin(angle) * radius);
                    shard.localRotation = Quaternion.Euler(12f * Mathf.Sin(now * 2f + i),-angle * Mathf.Rad2Deg + i * 30f,8f * Mathf.Cos(now * 1.8f + i));
                }
            }
            // Stone and Gold only mirror visibility; the heartbeat pulse below is Fury-only.
            if (_style != ShellStyle.Fury)
            {
                foreach (KeyValuePair<SkinnedMeshRenderer,SkinnedMeshRenderer> item in _copies)
                    if (item.Value != null) item.Value.enabled = item.Key != null && item.Key.enabled && item.Key.gameObject.activeInHierarchy;
                return;
            }
            // Two Gaussian beats each second, at phase 0.10 (weight 1) and 0.32 (weight 0.6),
            // width 0.07. Intensity is about 2.7 at 0.10, about 2.06 at 0.32, and near 1.1 between
            // beats.
            float phase = Time.time % 1f;
            float pulse = Mathf.Exp(-Mathf.Pow((phase - 0.10f) / 0.07f, 2f)) + 0.6f * Mathf.Exp(-Mathf.Pow((phase - 0.32f) / 0.07f, 2f));
            _material.SetFloat("_Intensity", 1.1f + 1.6f * pulse);
            foreach (KeyValuePair<SkinnedMeshRenderer, SkinnedMeshRenderer> item in _copies)
                if (item.Value != null) item.Value.enabled = item.Key != null && item.Key.enabled && item.Key.gameObject.activeInHierarchy;
        }
        /// <summary>
        /// Stops runes and the Refresh schedule, then destroys clones and shards. A re-enable
        /// restarts Refresh and rebuilds clones, but shards are built only in Init.
        /// </summary>
        private void OnDisable()
        {
            if (_runes != null) _runes.Stop();
            CancelInvoke();
            foreach (SkinnedMeshRenderer copy in _copies.Values) if (copy != null) Destroy(copy.gameObject);
            _copies.Clear();
            if (_shardRoot != null) Destroy(_shardRoot.gameObject);
        }
        /// <summary>
        /// Calling OnDisable again is harmless because its collections are already cleared and
        /// every step checks for null.
        /// </summary>
        private void OnDestroy() { OnDisable(); if (_material != null) Destroy(_material); }
    }
}
