/*
 * Draws a coloured coating or a refracting veil over a monster by cloning each of its skinned
 * renderers into a shell renderer that shares the source's mesh and bones, so the shell deforms
 * with the body. Ensure attaches the component. Update then polls health, networked ZDO timestamps
 * and the tactics binding, and settles on one of three states: shells off, the veil (with the
 * body's own renderers forced off), or the aura, whose shader parameters EvaluateVisualState picks
 * by a fixed priority. EnsureShells builds shells lazily and rescans at most every two seconds,
 * and each shell's enabled state follows its source. Both shared materials are cached statically
 * for all instances, and while no shells are in use Update only runs on a distance-throttled
 * schedule.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Monsters.MiniBosses;
using PRIRONOR.Monsters.Tactics;
using UnityEngine;
using UnityEngine.Rendering;
using SystemInfo = UnityEngine.SystemInfo;

namespace PRIRONOR.Monsters.Presentation;

/// <summary>
/// ZDO-driven coating drawn as shells over the body's own skinned renderers. It shows while the body
/// holds touki or the local player can perceive it, and turns into a predator veil while hunting.
/// </summary>
public sealed class MonsterBodyShaderView : MonoBehaviour
{
    /// <summary>
    /// Shell objects get this name so that a rescan of the body's children can recognise them and
    /// never clone a shell as if it were a source.
    /// </summary>
    private const string ShellName = "MT_MonsterShaderShell";
    /// <summary>
    /// Property IDs are resolved once per type, so per-frame MaterialPropertyBlock writes avoid
    /// looking up strings.
    /// </summary>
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
    /// <summary>
    /// These four IDs belong to the veil material; the ones above belong to the aura material.
    /// </summary>
    private static readonly int VeilStrengthId = Shader.PropertyToID("_Strength");
    private static readonly int VeilRippleId = Shader.PropertyToID("_Ripple");
    private static readonly int VeilEdgeId = Shader.PropertyToID("_Edge");
    private static readonly int VeilAlphaId = Shader.PropertyToID("_Alpha");

    /// <summary>
    /// The three lists are parallel by index: _shells[i] clones _sources[i], and _wasForcedOff[i]
    /// records that source's own forceRenderingOff before camouflage touched it.
    /// </summary>
    private readonly List<SkinnedMeshRenderer> _sources = new(4);
    private readonly List<SkinnedMeshRenderer> _shells = new(4);
    private readonly List<bool> _wasForcedOff = new(4);

    private Character _body;
    private ZNetView _view;
    private MonsterAI _ai;
    private MonsterTacticsBinding _binding;
    private Animator _animator;
    /// <summary>
    /// Animator culling mode saved when camouflage forces it to AlwaysAnimate, and restored only
    /// while _cullingOverridden is set.
    /// </summary>
    private AnimatorCullingMode _originalCulling;
    private bool _cullingOverridden;
    private MaterialPropertyBlock _block;
    /// <summary>
    /// Material currently on the shells, compared by reference so a switch between aura and veil
    /// only reassigns materials and does not rebuild the shells.
    /// </summary>
    private Material _activeShellMaterial;
    private bool _shellsBuilt;
    // True while the shell renderers are in use; otherwise Update only runs on the throttled idle check.
    private bool _shellsEnabled;
    /// <summary>
    /// Value from 0 to 3 taken from the instance ID, so the throttled idle checks of many monsters
    /// land on different frames.
    /// </summary>
    private int _idlePhase;
    private bool _camouflaged;
    /// <summary>
    /// Earliest time EnsureShells may rescan the body's renderers again.
    /// </summary>
    private float _nextScanTime;
    /// <summary>
    /// Until this time the predator veil is suppressed; Update pushes it 2.4 seconds ahead on
    /// damage, attacks or stagger.
    /// </summary>
    private float _uncloakUntil;
    /// <summary>
    /// Health seen on the previous processed frame, used to detect a drop.
    /// </summary>
    private float _lastHealth;
    /// <summary>
    /// Throttles ZDO and touki reads to once every 0.05 seconds.
    /// </summary>
    private float _nextZdoRead;

    // ZDO visual state (mirrors what the server rings/roars do so the client can draw it).
    private long _powerStarted;
    private long _chargeStarted;
    private long _shamanStarted;
    private ShamanPower _shamanKind;
    private long _guardStarted;
    private bool _barkActive;
    private bool _rootsActive;

    // True whenever a live touki value is non-zero.
    private bool _hasTouki;
    /// <summary>
    /// Static caches are shared by every monster; each _loaded flag is set before the first load
    /// attempt, so a failed load is not retried until ReleaseResources clears it.
    /// </summary>
    private static Material _sharedAuraMaterial;
    private static bool _auraLoaded;
    private static AssetBundle _veilBundle;
    private static Material _sharedVeilMaterial;
    private static bool _veilLoaded;

    /// <summary>Attaches the view to a character, or re-enables the one already attached.</summary>
    public static MonsterBodyShaderView Ensure(Character character)
    {
        // Returns null when there is no graphics device, so nothing is attached on a run without
        // rendering.
        if (character == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return null;
        }

        var existing = character.GetComponent<MonsterBodyShaderView>();
        if (existing == null)
        {
            existing = character.gameObject.AddComponent<MonsterBodyShaderView>();
        }
        // Awake may not rerun for a retained component. Wake it so the most recent visual gate is considered.
        existing.enabled = true;
        return existing;
    }

    /// <summary>
    /// Caches sibling components once; any of them may be null, and Update and
    /// ShouldPredatorCamouflage check before use.
    /// </summary>
    private void Awake()
    {
        _body = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
        _ai = GetComponent<MonsterAI>();
        _binding = GetComponent<MonsterTacticsBinding>();
        _block = new MaterialPropertyBlock();
        if (_body != null)
        {
            // Seeding health here stops the first Update from reading a full-health body as a drop
            // from zero.
            _lastHealth = _body.GetHealth();
        }
        _idlePhase = GetInstanceID() & 3;
    }

    /// <summary>
    /// Disabling tears down the shells and lets go of the source list, so re-enabling through
    /// Ensure starts from a fresh scan.
    /// </summary>
    private void OnDisable()
    {
        DestroyShells();
    }

    private void OnDestroy()
    {
        DestroyShells();
    }

    private void Update()
    {
        // While shells are off this skips most frames. Once ApplyShellsBlock marks them enabled,
        // the method runs every frame so the effect stays smooth.
        if (!_shellsEnabled && !IdleCheckDue())
        {
            return;
        }
        // A dead or invalid body clears both camouflage and shells, so no forced-off renderer or
        // orphaned shell stays visible.
        if (_body == null || _body.IsDead() || _view == null || !_view.IsValid())
        {
            SetCamouflage(false);
            SetShellsActive(false);
            return;
        }

        var health = _body.GetHealth();
        // A loss of more than 0.1 health, an attack or a stagger each reveals the predator for 2.4
        // seconds. For example, a hit at time 10 blocks the veil until 12.4.
        if (health < _lastHealth - 0.1f || _body.InAttack() || _body.IsStaggering())
        {
            _uncloakUntil = Time.time + 2.4f;
        }
        _lastHealth = health;

        if (Time.time >= _nextZdoRead)
        {
            _nextZdoRead = Time.time + 0.05f;
            ReadZdoState();
            // Touki counts only when the vital exists and is above zero; a failed lookup counts as
            // no touki.
            _hasTouki = NpcVitals.TryGet(_body, NpcVitalKind.Touki, out var currentTouki, out _) && currentTouki > 0f;
        }

        var local = Player.m_localPlayer;
        // The aura needs a local player who is hostile to this body, and either the level and
        // mini-boss rule allows the coating or presence vision lets that player perceive it.
        var visibleStatusTarget = local != null
            && BaseAI.IsEnemy(local, _body)
            && (MonsterIntelligenceRules.ShowsToukiCoating(_body.GetLevel(), MiniBoss.Of(_body) != null)
                || PRIRONOR.Foundation.Public.Presentation.PresenceVision.CanPerceive(local, _body));
        // With no touki and no visible status there is nothing to draw, so everything is switched
        // off.
        if (!_hasTouki && !visibleStatusTarget)
        {
            SetCamouflage(false);
            SetShellsActive(false);
            return;
        }

        // The veil needs touki and passing hunting conditions. If the veil material or the shells
        // are missing, control falls through to the aura path below.
        if (_hasTouki && ShouldPredatorCamouflage())
        {
            var veil = GetSharedVeilMaterial();
            if (veil != null)
            {
                EnsureShells(veil);
                if (_shells.Count > 0)
                {
                    SetCamouflage(true);
                    // The block is cleared first because it may still hold aura properties from an
                    // earlier frame. The values repeat the defaults baked into the shared veil
                    // material.
                    _block.Clear();
                    _block.SetFloat(VeilStrengthId, 0.065f);
                    _block.SetFloat(VeilRippleId, 0.022f);
                    _block.SetFloat(VeilEdgeId, 0.68f);
                    _block.SetFloat(VeilAlphaId, 0.95f);
                    ApplyShellsBlock();
                    return;
                }
            }
        }

        // Leaving camouflage here restores the source renderers before any aura is drawn over
        // them.
        SetCamouflage(false);

        // A body with touki that fails the veil check shows nothing unless the player can see its
        // status.
        if (!visibleStatusTarget)
        {
            SetShellsActive(false);
            return;
        }

        if (!EvaluateVisualState(out var colorLow, out var colorHigh, out var intensity, out var thickness,
                out var edgePower, out var fill, out var tongue, out var haze, out var core, out var flameSpeed))
        {
            SetShellsActive(false);
            return;
        }

        // A missing aura material returns without switching shells off, so the shells keep
        // whatever they last showed.
        var mat = GetSharedAuraMaterial();
        if (mat == null)
        {
            return;
        }

        EnsureShells(mat);

        if (_shells.Count == 0)
        {
            return;
        }

        // All ten aura properties are written on every run, so no value carries over from a
        // previous state.
        _block.Clear();
        _block.SetColor(ColorLowId, colorLow);
        _block.SetColor(ColorHighId, colorHigh);
        _block.SetFloat(IntensityId, intensity);
        _block.SetFloat(ThicknessId, thickness);
        _block.SetFloat(EdgePowerId, edgePower);
        _block.SetFloat(FillId, fill);
        _block.SetFloat(TongueId, tongue);
        _block.SetFloat(HazeId, haze);
        _block.SetFloat(CoreId, core);
        _block.SetFloat(FlameSpeedId, flameSpeed);

        ApplyShellsBlock();
    }

    /// <summary>
    /// Squared distance avoids a square root. Within 20 units the check runs every frame, within 40
    /// every second frame, otherwise every fourth. With _idlePhase 1 and interval 4, (frame + 1)
    /// &amp; 3 is zero on frames 3, 7, 11 and so on.
    /// </summary>
    private bool IdleCheckDue()
    {
        var local = Player.m_localPlayer;
        if (local == null)
        {
            // With no local player the check always runs, so Update can switch shells off
            // promptly.
            return true;
        }

        var distanceSquared = (local.transform.position - transform.position).sqrMagnitude;
        var interval = distanceSquared < 400f ? 1 : distanceSquared < 1600f ? 2 : 4;
        return interval == 1 || ((Time.frameCount + _idlePhase) & (interval - 1)) == 0;
    }

    /// <summary>
    /// Pushes the current block to each shell and lets a shell draw only while its source renderer
    /// is enabled and active in the hierarchy, so hidden body parts do not get a coating.
    /// </summary>
    private void ApplyShellsBlock()
    {
        for (var i = 0; i < _shells.Count; i++)
        {
            var shell = _shells[i];
            // A shell with no matching source index is treated as having a disabled source.
            var source = i < _sources.Count ? _sources[i] : null;
            if (shell == null)
            {
                continue;
            }

            var enabled = source != null && source.enabled && source.gameObject.activeInHierarchy;
            if (shell.enabled != enabled)
            {
                shell.enabled = enabled;
            }

            if (enabled)
            {
                shell.SetPropertyBlock(_block);
            }
        }

        // Marks shells as in use, which makes Update run every frame instead of on the idle
        // schedule.
        _shellsEnabled = true;
    }

    /// <summary>A predator hunts unseen behind a refracting veil over its own render. Damage, attacks,
    /// powers, defensive states and recent actions reveal it.</summary>
    private bool ShouldPredatorCamouflage()
    {
        // Only untamed, non-boss predators with a tactics binding can hide.
        if (_binding == null || !_binding.IsPredator || _body.IsTamed() || _body.IsBoss())
        {
            return false;
        }

        // A recent reveal, an attack, a stagger or being off the ground each keeps the body
        // visible.
        if (Time.time < _uncloakUntil || _body.InAttack() || _body.IsStaggering() || !_body.IsOnGround())
        {
            return false;
        }

        // Any non-zero ZDO timestamp or active defensive flag read in ReadZdoState reveals the
        // body, whatever its age.
        if (_powerStarted > 0 || _chargeStarted > 0 || _shamanStarted > 0 || _guardStarted > 0 || _barkActive || _rootsActive)
        {
            return false;
        }

        if (_binding.BoostActive)
        {
            return false;
        }

        // Any action within the last 2.2 seconds keeps the body visible.
        if (Time.time - _binding.LastActionAt < 2.2f)
        {
            return false;
        }

        var target = _binding.CurrentTarget();
        // With no tactics target, an alerted AI that is hunting a living local player uses that
        // player as its target.
        if (target == null && _ai != null && _ai.IsAlerted() && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead())
        {
            target = Player.m_localPlayer;
        }

        if (target == null)
        {
            return false;
        }

        // Only horizontal distance counts, so a height difference does not affect the decision
        // passed to TacticsRules.
        var distance = Utils.DistanceXZ(transform.position, target.transform.position);
        return TacticsRules.ShouldCamouflage(true, true, false, false, distance,
            Time.time - _binding.LastActionAt);
    }

    /// <summary>
    /// Does nothing unless the state changes, so repeated calls never overwrite the saved culling
    /// mode or the snapshot.
    /// </summary>
    private void SetCamouflage(bool active)
    {
        if (_camouflaged == active)
        {
            return;
        }

        _camouflaged = active;

        if (active)
        {
            if (_animator == null)
            {
                // The animator is looked up lazily, and only the first time camouflage turns on.
                _animator = GetComponentInChildren<Animator>();
            }

            // Rendering is forced off on the sources while the veil shells share their bones, so
            // the animator must keep animating even though its own renderers no longer draw.
            if (_animator != null && !_cullingOverridden)
            {
                _originalCulling = _animator.cullingMode;
                _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _cullingOverridden = true;
            }

            for (var i = 0; i < _sources.Count; i++)
            {
                if (_sources[i] != null)
                {
                    // Hides the body's own render so that only the refracting shell shows.
                    _sources[i].forceRenderingOff = true;
                }
            }
        }
        else
        {
            if (_animator != null && _cullingOverridden)
            {
                _animator.cullingMode = _originalCulling;
                _cullingOverridden = false;
            }

            for (var i = 0; i < _sources.Count; i++)
            {
                if (_sources[i] != null)
                {
                    // Restores each source's recorded forceRenderingOff rather than false, so a
                    // renderer that was already hidden stays hidden. With no snapshot entry it
                    // defaults to visible.
                    _sources[i].forceRenderingOff = i < _wasForcedOff.Count && _wasForcedOff[i];
                }
            }
        }
    }

    /// <summary>
    /// Copies the material the first time it is needed, so setting values on the shared instance
    /// does not change the source asset.
    /// </summary>
    private static Material GetSharedAuraMaterial()
    {
        if (_auraLoaded)
        {
            return _sharedAuraMaterial;
        }

        _auraLoaded = true;
        var source = Visuals.Materials.Material("MT_AuraMantle", "mt_ghost");
        if (source != null)
        {
            _sharedAuraMaterial = new Material(source) { name = "MT_MonsterAuraShared" };
        }

        return _sharedAuraMaterial;
    }

    private static Material GetSharedVeilMaterial()
    {
        if (_veilLoaded)
        {
            return _sharedVeilMaterial;
        }

        _veilLoaded = true;
        // Reuses a bundle named "mt_veil" if it is already loaded, since Unity refuses to load the
        // same bundle a second time.
        foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
        {
            if (bundle != null && bundle.name == "mt_veil")
            {
                _veilBundle = bundle;
                break;
            }
        }

        if (_veilBundle == null)
        {
            // Otherwise reads the embedded resource in full into memory and loads the bundle from
            // those bytes.
            using var stream = ModuleResources.Open(typeof(MonsterBodyShaderView).Assembly, "mt_veil");
            if (stream != null)
            {
                using var memory = new System.IO.MemoryStream();
                stream.CopyTo(memory);
                _veilBundle = AssetBundle.LoadFromMemory(memory.ToArray());
            }
        }

        var source = _veilBundle != null ? _veilBundle.LoadAsset<Material>("MT_VeilRefract") : null;
        // The veil is kept only if its shader is supported on this device; otherwise it stays null
        // and Update falls back to the aura.
        if (source != null && source.shader != null && source.shader.isSupported)
        {
            _sharedVeilMaterial = new Material(source) { name = "MT_MonsterPredatorVeil" };
            _sharedVeilMaterial.SetFloat(VeilStrengthId, 0.065f);
            _sharedVeilMaterial.SetFloat(VeilRippleId, 0.022f);
            _sharedVeilMaterial.SetFloat(VeilEdgeId, 0.68f);
            _sharedVeilMaterial.SetFloat(VeilAlphaId, 0.95f);
        }

        return _sharedVeilMaterial;
    }

    /// <summary>Preloads and caches the shared body materials; bodies still build their shells lazily.</summary>
    internal static void PreloadResources()
    {
        // Matches Ensure: without a graphics device nothing is loaded.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }

        GetSharedAuraMaterial();
        GetSharedVeilMaterial();
    }

    /// <summary>Release the cached material singletons so the next load builds them afresh.</summary>
    internal static void ReleaseResources()
    {
        // Destroys only the copied materials. Clearing the flags makes the next Get call load
        // again, and any live shells keep referencing the destroyed instances until they rebuild.
        if (_sharedAuraMaterial != null)
        {
            Destroy(_sharedAuraMaterial);
        }

        if (_sharedVeilMaterial != null)
        {
            Destroy(_sharedVeilMaterial);
        }

        _sharedAuraMaterial = null;
        _sharedVeilMaterial = null;
        _veilBundle = null;
        _auraLoaded = false;
        _veilLoaded = false;
    }

    private void EnsureShells(Material mat)
    {
        // Between rescans only the material is swapped, so switching from veil to aura within two
        // seconds costs no hierarchy walk.
        if (_shellsBuilt && Time.time < _nextScanTime)
        {
            if (_activeShellMaterial != mat)
            {
                AssignShellMaterial(mat);
            }

            return;
        }

        _nextScanTime = Time.time + 2f;
        _shellsBuilt = true;

        // Includes inactive children, and fills _sources in place, replacing its previous
        // contents.
        _body.GetComponentsInChildren(true, _sources);

        // Walks backwards so RemoveAt does not skip entries. Shells are removed by name and
        // mesh-less renderers are dropped.
        for (var k = _sources.Count - 1; k >= 0; k--)
        {
            var src = _sources[k];
            if (src == null || src.sharedMesh == null || src.name == ShellName)
            {
                _sources.RemoveAt(k);
            }
        }

        // The existing shells are reused only if the count matches and none was destroyed; any
        // other change rebuilds them all.
        if (_shells.Count == _sources.Count)
        {
            var valid = true;
            for (var k = 0; k < _shells.Count; k++)
            {
                if (_shells[k] == null)
                {
                    valid = false;
                    break;
                }
            }

            if (valid)
            {
                if (_activeShellMaterial != mat)
                {
                    AssignShellMaterial(mat);
                }

                return;
            }
        }

        // Keeps the freshly scanned sources. Because DestroyShells first leaves camouflage, the
        // old snapshot restores the sources before it is cleared and taken again below.
        DestroyShells(true);
        _shellsBuilt = true;
        _activeShellMaterial = mat;

        for (var i = 0; i < _sources.Count; i++)
        {
            var src = _sources[i];
            // Snapshot taken before any camouflage changes this renderer, so SetCamouflage(false)
            // can put it back.
            _wasForcedOff.Add(src.forceRenderingOff);

            // The shell sits beside the source under the same parent, with the same layer and
            // local transform, so it renders under the same cameras and lines up with the body.
            var shellObject = new GameObject(ShellName) { layer = src.gameObject.layer };
            shellObject.transform.SetParent(src.transform.parent, false);
            shellObject.transform.localPosition = src.transform.localPosition;
            shellObject.transform.localRotation = src.transform.localRotation;
            shellObject.transform.localScale = src.transform.localScale;

            var shell = shellObject.AddComponent<SkinnedMeshRenderer>();
            shell.sharedMesh = src.sharedMesh;
            // Shares bones with the source, so the body's animation deforms the shell without any
            // extra skinning setup.
            shell.bones = src.bones;
            shell.rootBone = src.rootBone;
            var shellBounds = src.localBounds;
            // Expand grows the total size by 0.35, so 0.175 on each side, which keeps the thicker
            // shell from being culled at the edge of the original bounds.
            shellBounds.Expand(0.35f);
            shell.localBounds = shellBounds;
            shell.updateWhenOffscreen = src.updateWhenOffscreen;
            shell.shadowCastingMode = ShadowCastingMode.Off;
            shell.receiveShadows = false;
            // One material slot per submesh, with at least one slot even if the mesh reports zero
            // submeshes.
            var count = Mathf.Max(1, src.sharedMesh.subMeshCount);
            var mats = new Material[count];
            for (var m = 0; m < count; m++)
            {
                mats[m] = mat;
            }

            shell.sharedMaterials = mats;
            // Starts disabled; ApplyShellsBlock turns it on only while its source is visible.
            shell.enabled = false;

            _shells.Add(shell);
        }
    }

    /// <summary>Swaps the material on already-created shells without rescanning or changing their enablement.</summary>
    private void AssignShellMaterial(Material mat)
    {
        _activeShellMaterial = mat;
        for (var index = 0; index < _shells.Count; index++)
        {
            var shell = _shells[index];
            // Destroyed shells or shells without a mesh are skipped, not rebuilt; the next rescan
            // in EnsureShells handles them.
            if (shell == null || shell.sharedMesh == null)
            {
                continue;
            }

            var count = Mathf.Max(1, shell.sharedMesh.subMeshCount);
            var materials = new Material[count];
            for (var material = 0; material < count; material++)
            {
                materials[material] = mat;
            }

            shell.sharedMaterials = materials;
        }
    }

    private void SetShellsActive(bool active)
    {
        // Returns early when shells are already off, so the idle path does not loop over the list
        // every time.
        if (!_shellsEnabled && !active)
        {
            return;
        }
        _shellsEnabled = active;
        for (var i = 0; i < _shells.Count; i++)
        {
            if (_shells[i] != null && _shells[i].enabled != active)
            {
                _shells[i].enabled = active;
            }
        }
    }

    private void DestroyShells(bool preserveSources = false)
    {
        // Leaves camouflage before the shells go, so the body's own renderers are never left
        // forced off.
        SetCamouflage(false);

        for (var i = 0; i < _shells.Count; i++)
        {
            if (_shells[i] != null)
            {
                Destroy(_shells[i].gameObject);
            }
        }

        _shells.Clear();
        // A rebuild passes true because _sources already holds the new scan.
        if (!preserveSources)
        {
            _sources.Clear();
        }

        _wasForcedOff.Clear();
        _activeShellMaterial = null;
        _shellsBuilt = false;
        _shellsEnabled = false;
    }

    /// <summary>
    /// Refreshes the cached visual state from the networked object; with no ZDO the previous values
    /// stay.
    /// </summary>
    private void ReadZdoState()
    {
        var zdo = _view.GetZDO();
        if (zdo == null)
        {
            return;
        }

        // Timestamps are compared against this clock in ticks, the same unit EvaluateVisualState
        // converts with TimeSpan.FromTicks.
        var now = MiniBossPowerMotor.Clock;

        _powerStarted = zdo.GetLong("PRIRONOR.Monsters.PowerStarted", 0L);
        _chargeStarted = zdo.GetLong("PRIRONOR.Monsters.BeastChargeStarted", 0L);
        _shamanStarted = zdo.GetLong("PRIRONOR.Monsters.ShamanStarted", 0L);
        _shamanKind = (ShamanPower)zdo.GetInt("PRIRONOR.Monsters.ShamanPower", 0);
        _guardStarted = zdo.GetLong("PRIRONOR.Monsters.GuardReady", 0L);

        var barkEnd = zdo.GetLong("PRIRONOR.Monsters.BarkEnd", 0L);
        // Bark counts only while its end time is still ahead and some bark amount is left.
        _barkActive = barkEnd > now && zdo.GetFloat("PRIRONOR.Monsters.BarkLeft", 0f) > 0f;

        var rootEnd = zdo.GetLong("PRIRONOR.Monsters.RootEnd", 0L);
        _rootsActive = rootEnd > now;
    }

    /// <summary>
    /// Fills the aura parameters from the first state that applies, in order: power telegraph,
    /// charge, shaman warning, guard pulse, bark, roots, ability boost, then star tone. Returns
    /// false only for player bodies, which makes Update switch shells off.
    /// </summary>
    private bool EvaluateVisualState(out Color colorLow, out Color colorHigh, out float intensity,
        out float thickness, out float edgePower, out float fill, out float tongue, out float haze,
        out float core, out float flameSpeed)
    {
        // Defaults are assigned first so every out value is set even on the false return.
        colorLow = new Color(0.85f, 0.25f, 0.05f, 1f);
        colorHigh = new Color(1f, 0.82f, 0.35f, 1f);
        intensity = 0f;
        thickness = 0.018f;
        edgePower = 2.4f;
        fill = 0.08f;
        tongue = 0.04f;
        haze = 0.006f;
        core = 0.35f;
        flameSpeed = 2f;

        var now = MiniBossPowerMotor.Clock;

        // 1) Signature power telegraph (windup + brief recovery pulse)
        if (_binding != null && _binding.PowerProfile != null && _powerStarted > 0)
        {
            var profile = _binding.PowerProfile;
            // A negative or overdue elapsed time falls through to the next state. For example,
            // with Windup 1 and Recovery 0.5, an elapsed time of 1.6 shows no telegraph.
            var elapsed = (float)TimeSpan.FromTicks(now - _powerStarted).TotalSeconds;
            var total = profile.Windup + profile.Recovery;
            if (elapsed >= 0f && elapsed < total)
            {
                var inRecovery = elapsed >= profile.Windup;
                // t rises from 0 to 1 over the windup and falls back over the recovery. At elapsed
                // 1.25 in the example above, t is 1 - 0.25/0.5 = 0.5.
                var t = inRecovery
                    ? 1f - Mathf.Clamp01((elapsed - profile.Windup) / profile.Recovery)
                    : Mathf.Clamp01(elapsed / profile.Windup);
                // Flickers between 0.6 and 1.1 during the windup and holds 1.25 in recovery. At t
                // 0.5 in recovery, intensity is 2.35 x 1.25 = 2.9375.
                var pulse = inRecovery ? 1.25f : 0.85f + 0.25f * Mathf.Sin(elapsed * 18f);

                ApplyPowerPalette(profile.Kind, out colorLow, out colorHigh);
                intensity = Mathf.Lerp(1.35f, 3.35f, t) * pulse;
                thickness = Mathf.Lerp(0.020f, 0.038f, t);
                edgePower = Mathf.Lerp(2.1f, 1.35f, t);
                fill = Mathf.Lerp(0.14f, 0.42f, t);
                tongue = Mathf.Lerp(0.06f, 0.16f, t);
                haze = Mathf.Lerp(0.008f, 0.020f, t);
                core = Mathf.Lerp(0.40f, 0.90f, t);
                flameSpeed = 3.2f;
                return true;
            }
        }

        // The charge glow lasts 2.15 seconds and ramps over the first 0.8. At elapsed 0.4, t is
        // 0.5 and intensity is 2.2, held at 3.0 from 0.8 onward.
        if (_chargeStarted > 0)
        {
            var elapsed = (float)TimeSpan.FromTicks(now - _chargeStarted).TotalSeconds;
            const float duration = 2.15f;
            if (elapsed >= 0f && elapsed < duration)
            {
                var t = Mathf.Clamp01(elapsed / 0.8f);
                colorLow = new Color(0.92f, 0.14f, 0.02f, 1f);
                colorHigh = new Color(1f, 0.72f, 0.22f, 1f);
                intensity = Mathf.Lerp(1.4f, 3.0f, t);
                thickness = 0.028f;
                edgePower = 1.75f;
                fill = 0.24f;
                tongue = 0.12f;
                haze = 0.014f;
                core = 0.70f;
                flameSpeed = 3.5f;
                return true;
            }
        }

        if (_shamanStarted > 0 && _shamanKind != ShamanPower.None)
        {
            var warning = ShamanPowerRules.Warning(_shamanKind);
            var elapsed = (float)TimeSpan.FromTicks(now - _shamanStarted).TotalSeconds;

            // The glow covers the warning time plus a 0.35 second tail at full strength. The
            // divisor is kept at 0.1 or more, so a zero warning does not divide by zero.
            if (elapsed >= 0f && elapsed < warning + 0.35f)
            {
                var t = Mathf.Clamp01(elapsed / Mathf.Max(0.1f, warning));
                colorLow = new Color(0.14f, 0.62f, 0.18f, 1f);
                colorHigh = new Color(0.75f, 1f, 0.38f, 1f);
                intensity = Mathf.Lerp(1.3f, 2.8f, t);
                thickness = 0.026f;
                edgePower = 1.85f;
                fill = 0.22f;
                tongue = 0.10f;
                haze = 0.010f;
                core = 0.65f;
                flameSpeed = 2.8f;
                return true;
            }
        }

        // 2) Warden's Guard readiness pulse.
        if (_guardStarted > 0)
        {
            // The guard pulse lasts one second at fixed values.
            var elapsed = (float)TimeSpan.FromTicks(now - _guardStarted).TotalSeconds;
            if (elapsed >= 0f && elapsed < 1f)
            {
                colorLow = new Color(0.78f, 0.46f, 0.10f, 1f);
                colorHigh = new Color(1f, 0.92f, 0.52f, 1f);
                intensity = 1.95f;
                thickness = 0.026f;
                edgePower = 1.9f;
                fill = 0.25f;
                tongue = 0.05f;
                haze = 0.008f;
                core = 0.75f;
                flameSpeed = 1.6f;
                return true;
            }
        }

        // 3) Defensive states
        if (_barkActive)
        {
            colorLow = new Color(0.24f, 0.45f, 0.12f, 1f);
            colorHigh = new Color(0.62f, 0.88f, 0.28f, 1f);
            intensity = 1.45f;
            thickness = 0.025f;
            edgePower = 2.0f;
            fill = 0.32f;
            tongue = 0.025f;
            haze = 0.004f;
            core = 0.40f;
            flameSpeed = 0.75f;
            return true;
        }

        if (_rootsActive)
        {
            colorLow = new Color(0.38f, 0.24f, 0.08f, 1f);
            colorHigh = new Color(0.55f, 0.78f, 0.20f, 1f);
            intensity = 1.35f;
            thickness = 0.022f;
            edgePower = 2.1f;
            fill = 0.26f;
            tongue = 0.03f;
            haze = 0.003f;
            core = 0.35f;
            flameSpeed = 0.6f;
            return true;
        }

        // 4) Self-cast ability status (warrior/beast/hunter/caster).
        if (_binding != null && _binding.BoostActive)
        {
            var ability = _binding.Ability;

            if (ability == SpeciesAbility.Harden)
            {
                colorLow = new Color(0.32f, 0.36f, 0.42f, 1f);
                colorHigh = new Color(0.75f, 0.82f, 0.92f, 1f);
                intensity = 1.55f;
                thickness = 0.028f;
                edgePower = 1.9f;
                fill = 0.36f;
                tongue = 0.02f;
                haze = 0.004f;
                core = 0.55f;
                flameSpeed = 0.5f;
                return true;
            }

            if (ability == SpeciesAbility.Venom)
            {
                colorLow = new Color(0.25f, 0.65f, 0.05f, 1f);
                colorHigh = new Color(0.78f, 1f, 0.22f, 1f);
                intensity = 1.6f;
                thickness = 0.022f;
                edgePower = 2.0f;
                fill = 0.18f;
                tongue = 0.07f;
                haze = 0.008f;
                core = 0.50f;
                flameSpeed = 2.4f;
                return true;
            }

            colorLow = new Color(0.88f, 0.14f, 0.04f, 1f);
            colorHigh = new Color(1f, 0.65f, 0.20f, 1f);
            intensity = 1.75f;
            thickness = 0.025f;
            edgePower = 2.0f;
            fill = 0.16f;
            tongue = 0.08f;
            haze = 0.010f;
            core = 0.55f;
            flameSpeed = 2.8f;
            return true;
        }

        // 5) Star tone, heightened by fury
        if (_body.IsPlayer())
        {
            return false;
        }

        var mini = MiniBoss.Of(_body);
        var stars = MiniBossRules.StarsForLevel(_body.GetLevel());
        // A mini-boss shows at least its rank plus one; other bodies show at least one star.
        var displayStars = mini != null ? Mathf.Max(stars, mini.Rank + 1) : Mathf.Max(1, stars);
        var fury = mini != null && MiniBossRules.Fury(_body.GetHealth(), _body.GetMaxHealth());

        ApplyStarPalette(displayStars, fury, out colorLow, out colorHigh);

        // tier is 0 at two stars or fewer and reaches 1 at five. At three stars tier is 1/3 and
        // intensity is 0.75 + 1.2/3 = 1.15, or 1.5525 with fury.
        var tier = Mathf.Clamp01((displayStars - 2) / 3f);

        // Bodies below two stars get a flat, faint 0.55 intensity, still scaled by fury.
        intensity = (displayStars < 2 ? 0.55f : Mathf.Lerp(0.75f, 1.95f, tier)) * (fury ? 1.35f : 1f);
        thickness = Mathf.Lerp(0.014f, 0.032f, tier);
        edgePower = Mathf.Lerp(2.6f, 1.85f, tier);
        fill = Mathf.Lerp(0.05f, 0.16f, tier) + (fury ? 0.06f : 0f);
        tongue = Mathf.Lerp(0.03f, 0.11f, tier) * (fury ? 1.25f : 1f);
        haze = Mathf.Lerp(0.004f, 0.014f, tier);
        core = Mathf.Lerp(0.28f, 0.62f, tier);
        flameSpeed = fury ? 3.2f : Mathf.Lerp(1.6f, 2.5f, tier);

        return true;
    }

    /// <summary>
    /// Cleave, Roots and Venom have their own palettes; any other power kind gets the orange
    /// default.
    /// </summary>
    private static void ApplyPowerPalette(MiniBossPower kind, out Color low, out Color high)
    {
        switch (kind)
        {
            case MiniBossPower.Cleave:
                low = new Color(0.18f, 0.52f, 0.98f, 1f);
                high = new Color(0.86f, 0.96f, 1f, 1f);
                break;
            case MiniBossPower.Roots:
                low = new Color(0.16f, 0.62f, 0.18f, 1f);
                high = new Color(0.76f, 1f, 0.38f, 1f);
                break;
            case MiniBossPower.Venom:
                low = new Color(0.32f, 0.72f, 0.06f, 1f);
                high = new Color(0.84f, 1f, 0.24f, 1f);
                break;
            default:
                low = new Color(0.95f, 0.30f, 0.04f, 1f);
                high = new Color(1.0f, 0.84f, 0.32f, 1f);
                break;
        }
    }

    /// <summary>Pick inner / outer flame tones from stars and fury.</summary>
    private static void ApplyStarPalette(int stars, bool fury, out Color low, out Color high)
    {
        // Fury overrides the star colours for every star count.
        if (fury)
        {
            low = new Color(0.92f, 0.12f, 0.03f, 1f);
            high = new Color(1f, 0.76f, 0.28f, 1f);
            return;
        }

        switch (stars)
        {
            case 1:
                low = new Color(0.22f, 0.62f, 0.42f, 1f);
                high = new Color(0.78f, 1f, 0.86f, 1f);
                break;
            case 2:
                low = new Color(0.18f, 0.48f, 0.88f, 1f);
                high = new Color(0.58f, 0.85f, 1f, 1f);
                break;
            case 3:
                low = new Color(0.52f, 0.18f, 0.86f, 1f);
                high = new Color(0.88f, 0.58f, 1f, 1f);
                break;
            case 4:
                low = new Color(0.88f, 0.22f, 0.08f, 1f);
                high = new Color(1f, 0.72f, 0.25f, 1f);
                break;
            // Five stars, and any count outside one to four, use the gold palette.
            default:
                low = new Color(0.95f, 0.38f, 0.05f, 1f);
                high = new Color(1f, 0.94f, 0.55f, 1f);
                break;
        }
    }
}
