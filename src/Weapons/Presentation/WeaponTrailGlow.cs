/*
 * Temporarily restyles an actor's melee weapon trails and flashes a short point light during a
 * swing. The static Apply finds or adds one session component per actor. The session leases each
 * MeleeWeaponTrail: it saves the trail's private colours, sizes, lifetime and material through
 * Harmony field references, swaps in a copied material and writes boosted values. Update restores
 * each lease once its time runs out or its trail is gone, fades the light, and disables the
 * session when nothing is left. A static counter shared by all sessions limits how many of these
 * lights are lit at once. Disabling or destroying the session restores everything.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class WeaponTrailGlow
    {
        /// <summary>
        /// The session is created on the first call and then reused, so repeated swings extend and
        /// rewrite one set of leases.
        /// </summary>
        internal static void Apply(Humanoid actor, Color color, float length, float seconds, bool goldenLight = false,
            float trailPersistence = 2.2f)
        {
            if (actor == null || !SwordPresentationConfig.SlashEffects || Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }
            WeaponTrailGlowSession session = actor.GetComponent<WeaponTrailGlowSession>();
            if (session == null)
            {
                session = actor.gameObject.AddComponent<WeaponTrailGlowSession>();
            }
            session.Apply(color, length, seconds, goldenLight, trailPersistence);
        }
    }

    internal sealed class WeaponTrailGlowSession : MonoBehaviour
    {
        /// <summary>
        /// Limit on lit trail lights across all actors, counted in the static _activeLights.
        /// </summary>
        private const int MaximumLights = 6;

        /// <summary>
        /// Holds the trail's values from before the first change, so Restore can put them back.
        /// Until is when that restoration is due.
        /// </summary>
        private sealed class TrailLease
        {
            internal MeleeWeaponTrail Trail;
            internal Color[] Colors;
            internal float[] Sizes;
            internal float LifeTime;
            internal Material OriginalMaterial;
            internal Material GlowMaterial;
            internal Material RendererMaterial;
            internal MeshRenderer Renderer;
            internal float Until;
        }

        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Color[]> TrailColors =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Color[]>("_colors");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, float[]> TrailSizes =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, float[]>("_sizes");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, float> TrailLifetime =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, float>("_lifeTime");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Material> TrailMaterial =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Material>("_material");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, GameObject> TrailObject =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, GameObject>("m_trailObject");
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static int _activeLights;

        private readonly List<TrailLease> _leases = new List<TrailLease>(4);
        private readonly List<MeleeWeaponTrail> _buffer = new List<MeleeWeaponTrail>(4);
        private Humanoid _actor;
        private Light _light;
        private float _lightUntil;
        private float _lightDuration;
        private float _lightPeak;
        private float _goldUntil;
        private Transform _lightAnchor;
        /// <summary>
        /// True while this session counts against _activeLights. ReleaseLight decrements the
        /// counter only when this is set.
        /// </summary>
        private bool _ownsLight;

        /// <summary>
        /// Runs during AddComponent, before the first Apply. The light starts off and the session
        /// starts disabled, so Update costs nothing until a trail is leased.
        /// </summary>
        private void Awake()
        {
            _actor = GetComponent<Humanoid>();
            GameObject lightObject = new GameObject("MT_WeaponTrailLight");
            lightObject.transform.SetParent(transform, false);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            _light.range = 5.5f;
            _light.enabled = false;
            enabled = false;
        }

        internal void Apply(Color color, float length, float seconds, bool goldenLight, float trailPersistence)
        {
            // While a golden effect is running, plain calls are ignored. Each golden call restarts
            // that window for its own duration.
            if (!goldenLight && Time.time < _goldUntil)
            {
                return;
            }
            if (goldenLight)
            {
                _goldUntil = Time.time + seconds;
            }
            enabled = true;
            _buffer.Clear();
            // Passing true includes inactive children, so trails on hidden objects are leased as
            // well.
            _actor.GetComponentsInChildren(true, _buffer);
            for (int i = 0; i < _buffer.Count; i++)
            {
                MeleeWeaponTrail trail = _buffer[i];
                if (trail == null)
                {
                    continue;
                }
                TrailLease lease = Find(trail);
                // An expired lease that Update has not yet collected is restored first. The new
                // lease then captures the real originals rather than this session's boosted
                // values.
                if (lease != null && Time.time >= lease.Until)
                {
                    Restore(lease);
                    _leases.Remove(lease);
                    lease = null;
                }
                if (lease == null)
                {
                    lease = new TrailLease
                    {
                        Trail = trail,
                        Colors = TrailColors(trail),
                        Sizes = TrailSizes(trail),
                        LifeTime = TrailLifetime(trail),
                        OriginalMaterial = TrailMaterial(trail),
                    };
                    // A trail without a material gets no glow copy, but its colours, sizes and
                    // lifetime are still rewritten.
                    if (lease.OriginalMaterial != null)
                    {
                        // A copy is used so that shader and colour changes never touch the
                        // original, which may be shared.
                        lease.GlowMaterial = SwordVisualResources.Counted(new Material(lease.OriginalMaterial));
                        TrailMaterial(trail) = lease.GlowMaterial;
                        GameObject owner = TrailObject(trail);
                        lease.Renderer = owner != null ? owner.GetComponent<MeshRenderer>() : null;
                        if (lease.Renderer != null)
                        {
                            lease.RendererMaterial = lease.Renderer.sharedMaterial;
                            // The trail's own mesh renderer is switched too, and its previous
                            // material is recorded for Restore.
                            lease.Renderer.sharedMaterial = lease.GlowMaterial;
                        }
                    }
                    _leases.Add(lease);
                }
                // Golden mode moves the copied material to an additive particle shader and resets
                // its tint and colour to white.
                if (goldenLight && lease.GlowMaterial != null)
                {
                    Shader glowShader = SwordVisualResources.FindShader("Legacy Shaders/Particles/Additive");
                    if (glowShader != null)
                    {
                        lease.GlowMaterial.shader = glowShader;
                    }
                    if (lease.GlowMaterial.HasProperty(TintId))
                    {
                        lease.GlowMaterial.SetColor(TintId, Color.white);
                    }
                    if (lease.GlowMaterial.HasProperty(ColorId))
                    {
                        lease.GlowMaterial.SetColor(ColorId, Color.white);
                    }
                }
                // Plain example: red (1,0,0) gives a core of (1,0.6,0.6). Golden example: red
                // moves 25% toward gold, giving (1,0.215,0.07).
                Color core = goldenLight ? Color.Lerp(color, new Color(1f, 0.86f, 0.28f), 0.25f)
                    : Color.Lerp(color, Color.white, 0.6f);
                // A fresh array is written on every call, so lease.Colors still holds the trail's
                // original array for Restore.
                TrailColors(trail) = new[] {
                    core,
                    new Color(color.r, color.g, color.b, 0.95f),
                    new Color(color.r, color.g, color.b, 0.6f),
                    new Color(color.r, color.g, color.b, 0f)
                };
                if (lease.Sizes != null)
                {
                    float[] widths = new float[lease.Sizes.Length];
                    for (int width = 0; width < widths.Length; width++)
                    {
                        // Widths are scaled from the saved originals, so repeated calls do not
                        // compound. For example, sizes [0.1, 0.05] with length 2 become [0.2,
                        // 0.1].
                        widths[width] = lease.Sizes[width] * length;
                    }
                    TrailSizes(trail) = widths;
                }
                // The original lifetime is floored at 0.1 and stretched by persistence clamped to
                // 1–2.2. An original of 0.05 with the default persistence gives 0.22.
                TrailLifetime(trail) = Mathf.Max(lease.LifeTime, 0.1f) * Mathf.Clamp(trailPersistence, 1f, 2.2f);
                // Every call pushes the restore time out to seconds from now.
                lease.Until = Time.time + seconds;
            }
            // A light slot is claimed only while fewer than six are lit. When none is free, the
            // trail changes still apply without a light.
            if (!_ownsLight && _activeLights < MaximumLights)
            {
                _ownsLight = true;
                _activeLights++;
            }
            if (_ownsLight)
            {
                GameObject equipped = Weapons.UI.PreparedWeaponVisual.EquippedWeaponRoot(_actor);
                _lightAnchor = equipped != null ? equipped.transform : null;
                // The light sits on the equipped weapon root when one is found, or 1.2 above the
                // actor otherwise. Update keeps it following the same anchor.
                _light.transform.position = _lightAnchor != null ? _lightAnchor.position : transform.position + Vector3.up * 1.2f;
                _light.color = color;
                _light.range = goldenLight ? 5.5f : 3.5f;
                _lightPeak = goldenLight ? 3.5f : 2.2f;
                _light.intensity = _lightPeak;
                _light.enabled = true;
                // The flash lasts at most 0.55 s, even when the trail lease runs longer.
                _lightDuration = Mathf.Min(0.55f, seconds);
                _lightUntil = Time.time + _lightDuration;
            }
        }

        private TrailLease Find(MeleeWeaponTrail trail)
        {
            for (int i = 0; i < _leases.Count; i++)
            {
                if (_leases[i].Trail == trail)
                {
                    return _leases[i];
                }
            }
            return null;
        }

        private void Update()
        {
            // A missing or dead actor disables the session, and OnDisable then restores every
            // leased trail.
            if (_actor == null || _actor.IsDead())
            {
                enabled = false;
                return;
            }
            // Iterating backwards lets RemoveAt drop entries without skipping any.
            for (int i = _leases.Count - 1; i >= 0; i--)
            {
                if (_leases[i].Trail == null || Time.time >= _leases[i].Until)
                {
                    Restore(_leases[i]);
                    _leases.RemoveAt(i);
                }
            }
            if (_ownsLight)
            {
                if (_light != null)
                {
                    _light.transform.position = _lightAnchor != null ? _lightAnchor.position : transform.position + Vector3.up * 1.2f;
                }
                if (_light == null || Time.time >= _lightUntil)
                {
                    ReleaseLight();
                }
                else
                {
                    // The light fades linearly from its peak. For example, peak 2.2 with 0.275 s
                    // left of 0.55 s gives an intensity of 1.1.
                    _light.intensity = _lightPeak * Mathf.Clamp01((_lightUntil - Time.time) / Mathf.Max(0.01f, _lightDuration));
                }
            }
            if (_leases.Count == 0 && !_ownsLight)
            {
                enabled = false;
            }
        }

        /// <summary>
        /// Puts back the saved arrays, lifetime and material. The recorded renderer is used if
        /// present, otherwise the trail object's renderer is looked up. The glow copy is then
        /// destroyed.
        /// </summary>
        private static void Restore(TrailLease lease)
        {
            if (lease.Trail != null)
            {
                TrailColors(lease.Trail) = lease.Colors;
                TrailSizes(lease.Trail) = lease.Sizes;
                TrailLifetime(lease.Trail) = lease.LifeTime;
                TrailMaterial(lease.Trail) = lease.OriginalMaterial;
                GameObject owner = TrailObject(lease.Trail);
                MeshRenderer renderer = lease.Renderer != null ? lease.Renderer :
                    owner != null ? owner.GetComponent<MeshRenderer>() : null;
                if (renderer != null)
                {
                    // When no renderer material was recorded, the trail's original material is
                    // used for the renderer instead.
                    renderer.sharedMaterial = lease.RendererMaterial != null ? lease.RendererMaterial : lease.OriginalMaterial;
                }
            }
            if (lease.GlowMaterial != null)
            {
                Destroy(lease.GlowMaterial);
            }
        }

        private void ReleaseLight()
        {
            if (_light != null)
            {
                _light.enabled = false;
            }
            if (_ownsLight)
            {
                _activeLights--;
                _ownsLight = false;
            }
        }

        /// <summary>
        /// Full reset. Every lease is restored, the light and its counter slot are released, and
        /// the golden window is cleared so the next Apply is not blocked.
        /// </summary>
        private void OnDisable()
        {
            for (int i = 0; i < _leases.Count; i++)
            {
                Restore(_leases[i]);
            }
            _leases.Clear();
            ReleaseLight();
            _goldUntil = 0f;
            _lightAnchor = null;
            if (_light != null)
            {
                _light.transform.SetParent(transform, false);
            }
        }

        private void OnDestroy()
        {
            // Running OnDisable again after Unity has already disabled the component finds no
            // leases, and ReleaseLight skips the counter because _ownsLight is already false.
            OnDisable();
            if (_light != null)
            {
                Destroy(_light.gameObject);
            }
        }
    }
}
