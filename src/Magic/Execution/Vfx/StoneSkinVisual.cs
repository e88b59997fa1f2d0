/*
 * Petrified-skin overlay for a character. On a peer that is not playing, the effect only goes out
 * over RPC. On the client, a component is added or reused, its start and end times are set, and a
 * hidden shell copy is built for each skinned renderer. Each frame the shared property block is
 * updated and every copy's visibility mirrors its source. The shell material is static and shared
 * by every character. It is built lazily and destroyed only by ClearMaterial. RefreshMeshes also
 * runs after equipment swaps, so copies follow the meshes the character currently wears.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magic.Execution.Vfx;

/// <summary>
/// Petrified-skin overlay. Every player renderer is copied once,
/// then only copies receive cracks and the orange seams. The real meshes remain
/// untouched for equipment and rendering correctness.
/// </summary>
public class StoneSkinVisual : MonoBehaviour
{
    /// <summary>
    /// The name starts with "MT_", so RefreshMeshes skips these copies when it collects renderers
    /// and never copies a copy.
    /// </summary>
    private const string CopiaNombre = "MT_PielPiedraCopia"; private static readonly int Aparicion = Shader.PropertyToID("_Appear");
    private static readonly int CrackColorId   = Shader.PropertyToID("_CrackColor");
    private static readonly int CrackGlowId    = Shader.PropertyToID("_CrackGlow");
    private static readonly Color BaseSeamColor= new Color(1f, .58f, .10f, 1f);
    private static readonly Color HitSeamColor = new Color(1f, .88f, .52f, 1f);
    /// <summary>
    /// One material is shared by all instances. CleanupObjects leaves it alone, so it outlives any
    /// single character's effect.
    /// </summary>
    private static Material _mat;
    /// <summary>
    /// Maps each source renderer to its copy. RefreshMeshes compares their meshes to spot a swap.
    /// </summary>
    private readonly Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer> _copias = new Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer>();
    private readonly List<SkinnedMeshRenderer> _piezas = new List<SkinnedMeshRenderer>();
    /// <summary>
    /// Holds keys to delete after the dictionary scan, since entries cannot be removed while
    /// enumerating.
    /// </summary>
    private readonly List<SkinnedMeshRenderer> _removed = new List<SkinnedMeshRenderer>();
    private MaterialPropertyBlock _bloque;
    private PRIRONOR.Visuals.ArcaneBodyRunes _runes;
    private VisEquipment _equipment;
    /// <summary>
    /// Start and end times. A re-cast moves only the end time.
    /// </summary>
    private float _nace, _hasta;
    /// <summary>
    /// Ranges from 0 to 1 and decays at 2.8 per second in Update.
    /// </summary>
    private float _hitFlash;

    /// <summary>Destroys the shared shell material.</summary>
    internal static void ClearMaterial()
    {
        if (_mat != null) UnityEngine.Object.Destroy(_mat); _mat = null;
    }

    /// <summary>Start (or lengthen) the petrification. Client only.</summary>
    internal static void Show(Character p, float segundos)
    {
        if (p == null) return;
        // The RPC carries the character's ZDOID so clients can find the target.
        if (!ElementalVfxRpc.IsPlaying)
        { // server/host path: never starts a local visual.
            ElementalVfxRpc.Send(ElementalVisual.StoneSkin, p.transform.position, Vector3.zero, segundos, 0f, 0f, 0f, default, default, "", p.GetZDOID());
            return;
        }
        if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
        var v = p.GetComponent<StoneSkinVisual>() ?? p.gameObject.AddComponent<StoneSkinVisual>();
        // A disabled component, or one never given a property block, counts as a fresh start. For
        // example, a 10 s cast at t=0 re-cast for 10 s at t=4 keeps the start at 0, moves the end
        // to 14 and skips the burst.
        bool fresh_local = !v.enabled || v._bloque == null;
        if (fresh_local) v._nace = Time.time;
        v._hasta = Time.time + segundos;
        // This decays to zero in about 0.27 s.
        if (fresh_local) v._hitFlash = 0.75f;
        v._bloque = v._bloque ?? new MaterialPropertyBlock();
        CharacterMagicVisualLifetime.Bind(p);
        // Enabling must come before RefreshMeshes, which returns at once while the component is
        // disabled.
        v.enabled = true;
        v.RefreshMeshes();
        v._equipment = PRIRONOR.Visuals.ArcaneBodyRunes.EquipmentOf(p);
        if (v._runes == null) v._runes = p.gameObject.AddComponent<PRIRONOR.Visuals.ArcaneBodyRunes>();
        if (!fresh_local) return;                      // re-casts only refresh the duration

        // One-shot material throw at the moment skin becomes stone: stone dust
        // flings outward while embers flash, growing — an instant (not a loop).
        MagicParticles.Earth(p.transform.position, 0.85f, 0.9f);
        MagicFx.Visual("sfx_rock_destroyed", p.GetCenterPoint(), 1f);
        MagicParticles.Spawn(p.GetCenterPoint(), new MagicParticles.Config {
            ColorA = new Color(.85f, .65f, .42f, 1f), ColorB = new Color(1f, .72f, .25f, 1f),
            LifeMin = .45f, LifeMax = .95f, SpeedMin = 1.5f, SpeedMax = 4.2f,
            SizeMin = .04f, SizeMax = .09f, Gravity = .6f, Radius = .55f,
            Burst = 42, Additive = true, FadeIn = .02f, Grow = .4f,
        });
    }

    /// <summary>Briefly brightens the seams when the skin stops an overflow hit.</summary>
    internal static void PulseHit(Character p)
    {
        if (p == null) return;
        var v = p.GetComponent<StoneSkinVisual>();
        if (v != null) v._hitFlash = 1f;
    }

    /// <summary>The skin shatters: the local cracked copy disappears with a
    /// material burst and stone impact sounds.</summary>
    internal static void Break(Character p)
    {
        if (p == null) return;
        if (!ElementalVfxRpc.IsPlaying)
        {
            ElementalVfxRpc.Send(ElementalVisual.StoneSkinBreak, p.transform.position, Vector3.zero, 0f, 0f, 0f, 0f, default, default, "", p.GetZDOID());
            return;
        }
        var v = p.GetComponent<StoneSkinVisual>();
        if (v != null) v.Quitar();
        Vector3 c = p.GetCenterPoint();
        MagicParticles.Earth(c - Vector3.up * .6f, 1.1f, 2.2f);
        MagicFx.Visual("vfx_RockDestroyed", c, .9f);
        MagicFx.Visual("sfx_rock_destroyed", c, 1f);
    }

    /// <summary>
    /// If the asset cannot load, _mat stays null and the load is tried again on the next call.
    /// Until then no copies are made.
    /// </summary>
    private static void EnsureMaterials()
    {
        if (_mat != null) return;
        Material asset = StoneSkinMaterial.Load();
        if (asset == null) return;
        _mat = MagicMaterials.Counted(new Material(asset) { hideFlags = HideFlags.HideAndDontSave });
        _mat.SetFloat("_Thickness", .032f);
        _mat.SetColor("_ColorDark",  new Color(.035f, .045f, .055f, 1f));
        _mat.SetColor("_ColorLight", new Color(.20f, .23f, .25f, 1f));
        _mat.SetColor("_CrackColor", BaseSeamColor);
        _mat.SetFloat("_CrackGlow", 2.8f);
        _mat.SetFloat("_CrackWidth", .055f);
        _mat.SetFloat("_CellScale", 4.2f);
        _mat.SetFloat("_Opacity", 1f);
    }

    /// <summary>
    /// Two passes. The first drops copies whose source is gone or now uses a different mesh. The
    /// second copies every new renderer. Repeated calls add nothing for renderers that are already
    /// paired.
    /// </summary>
    internal void RefreshMeshes()
    {
        if (!enabled) return;
        EnsureMaterials();
        if (_mat == null) return;

        _removed.Clear();
        foreach (var pair in _copias)
            if (pair.Key == null || pair.Value == null || pair.Key.sharedMesh != pair.Value.sharedMesh) _removed.Add(pair.Key);
        for (int i = 0; i < _removed.Count; i++)
        {
            var copia = _copias[_removed[i]];
            if (copia != null) { copia.enabled = false; Destroy(copia.gameObject); }
            _copias.Remove(_removed[i]);
        }

        // Inactive children are included, so renderers hidden at cast time still get copies.
        GetComponentsInChildren(true, _piezas);
        for (int i = 0; i < _piezas.Count; i++)
        {
            var r = _piezas[i];
            // Renderers whose names start with "MT_" are skipped, which covers this overlay's own
            // copies.
            if (r == null || r.sharedMesh == null || r.name.StartsWith("MT_") || _copias.ContainsKey(r)) continue;
            _copias[r] = CreateShellCopy(r, CopiaNombre, _mat);
        }
    }

    private static SkinnedMeshRenderer CreateShellCopy(SkinnedMeshRenderer r, string name, Material mat)
    {
        // The copy shares the mesh and bones but has a separate SkinnedMeshRenderer,
        // so the primary rendering path is never changed. It stays hidden until
        // an update mirrors its source's enablement.
        var go = new GameObject(name) { layer = r.gameObject.layer };
        go.transform.SetParent(r.transform, false);
        var copia = go.AddComponent<SkinnedMeshRenderer>();
        copia.sharedMesh = r.sharedMesh; copia.bones = r.bones;
        copia.rootBone = r.rootBone; copia.quality = r.quality;
        copia.updateWhenOffscreen = false;
        copia.enabled = false;
        // The bounds are grown a little past the source's, to leave room for the shell around the
        // body.
        var bounds = r.localBounds; bounds.Expand(.18f); copia.localBounds = bounds;
        copia.shadowCastingMode = ShadowCastingMode.Off;
        copia.receiveShadows = false;
        // Every submesh is drawn with the shell material.
        var mats = new Material[r.sharedMesh.subMeshCount];
        for (int i = 0; i < mats.Length; i++) mats[i] = mat;
        copia.sharedMaterials = mats;
        return copia;
    }

    void Update()
    {
        if (Time.time >= _hasta) { Quitar(); return; }
        float now = Time.time;
        // The effect ramps in over 0.25 s and out over the last 0.5 s. For example, with an end at
        // t=10, the value at t=9.75 is 0.5.
        float a = Mathf.Clamp01((now - _nace) / .25f) * Mathf.Clamp01((_hasta - now) / .5f);
        _hitFlash = Mathf.Max(0f, _hitFlash - Time.deltaTime * 2.8f);
        Color seam = Color.Lerp(BaseSeamColor, HitSeamColor, _hitFlash);
        // Glow goes from 2.8 at rest to 4.5 at full hit flash.
        float glow = 2.8f + _hitFlash * 1.7f;
        // The runes are re-bound each frame to the current body model, which is null when no
        // equipment is known.
        if (_runes != null) { _runes.Bind(_equipment != null ? _equipment.m_bodyModel : null); _runes.SetState(true, BaseSeamColor, a, 5f); }
        _bloque.SetFloat(Aparicion, a);
        _bloque.SetColor(CrackColorId, seam);
        _bloque.SetFloat(CrackGlowId, glow);
        foreach (var pair in _copias)
        {
            if (pair.Value == null) continue;
            // A copy shows only while its source is enabled, not forced off and active, so
            // anything that hides the source also hides the shell.
            bool visible = pair.Key != null && pair.Key.enabled && !pair.Key.forceRenderingOff
                && pair.Key.gameObject.activeInHierarchy;
            pair.Value.enabled = visible;
            pair.Value.SetPropertyBlock(_bloque);
        }
    }

    /// <summary>Manual hide used when the buff is dispelled before the timer.</summary>
    internal static void Hide(Character p)
    {
        if (p == null) return;
        if (!ElementalVfxRpc.IsPlaying)
        {
            ElementalVfxRpc.Send(ElementalVisual.StoneSkinStop, p.transform.position, Vector3.zero, 0f, 0f, 0f, 0f, default, default, "", p.GetZDOID());
            return;
        }
        p.GetComponent<StoneSkinVisual>()?.Quitar();
    }

    internal void RemoveLocal() => Quitar();

    private void OnDisable() { CleanupObjects(); }
    /// <summary>
    /// Disabling the component also runs OnDisable, so the second cleanup finds nothing left to
    /// remove.
    /// </summary>
    private void Quitar() { enabled = false; CleanupObjects(); }
    private void OnDestroy() { CleanupObjects(); }

    /// <summary>
    /// Removes the runes and the copies but keeps the shared material.
    /// </summary>
    private void CleanupObjects()
    {
        if (_runes != null) { _runes.enabled = false; Destroy(_runes); _runes = null; }
        foreach (var pair in _copias.Values)
            if (pair != null) { pair.enabled = false; Destroy(pair.gameObject); }
        _copias.Clear();
    }
}
