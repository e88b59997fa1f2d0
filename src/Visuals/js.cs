/*
 * Supplies tinted translucent materials and a timed aura component for actors. GhostMaterials
 * copies materials from the mt_ghost asset bundle, or builds one on a shader found by name when
 * the bundle or its shader is unavailable. MagicBundles finds that bundle among loaded bundles or
 * in the assembly's embedded resources and caches the result. ArcaneAura owns a child object that
 * follows its actor each frame and passes color and fade to a js component; it destroys itself
 * when time runs out, when the actor dies or when it is disabled.
 */
using System.Collections.Generic;
using PRIRONOR.Embedded;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Visuals;

internal static class GhostMaterials
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int TintId = Shader.PropertyToID("_TintColor");

    private static Material _template;
    private static Material _distortion;
    private static Shader _fallback;
    /// <summary>
    /// Load runs once per process, and later calls reuse whatever it found, including nothing.
    /// </summary>
    private static bool _tried;

    /// <summary>
    /// Authored material when the bundle is present, else a plain
    /// alpha-blended fallback so builds without assets still render.
    /// </summary>
    internal static Material Create(Color color)
    {
        Load();
        // Prefers a copy of the bundle material, then the fallback shader with a white texture;
        // with neither, callers get null.
        var m = _template != null ? new Material(_template)
            : _fallback != null ? new Material(_fallback) { mainTexture = Texture2D.whiteTexture }
            : null;
        if (m == null) return null;
        m.hideFlags = HideFlags.HideAndDontSave;
        SetTint(m, color);
        return m;
    }

    internal static Material CreateDistortion(Color color)
    {
        Load();
        // Without the distortion material, the plain ghost material is returned instead.
        if (_distortion == null) return Create(color);
        var m = new Material(_distortion) { hideFlags = HideFlags.HideAndDontSave };
        SetTint(m, color);
        return m;
    }

    internal static void SetTint(Material material, Color color)
    {
        if (material == null) return;
        if (material.HasProperty(ColorId)) material.SetColor(ColorId, color);
        if (material.HasProperty(TintId)) material.SetColor(TintId, color);
    }

    private static void Load()
    {
        if (_tried) return;
        _tried = true;
        _fallback = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
        _template = MagicBundles.Material("MT_GhostSilhouette");
        _distortion = MagicBundles.Material("MT_EchoDistortion");
    }
}

/// <summary>Finds an asset bundle already loaded or embedded in the assembly
/// and caches it by name.</summary>
internal static class MagicBundles
{
    private static readonly Dictionary<string, AssetBundle> Bundles = new();

    internal static Material Material(string name, string bundleName = "mt_ghost")
    {
        var bundle = Bundle(bundleName);
        var material = bundle != null ? bundle.LoadAsset<Material>(name) : null;
        // A missing bundle, a missing asset or a shader this device cannot run yields null, which
        // sends GhostMaterials to its fallback.
        if (material == null || material.shader == null ||
            !material.shader.isSupported)
            return null;
        return material;
    }

    private static AssetBundle Bundle(string bundleName)
    {
        // Misses are cached as null too, so a bundle that cannot be found is not searched for
        // again.
        if (Bundles.TryGetValue(bundleName, out var existing)) return existing;
        foreach (var loaded in AssetBundle.GetAllLoadedAssetBundles())
            if (loaded != null && loaded.name == bundleName)
            {
                Bundles[bundleName] = loaded;
                return loaded;
            }

        var assembly = typeof(MagicBundles).Assembly;
        foreach (var name in EmbeddedResources.Names(assembly))
        {
            // Matches any embedded name ending in "." plus the bundle name. The first match is
            // copied to memory and loaded, and its result is cached even if loading returned null.
            if (!name.EndsWith("." + bundleName)) continue;
            using var raw = EmbeddedResources.Open(assembly, name);
            using var copy = new System.IO.MemoryStream();
            if (raw == null) break;
            raw.CopyTo(copy);
            var bundle = AssetBundle.LoadFromMemory(copy.ToArray());
            Bundles[bundleName] = bundle;
            return bundle;
        }

        Bundles[bundleName] = null;
        return null;
    }
}

/// <summary>
/// Timed magical aura that follows an actor and fades out at the end of
/// its duration. Callers own creation and call Stop on deactivation.
/// </summary>
internal sealed class ArcaneAura : MonoBehaviour
{
    private static readonly List<ArcaneAura> Active = new();
    private Character _actor;
    private VisEquipment _equipment;
    private js _particles;
    private Color _color;
    private float _remaining;

    internal static ArcaneAura Attach(Transform lifetimeRoot, Character actor, Color color, float duration = float.PositiveInfinity)
    {
        // Refuses null inputs, a dead actor, a non-positive or NaN duration, and a null graphics
        // device.
        if (lifetimeRoot == null || actor == null || actor.IsDead() || duration <= 0f ||
            float.IsNaN(duration) || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
        var holder = new GameObject("MT_ArcaneAuraParticles");
        // Parented without keeping world position and then moved onto the actor, so the holder
        // starts on the actor whatever root owns its lifetime.
        holder.transform.SetParent(lifetimeRoot, false);
        holder.transform.SetPositionAndRotation(
            actor.transform.position, actor.transform.rotation);
        var aura = holder.AddComponent<ArcaneAura>();
        Active.Add(aura);
        aura._actor = actor;
        // OnDestroy removes this handler and the Active entry.
        actor.m_onDeath += aura.Stop;
        aura._equipment = js.EquipmentOf(actor);
        aura._color = color;
        aura._remaining = duration;
        aura._particles = holder.AddComponent<js>();
        return aura;
    }

    /// <summary>
    /// Tracks the aura for an actor and key through a child named MT_ArcaneAura_ plus the key. A
    /// live aura with a positive duration is refreshed in place. Otherwise the old aura is stopped,
    /// and a new one is attached only for a positive duration, so a duration of 0 hides it.
    /// </summary>
    internal static void Show(Character actor, string key, Color tint,
        float duration)
    {
        if (actor == null || float.IsNaN(duration) ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        var name = "MT_ArcaneAura_" + key;
        var existing = actor.transform.Find(name);
        if (existing != null)
        {
            var current = existing.GetComponent<ArcaneAura>();
            if (current != null)
            {
                if (current.enabled && duration > 0f)
                {
                    current._remaining = duration;
                    current._color = tint;
                    return;
                }

                // Detaching first matters because Destroy is deferred to the end of the frame, so
                // the dying child would otherwise still be found by name.
                existing.SetParent(null, true);
                current.Stop();
            }
        }

        if (duration <= 0f) return;
        var aura = Attach(actor.transform, actor, tint, duration);
        if (aura != null) aura.gameObject.name = name;
    }

    internal static void ClearAll()
    {
        for (var i = Active.Count - 1; i >= 0; i--)
            if (Active[i] != null) Active[i].Stop();
    }

    private void OnDestroy()
    {
        if (_actor != null) _actor.m_onDeath -= Stop;
        Active.Remove(this);
    }

    private void LateUpdate()
    {
        // With the default infinite duration the timer never runs out, so only Stop, death, a
        // missing actor or disabling ends the aura.
        _remaining -= Time.deltaTime;
        if (_actor == null || _remaining <= 0f)
        {
            Stop();
            return;
        }

        transform.SetPositionAndRotation(
            _actor.transform.position, _actor.transform.rotation);
        _particles.Bind(_equipment != null ? _equipment.m_bodyModel : null);
        // Fade stays at 1 until the last 0.35 seconds and then falls linearly; with 0.175 s left
        // it is 0.5.
        var fade = Mathf.Clamp01(_remaining / 0.35f);
        _particles.SetState(true, _color, fade, 5f);
    }

    internal void Stop()
    {
        enabled = false;
        Destroy(gameObject);
    }

    /// <summary>
    /// Any disable, not only Stop, turns off the js component and destroys the aura's object.
    /// </summary>
    private void OnDisable()
    {
        if (_particles != null) _particles.enabled = false;
        Destroy(gameObject);
    }
}
