/*
 * Draws a shader-driven presence field over a player or NPC by cloning each skinned mesh renderer
 * into a child renderer that shares the source's mesh and bones but draws only this component's
 * material. LoadMaterial picks the template before Awake copies it: the heat-haze material with
 * distortion if it loads, otherwise the plain aura material, which takes different property names.
 * A repeating RefreshEquipment call, every 0.5 s, keeps the copies matched to the current
 * equipment. Each frame, Update fades visibility in or out from NpcToukiPresentation.Read, derives
 * density through ToukiPresenceRules from movement, barrier loss and a decaying pulse, and writes
 * shader values only when they have changed enough. OnDisable and OnDestroy remove the copies and
 * the material copy.
 */
using System.Collections.Generic;
using PRIRONOR.Touki.Public;
using PRIRONOR.Touki.Resources;
using PRIRONOR.Touki.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Touki.Aura
{
    /// <summary>
    /// The character's calm ki: for the Player and for a guarded NPC, the same
    /// shader with the character's colour, drawn over copies of the skinned
    /// equipment.
    /// </summary>
    public sealed class ToukiHeatHaze : MonoBehaviour
    {
        private static Material _template;
        /// <summary>
        /// True only when the heat-haze material loaded; it decides which shader properties Awake
        /// and Apply write.
        /// </summary>
        private static bool _distortion;

        private Player _player;
        private Character _actor;
        private NpcToukiPresentation _npc;
        /// <summary>
        /// Per-instance copy of the template shared by every submesh of every copy; destroyed in
        /// OnDestroy.
        /// </summary>
        private Material _material;
        /// <summary>
        /// Current fade level, moved toward the presentation's appear value or toward 0.
        /// </summary>
        private float _appear;
        private readonly List<SkinnedMeshRenderer> _sources = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Reused scratch list so the stale-copy sweep allocates nothing.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> _removed = new List<SkinnedMeshRenderer>();
        private readonly Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer> _copies =
            new Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer>();

        // The barrier fraction seen at the previous frame.
        private float _lastFraction = -1f;
        /// <summary>
        /// The −1 starting values never match a real reading, so the first Apply writes haze and
        /// intensity.
        /// </summary>
        private float _lastHaze = -1f;
        private float _lastIntensity = -1f;

        internal static void LoadMaterial()
        {
            _template = Visuals.Materials.Material("MT_ToukiHeatHaze", "mt_touki_heat");
            _distortion = _template != null;
            // Fallback template; _distortion is already false for it.
            if (_template == null) _template = Visuals.Materials.Material("MT_ToukiAura", "mt_vfx");
            if (_template == null)
                Debug.LogWarning("MT.Touki: Tōki presence material unavailable.");
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
            _actor = GetComponent<Character>();
            _npc = GetComponent<NpcToukiPresentation>();
            // Without any template _material stays null, so RefreshEquipment makes no copies and
            // Update never turns visible.
            if (_template == null) return;

            _material = new Material(_template);
            _material.SetFloat("_Thickness", ToukiPresenceRules.Thickness);
            if (_distortion)
            {
                _material.SetFloat("_HeatSpeed", 0.9f);
            }
            else
            {
                _material.SetFloat("_EdgePower", 3f);
                _material.SetFloat("_Fill", 0f);
                _material.SetFloat("_FlameScale", 0f);
            }
        }

        /// <summary>
        /// Starts immediately and repeats every 0.5 s; OnDisable's CancelInvoke stops it.
        /// </summary>
        private void OnEnable() => InvokeRepeating(nameof(RefreshEquipment), 0f, 0.5f);

        private void RefreshEquipment()
        {
            if (_actor == null || _material == null ||
                !NpcToukiPresentation.Read(_player, _npc, out _, out _)) return;

            _removed.Clear();
            // Stale pairs are gathered first because removing from a dictionary while enumerating
            // it throws.
            foreach (var pair in _copies)
            {
                // A destroyed source or copy compares equal to null under Unity's overloaded
                // equality.
                if (pair.Key == null || pair.Value == null) _removed.Add(pair.Key);
            }

            for (var i = 0; i < _removed.Count; i++)
            {
                var key = _removed[i];
                if (_copies[key] != null) Destroy(_copies[key].gameObject);
                _copies.Remove(key);
            }

            // Fills the reused list with every skinned renderer under the character, the copies
            // included.
            _actor.GetComponentsInChildren(_sources);
            foreach (var src in _sources)
            {
                // The mod's own MT_ renderers are skipped, except the training body (_Model).
                var trainingBody = src.name.EndsWith("_Model", System.StringComparison.Ordinal);
                // The "MT_" prefix skip also keeps the "MT_AuraCopia" copies from being copied
                // again.
                if (src.name.StartsWith("MT_", System.StringComparison.Ordinal) && !trainingBody) continue;
                if (src.sharedMesh == null || _copies.ContainsKey(src)) continue;

                var child = new GameObject("MT_AuraCopia") { layer = src.gameObject.layer };
                // Parented to the source, so the copy follows its transform and is destroyed along
                // with it.
                child.transform.SetParent(src.transform, false);
                var copy = child.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = src.sharedMesh;
                copy.bones = src.bones;
                copy.rootBone = src.rootBone;
                copy.quality = src.quality;
                // Starts disabled; Update enables it only while the field is visible and the
                // source itself renders.
                copy.enabled = false;

                var bounds = src.localBounds;
                // Bounds.Expand adds 0.3 to the total size, 0.15 per side, keeping the enlarged
                // copy from being culled on the source's exact bounds.
                bounds.Expand(0.3f);
                copy.localBounds = bounds;
                copy.shadowCastingMode = ShadowCastingMode.Off;
                copy.receiveShadows = false;

                // One slot per submesh so every submesh draws the field material.
                var materials = new Material[src.sharedMesh.subMeshCount];
                for (var i = 0; i < materials.Length; i++) materials[i] = _material;
                copy.sharedMaterials = materials;
                _copies.Add(src, copy);
            }
        }

        private void Update()
        {
            var active = NpcToukiPresentation.Read(_player, _npc, out var level, out var appear);
            var delta = Time.deltaTime;
            // Step is delta / 0.6, so a full fade between 0 and 1 takes 0.6 s.
            _appear = Mathf.MoveTowards(_appear, active ? appear : 0f, delta / ToukiPresenceRules.FadeSeconds);
            var visible = _material != null && _appear > 0.001f;
            if (visible)
            {
                ReadActivity(delta);
                var fraction = _player != null ? ToukiState.BarrierFraction(_player) : NpcToukiPresentation.BarrierFraction(_npc);
                ReadBarrier(fraction);
                // The pulse decays one unit per 0.45 s, so a 1.6 break pulse fades out in about
                // 0.72 s.
                _pulse = Mathf.MoveTowards(_pulse, 0f, delta / ToukiPresenceRules.PulseSeconds);
                var density = ToukiPresenceRules.Density(level, _activity, _pulse, fraction, Time.time) * _appear;
                Apply(density, level);
            }
            else
            {
                _pulse = 0f;
                // Forgets the last fraction so a barrier change while hidden does not pulse on
                // reappearing.
                _lastFraction = -1f;
            }
            // The enable loop runs every visible frame, so copies follow the source's state. It
            // runs once more on the frame the field hides, to turn the copies off, and is skipped
            // after that.
            if (visible == _shown && !visible) return;
            _shown = visible;

            foreach (var pair in _copies)
            {
                if (pair.Value != null)
                    pair.Value.enabled = visible && pair.Key != null && pair.Key.enabled &&
                                         !pair.Key.forceRenderingOff && pair.Key.gameObject.activeInHierarchy;
            }
        }

        // Present activity, so a motionless knight settles.
        private float _activity;
        /// <summary>
        /// Decaying flash added to the density after a hit or a barrier break.
        /// </summary>
        private float _pulse;
        /// <summary>
        /// Visibility last pushed to the copies.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Starts as the default Color, so the first computed colour is almost always written.
        /// </summary>
        private Color _lastColor;

        private void ReadActivity(float dt)
        {
            float wanted = 0f;
            if (_actor != null)
            {
                // Slow breeze while walking; a visible churn while running; a strike
                // pulls it up hard. Rising is faster than settling.
                wanted = Mathf.Clamp01((_actor.GetVelocity().magnitude - 2f) / 5f);
                if (_actor.InAttack() || _actor.IsBlocking()) wanted = Mathf.Max(wanted, ToukiPresenceRules.CombatActivity);
            }

            // A full rise takes 0.15 s and a full settle 0.8 s.
            _activity = Mathf.MoveTowards(_activity, wanted, dt /
                (wanted > _activity ? 0.15f : 0.8f));
        }

        // A hit pulses the field; a barrier breaking pulses it hardest.
        private void ReadBarrier(float fraction)
        {
            // Without a previous reading, for example right after a reset to −1, no pulse can
            // fire.
            if (_lastFraction >= 0f)
            {
                var drop = _lastFraction - fraction;
                // Reaching zero from above sets the 1.6 break pulse outright. A smaller drop above
                // 0.01 raises the pulse to HitPulse(drop) if that is larger than the current
                // value.
                if (fraction <= 0f && _lastFraction > 0f)
                    _pulse = ToukiPresenceRules.BreakPulse;
                else if (drop > ToukiPresenceRules.HitThreshold)
                    _pulse = Mathf.Max(_pulse, ToukiPresenceRules.HitPulse(drop));
            }
            _lastFraction = fraction;
        }

        private void Apply(float density, int level)
        {
            var haze = ToukiPresenceRules.Haze(density);
            var npcTinted = NpcToukiPresentation.IsTinted(_npc);
            var intensity = ToukiPresenceRules.RimIntensity(density, _distortion) *
                (npcTinted ? ToukiPresenceRules.NpcTintBoost : 1f);
            // Haze changes under 0.0002 are not written. The fallback material has no haze, so it
            // thickens its edge instead: Thickness × (0.6 + density).
            if (Mathf.Abs(haze - _lastHaze) > 0.0002f)
            {
                _lastHaze = haze;
                _material.SetFloat(_distortion ? "_Haze" : "_Thickness",
                    _distortion ? haze : ToukiPresenceRules.Thickness * (0.6f + density));
            }

            // Intensity is rewritten only when it moves by more than 0.005.
            if (Mathf.Abs(intensity - _lastIntensity) > 0.005f)
            {
                _lastIntensity = intensity;
                _material.SetFloat("_Intensity", intensity);
            }

            // Level 10 and above defaults to the blue core and lower levels to gold;
            // NpcToukiPresentation.Tint may replace it.
            var defaultTint = level >= 10 ? ToukiPalette.BlueCore : ToukiPalette.Gold;
            var tint = NpcToukiPresentation.Tint(_npc, defaultTint);
            // For players a higher share moves the colour from white toward the tint; a tinted NPC
            // starts at its tint and is pulled toward white at half that share.
            var color = npcTinted
                ? Color.Lerp(tint, Color.white, ToukiPresenceRules.TintShare(_pulse) * 0.5f)
                : Color.Lerp(Color.white, tint, ToukiPresenceRules.TintShare(_pulse));
            // Exact equality, so any change at all rewrites the colour.
            if (color == _lastColor) return;
            _lastColor = color;
            if (_distortion)
            {
                _material.SetColor("_Color", color);
            }
            else
            {
                _material.SetColor("_ColorHigh", color);
                // The fallback shader takes a two-stop gradient, with the low stop at half
                // brightness.
                _material.SetColor("_ColorLow", color * 0.5f);
            }
        }

        private void OnDisable()
        {
            // Stops the refresh loop; OnEnable restarts it, and the copies are rebuilt then.
            CancelInvoke();
            foreach (var copy in _copies.Values)
                if (copy != null) Destroy(copy.gameObject);
            _copies.Clear();
            _shown = false;
            _appear = 0f;
            _pulse = 0f;
            // Resetting fade and barrier memory makes a re-enabled component fade in from nothing
            // without a false hit pulse.
            _lastFraction = -1f;
        }

        private void OnDestroy()
        {
            // Reuses the disable cleanup, then destroys the material copy this component owns.
            OnDisable();
            if (_material != null) Destroy(_material);
        }
    }
}
