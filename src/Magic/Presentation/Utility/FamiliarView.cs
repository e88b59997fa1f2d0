/*
 * Client-side look of a familiar creature whose own renderers are hidden. Start chooses the form
 * by object name. The raven gets a collider-free primitive model with two flapping wings, and it
 * plays a call on spawn and again once when its ZDO carries the returning flag. Any other familiar
 * gets a HealingWispView instead. Heal writes a target and bumps a pulse counter on the familiar's
 * ZDO. LateUpdate polls that counter and draws a short ribbon to the healed character.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Execution.Vfx;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation.Utility;

internal sealed class FamiliarView : MonoBehaviour
{
    /// <summary>
    /// ZDO keys shared between Heal, which writes them, and LateUpdate, which reads them on every
    /// client.
    /// </summary>
    internal const string HealTargetKey = "MT_Magic_FairyHealTarget_v1";
    internal const string HealPulseKey = "MT_Magic_FairyHealPulse_v1";

    /// <summary>
    /// Wing transforms rotated in LateUpdate; _left stays null when no model was built.
    /// </summary>
    private Transform _left;
    private Transform _right;
    /// <summary>
    /// Per-instance materials and mesh, released in OnDestroy.
    /// </summary>
    private Material _bodyMaterial;
    private Material _wingMaterial;
    private Material _accentMaterial;
    private Mesh _wingMesh;
    private bool _raven;

    private ZNetView _view;
    private Character _healing;
    private LineRenderer _ribbon;
    /// <summary>
    /// Last pulse value seen; a different value from the ZDO means a new heal.
    /// </summary>
    private int _pulse;
    /// <summary>
    /// Next time the ZDO may be polled, and seconds left to show the ribbon.
    /// </summary>
    private float _nextRead;
    private float _ribbonTime;

    private AudioSource _voice;
    /// <summary>
    /// Keeps the return call to a single play per familiar.
    /// </summary>
    private bool _returnCalled;

    /// <summary>
    /// Only the owner of the familiar's ZNetView writes. Incrementing the pulse instead of setting
    /// a flag lets readers detect a repeat heal on the same target, e.g. a pulse going from 3 to 4.
    /// </summary>
    internal static void Heal(Character fairy, Character target)
    {
        var view = fairy != null ? fairy.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid() || !view.IsOwner() || target == null) return;
        view.GetZDO().Set(HealTargetKey, target.GetZDOID());
        view.GetZDO().Set(HealPulseKey, view.GetZDO().GetInt(HealPulseKey, 0) + 1);
    }

    private void Start()
    {
        if (ElementalVfxRpc.Headless) { enabled = false; return; }
        // Ordinal prefix match on the object name; any other name is treated as the healing
        // familiar.
        _raven = name.StartsWith("MT_Magic_ScoutRaven", System.StringComparison.Ordinal);
        _view = GetComponent<ZNetView>();
        // The voice is created only when the clip is loaded; it plays once now and may replay in
        // LateUpdate.
        if (_raven && FamiliarPrefabs.RavenCall != null)
        {
            _voice = gameObject.AddComponent<AudioSource>();
            _voice.clip = FamiliarPrefabs.RavenCall;
            // Fully 3D sound at 40% volume that fades linearly between 2 and 25 metres.
            _voice.spatialBlend = 1f;
            _voice.volume = 0.4f;
            _voice.rolloffMode = AudioRolloffMode.Linear;
            _voice.minDistance = 2f;
            _voice.maxDistance = 25f;
            _voice.loop = false;
            _voice.Play();
        }
        // O monstro é a vida e a IA. Oculta apenas seus renderizadores e envolve uma réplica mágica sem collider.
        foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        // The healing familiar ends here with a wisp; everything below builds the raven model.
        if (!_raven)
        {
            HealingWispView.Create(transform);
            return;
        }
        var body = _raven ? new Color(0.11f, 0.10f, 0.13f) : new Color(0.28f, 0.42f, 0.22f);
        var spectral = _raven ? new Color(0.17f, 0.15f, 0.19f) : new Color(0.54f, 0.83f, 0.66f);
        _bodyMaterial = Solid(body);
        _wingMaterial = Solid(spectral);
        _accentMaterial = Solid(new Color(0.78f, 0.54f, 0.19f));
        // The model is a child of the creature, so it follows the creature's movement and
        // rotation.
        var model = new GameObject("FamiliarModel");
        model.transform.SetParent(transform, false);
        Part(model.transform, PrimitiveType.Sphere, Vector3.zero,
            _raven ? new Vector3(0.30f, 0.28f, 0.65f) : new Vector3(0.18f, 0.35f, 0.16f), _bodyMaterial);
        Part(model.transform, PrimitiveType.Sphere, _raven ? new Vector3(0f, 0.12f, 0.28f) : new Vector3(0f, 0.25f, 0f),
            Vector3.one * (_raven ? 0.24f : 0.15f), _bodyMaterial);
        if (_raven)
        {
            // Beak capsule forward, two small eye spheres on either side, and a flat tail capsule
            // behind the body.
            Part(model.transform, PrimitiveType.Capsule, new Vector3(0f, 0.11f, 0.43f), new Vector3(0.08f, 0.08f, 0.23f), _accentMaterial);
            Part(model.transform, PrimitiveType.Sphere, new Vector3(0.11f, 0.16f, 0.30f), Vector3.one * 0.04f, _accentMaterial);
            Part(model.transform, PrimitiveType.Sphere, new Vector3(-0.11f, 0.16f, 0.30f), Vector3.one * 0.04f, _accentMaterial);
            Part(model.transform, PrimitiveType.Capsule, new Vector3(0f, -0.03f, -0.40f), new Vector3(0.24f, 0.05f, 0.35f), _bodyMaterial);
        }
        else
        {
            Part(model.transform, PrimitiveType.Capsule, new Vector3(0f, 0.04f, 0.14f), new Vector3(0.23f, 0.055f, 0.055f), _accentMaterial);
            Part(model.transform, PrimitiveType.Capsule, new Vector3(0f, 0.04f, 0.14f), new Vector3(0.055f, 0.23f, 0.055f), _accentMaterial);
            Part(model.transform, PrimitiveType.Capsule, new Vector3(-0.11f, 0.08f, 0.02f), new Vector3(0.07f, 0.22f, 0.07f), _bodyMaterial);
            Part(model.transform, PrimitiveType.Capsule, new Vector3(0.11f, 0.08f, 0.02f), new Vector3(0.07f, 0.22f, 0.07f), _bodyMaterial);
        }
        // Wing fan: five vertices spreading from the origin at the shoulder.
        _wingMesh = new Mesh { name = "MT_FamiliarWing" };
        _wingMesh.vertices = new[]
        {
            Vector3.zero, new Vector3(0.50f, 0.06f, 0.25f), new Vector3(0.85f, 0f, -0.12f),
            new Vector3(0.60f, 0f, -0.18f), new Vector3(0.35f, 0f, -0.32f)
        };
        // Three triangles, then the same three with reversed winding, so the wing is visible from
        // both sides.
        _wingMesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 2, 1, 0, 3, 2, 0, 4, 3, 0 };
        _wingMesh.RecalculateNormals();
        // The right wing reuses the same mesh and is mirrored by a negative x scale in Wing.
        _left = Wing(model.transform, false);
        _right = Wing(model.transform, true);
        if (!_raven)
        {
            // Five world-space points from the familiar to its heal target; hidden until a pulse
            // arrives.
            var go = new GameObject("FairyHealingThread");
            go.transform.SetParent(transform, false);
            _ribbon = go.AddComponent<LineRenderer>();
            _ribbon.positionCount = 5;
            _ribbon.useWorldSpace = true;
            _ribbon.sharedMaterial = MagicMaterials.Particles(false, MagicMaterials.Tex("heal_streak"));
            _ribbon.startWidth = 0.04f;
            _ribbon.endWidth = 0.02f;
            _ribbon.enabled = false;
            var tint = new Color(0.4f, 0.85f, 0.6f, 0.8f);
            _ribbon.startColor = tint;
            _ribbon.endColor = tint;
            _ribbon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ribbon.receiveShadows = false;
        }
    }

    /// <summary>
    /// Uses the Standard shader, falling back to Sprites/Default, and passes the new material
    /// through MagicMaterials.Counted.
    /// </summary>
    private Material Solid(Color tint)
    {
        var shader = MagicMaterials.FindShader("Standard") ?? MagicMaterials.FindShader("Sprites/Default");
        var material = MagicMaterials.Counted(new Material(shader));
        material.color = tint;
        return material;
    }

    private void Part(Transform parent, PrimitiveType type, Vector3 position, Vector3 scale, Material material)
    {
        var part = GameObject.CreatePrimitive(type);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        var collider = part.GetComponent<Collider>();
        // The collider is disabled first because Destroy only takes effect at the end of the
        // frame.
        if (collider != null) { collider.enabled = false; Destroy(collider); }
        part.GetComponent<Renderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Both wings share _wingMesh and _wingMaterial; the healing form stretches them 1.25 along z.
    /// </summary>
    private Transform Wing(Transform parent, bool mirrored)
    {
        var wing = new GameObject("Wing");
        wing.transform.SetParent(parent, false);
        wing.transform.localScale = new Vector3(mirrored ? -1f : 1f, 1f, _raven ? 1f : 1.25f);
        wing.AddComponent<MeshFilter>().sharedMesh = _wingMesh;
        wing.AddComponent<MeshRenderer>().sharedMaterial = _wingMaterial;
        return wing.transform;
    }

    private void LateUpdate()
    {
        if (_left == null) return;
        // Raven wings swing ±42 degrees at 11 rad/s, the other form ±28 degrees at 19 rad/s. The
        // two wings use opposite signs so they flap symmetrically.
        var flap = Mathf.Sin(Time.time * (_raven ? 11f : 19f)) * (_raven ? 42f : 28f);
        _left.localRotation = Quaternion.Euler(0f, 0f, flap);
        _right.localRotation = Quaternion.Euler(0f, 0f, -flap);
        if (_raven)
        {
            // The returning flag is read from the ZDO every frame; _returnCalled stops a repeat
            // after the first play.
            if (!_returnCalled && _voice != null && _view != null && _view.IsValid() && _view.GetZDO().GetBool("MT_Magic_RavenReturning_v1", false))
            {
                _returnCalled = true;
                _voice.Play();
            }
            return;
        }
        if (_ribbon == null) return;
        // Polls the ZDO at most ten times a second.
        if (Time.time >= _nextRead && _view != null && _view.IsValid())
        {
            _nextRead = Time.time + 0.1f;
            var pulse = _view.GetZDO().GetInt(HealPulseKey, 0);
            if (pulse != _pulse)
            {
                _pulse = pulse;
                // If the target is not loaded here, _healing becomes null and the ribbon stays
                // hidden.
                var target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_view.GetZDO().GetZDOID(HealTargetKey)) : null;
                _healing = target != null ? target.GetComponent<Character>() : null;
                _ribbonTime = 0.35f;
            }
        }
        _ribbonTime -= Time.deltaTime;
        _ribbon.enabled = _ribbonTime > 0f && _healing != null;
        if (!_ribbon.enabled) return;
        // t runs 0, 0.25, 0.5, 0.75, 1. The arch adds sin(t·π)·0.2, so the midpoint rises 0.2 m
        // and the ends stay on the two bodies.
        for (var point = 0; point < 5; point++)
        {
            var t = point / 4f;
            var position = Vector3.Lerp(transform.position, _healing.GetCenterPoint(), t);
            position.y += Mathf.Sin(t * Mathf.PI) * 0.2f;
            _ribbon.SetPosition(point, position);
        }
    }

    /// <summary>
    /// Primitive parts are children and go with the GameObject; only the created materials and mesh
    /// need explicit destruction.
    /// </summary>
    private void OnDestroy()
    {
        if (_bodyMaterial != null) Destroy(_bodyMaterial);
        if (_wingMaterial != null) Destroy(_wingMaterial);
        if (_accentMaterial != null) Destroy(_accentMaterial);
        if (_wingMesh != null) Destroy(_wingMesh);
    }
}
