/*
 * Draws a fading ribbon behind a weapon blade during a swing, with particles and sounds that
 * depend on an integer kind. Arm records the actor, weapon and kind and opens a two-second window.
 * Begin must come inside that window with the same weapon still held. It finds the blade's base
 * and tip points and starts sampling. While sampling, LateUpdate pushes the current base and tip
 * into a 32-slot history and rebuilds the ribbon's vertex positions and colors. End stops
 * sampling, after which the ribbon fades and the component disables itself; ClearAll destroys
 * every live instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using PRIRONOR.Weapons.UI;
using PRIRONOR.Visuals;

namespace PRIRONOR.Weapons.Presentation;

internal sealed class AtgeirBladeWake : MonoBehaviour
{
	/// <summary>
	/// Filled in Awake and emptied in OnDestroy, so ClearAll can reach every instance.
	/// </summary>
	private static readonly List<AtgeirBladeWake> Instances = new();
	private const int Samples = 32;
	/// <summary>
	/// Two vertices per sample: even indices sit on the blade base, odd indices on the tip.
	/// </summary>
	private readonly Vector3[] _vertices = new Vector3[Samples * 2];
	private readonly Color[] _colors = new Color[Samples * 2];
	/// <summary>
	/// History arrays with index 0 as the newest sample; LateUpdate shifts older samples toward
	/// higher indices.
	/// </summary>
	private readonly Vector3[] _bases = new Vector3[Samples];
	private readonly Vector3[] _tips = new Vector3[Samples];
	private readonly float[] _times = new float[Samples];
	private readonly Vector2[] _uv = new Vector2[Samples * 2];
	private Mesh _mesh;
	private Material _material;
	private MeshRenderer _renderer;
	private GameObject _root;
	private Humanoid _actor;
	private ItemDrop.ItemData _weapon;
	private Transform _base, _tip, _geometry;
	private Vector3 _localBase, _localTip;
	private float _armedUntil, _started, _ended;
	private int _count;
	private bool _emitting;
	private int _kind, _emissionPulse;
	private ParticleSystem _leaves, _drops, _embers;
	/// <summary>
	/// Harmony field references that read the private base and tip transforms of the game's
	/// MeleeWeaponTrail.
	/// </summary>
	private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> Base = AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_base");
	private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> Tip = AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_tip");

	private void Awake() => Instances.Add(this);
	internal static void ClearAll()
	{
		// Disabling stops LateUpdate at once, because Destroy only takes effect later; Clear then
		// empties the list without waiting for OnDestroy.
		for (var i = Instances.Count - 1; i >= 0; --i)
			if (Instances[i] != null)
			{
				Instances[i].enabled = false;
				UnityEngine.Object.Destroy(Instances[i]);
			}
		Instances.Clear();
	}
	internal void Prepare() { if (_root == null) Build(); }
	internal void Arm(Humanoid actor, int kind)
	{
		if (!SwordPresentationConfig.SlashEffects || Jotunn.Managers.GUIManager.IsHeadless()) return;
		// Kind 3 is treated the same as kind 2 in all later branches.
		_actor = actor; _weapon = actor.GetCurrentWeapon(); _kind = kind == 3 ? 2 : kind;
		// The first Arm builds the mesh; a later Arm hides any ribbon still showing from a
		// previous swing.
		if (_root == null) Build(); else { enabled = false; _renderer.enabled = false; }
		_material.mainTexture = Texture2D.whiteTexture;
		_armedUntil = Time.time + 2f;
	}
	private void Build()
	{
		_root = new GameObject("MT_AtgeirBladeWake"); _mesh = new Mesh { name = "MT_ActualBladeWake" }; _mesh.MarkDynamic();
		var indices = new int[(Samples - 1) * 6];
		// Each strip joins sample s to s+1 with two triangles; strip 0 gives (0,1,2) and (1,3,2).
		// 31 strips need 186 indices.
		for (var strip = 0; strip < Samples - 1; strip++) { var v = strip * 2; var i = strip * 6; indices[i] = v; indices[i + 1] = v + 1; indices[i + 2] = v + 2; indices[i + 3] = v + 1; indices[i + 4] = v + 3; indices[i + 5] = v + 2; }
		// U runs from 0 to 1 along the ribbon's length, and V runs from 0 at the base to 1 at the
		// tip.
		for (var s = 0; s < Samples; s++) { _uv[s * 2] = new Vector2(s / (Samples - 1f), 0f); _uv[s * 2 + 1] = new Vector2(s / (Samples - 1f), 1f); }
		_mesh.vertices = _vertices; _mesh.colors = _colors; _mesh.uv = _uv; _mesh.triangles = indices;
		_root.AddComponent<MeshFilter>().sharedMesh = _mesh;
		_material = SwordVisualResources.Counted(new Material(SwordVisualResources.FindShader("Sprites/Default")));
		_material.mainTexture = Texture2D.whiteTexture;
		_renderer = _root.AddComponent<MeshRenderer>(); _renderer.sharedMaterial = _material; _renderer.shadowCastingMode = ShadowCastingMode.Off; _renderer.receiveShadows = false; _renderer.enabled = false;
		// The particle systems are attached to this component's transform, not to the separate
		// ribbon object.
		_leaves = SwordVisualResources.Particles(transform, new Color(.65f, .82f, .30f), .65f, .16f, 64, .15f);
		_leaves.GetComponent<ParticleSystemRenderer>().sharedMaterial = SwordVisualResources.Leaf;
		_drops = SwordVisualResources.Particles(transform, new Color(.45f, .8f, 1f, .8f), .45f, .1f, 96, .65f);
		_drops.GetComponent<ParticleSystemRenderer>().sharedMaterial = SwordVisualResources.WaterDroplet;
		_embers = SwordVisualResources.Particles(transform, new Color(1f, .4f, .06f), .4f, .12f, 48, -.15f);
		var em = _embers.main; em.loop = true;
		var lm = _leaves.main; lm.loop = true;
		var dm = _drops.main; dm.loop = true; dm.startColor = Color.white; dm.startSize = new(.1f, .18f);
		var ld = _leaves.rotationOverLifetime; ld.enabled = true; ld.z = 4f;
		// The component stays idle until Begin enables it.
		enabled = false;
	}
	internal void Begin()
	{
		if (_actor == null || Time.time > _armedUntil || _actor.GetCurrentWeapon() != _weapon) return;
		var equippedRoot = PreparedWeaponVisual.EquippedWeaponRoot(_actor);
		if (equippedRoot == null) return;
		var geometryRoot = equippedRoot;
		// These are cleared so that transforms from a previously held weapon are not reused.
		_base = _tip = _geometry = null;
		var trail = geometryRoot.GetComponentInChildren<MeleeWeaponTrail>(true);
		if (trail != null) { _base = Base(trail); _tip = Tip(trail); }
		// Without trail transforms, the first mesh's bounds are used instead. For example, size
		// (0.2,1.6,0.1) picks the up axis and a length of 0.8, placing the tip 0.8 above the
		// center.
		if (_base == null || _tip == null)
		{
			var meshFilter = geometryRoot.GetComponentInChildren<MeshFilter>(true);
			if (meshFilter == null || meshFilter.sharedMesh == null) return;
			_geometry = meshFilter.transform;
			var bounds = meshFilter.sharedMesh.bounds;
			var axis = bounds.size.x > bounds.size.y && bounds.size.x > bounds.size.z ? Vector3.right : bounds.size.z > bounds.size.y ? Vector3.forward : Vector3.up;
			var length = Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z));
			_localBase = bounds.center;
			_localTip = bounds.center + axis * length;
		}
		// Clearing _armedUntil means one Arm allows only one Begin.
		_armedUntil = 0f; _count = 0; _started = Time.time; _emitting = true;
		if (_kind != 4) AirWarp.Burst(_actor.GetCenterPoint(), _actor.transform.forward, 3f, .4f, 55f, .75f);
		enabled = true; _renderer.enabled = true;
		if (SwordPresentationConfig.AbilitySounds)
		{
			if (_kind == 2) SwordWaterAudio.Play(_actor.GetCenterPoint());
			else if (_kind < 4) SwordVanillaFx.SpawnFirst(_actor.GetCenterPoint(), null, "sfx_wind_gust", "sfx_atgeir_attack", "sfx_sword_swing");
		}
	}
	/// <summary>
	/// Stays true for 0.2 s after End, as long as the fade is still running.
	/// </summary>
	internal bool IsTracing => _emitting || (Time.time - _ended < .2f && enabled);
	internal void End() { if (_emitting) { _emitting = false; _ended = Time.time; } }
	private void LateUpdate()
	{
		// If any of these conditions holds, the component disables itself, and OnDisable then
		// drops the emitting and armed state.
		if (_actor == null || _actor.IsDead() || _actor.IsTeleporting() || _actor.IsStaggering() || _actor.GetCurrentWeapon() != _weapon || !SwordPresentationConfig.SlashEffects)
		{ enabled = false; return; }
		var time = Time.time;
		// A swing ends on its own after 1.2 s if End is not called.
		if (_emitting && time - _started > 1.2f) End();
		// Once emitting stops, the fade lasts 0.28 s for kind 2 and 0.18 s for the other kinds.
		if (!_emitting && time - _ended >= (_kind == 2 ? .28f : .18f)) { enabled = false; return; }
		if (_emitting)
		{
			if ((_base == null || _tip == null) && _geometry == null) { enabled = false; return; }
			var b = _geometry != null ? _geometry.TransformPoint(_localBase) : _base.position;
			var t = _geometry != null ? _geometry.TransformPoint(_localTip) : _tip.position;
			for (var i = Samples - 1; i > 0; i--) { _bases[i] = _bases[i - 1]; _tips[i] = _tips[i - 1]; _times[i] = _times[i - 1]; }
			// Particles are emitted only on every other sampled frame.
			if ((_emissionPulse++ & 1) == 0)
			{
				// Velocity comes from the tip's movement since the last sample and is capped at 5.
				// The deltaTime floor prevents division by zero, and the first sample uses
				// straight up.
				var vel = _count > 0 ? Vector3.ClampMagnitude((t - _tips[0]) / Mathf.Max(Time.deltaTime, .001f), 5f) : Vector3.up;
				if (_kind == 1 || _kind == 6) SwordVisualResources.Emit(_leaves, t, vel * .3f + Vector3.up * .5f, 1);
				else if (_kind == 2 || _kind == 7) SwordVisualResources.Emit(_drops, t, vel * .5f + Vector3.up, 2);
				else if (_kind == 8) SwordVisualResources.Emit(_embers, t, Vector3.up * .9f + vel * .1f, 2);
			}
			_bases[0] = b; _tips[0] = t; _times[0] = time; _count = Mathf.Min(Samples, _count + 1);
		}
		for (var s = 0; s < Samples; s++)
		{
			// Slots beyond _count reuse the oldest valid sample, which collapses them into
			// zero-area quads. With _count 3, s=5 maps to j=2.
			var j = Mathf.Min(s, Mathf.Max(0, _count - 1));
			var v = s * 2;
			_vertices[v] = _bases[j]; _vertices[v + 1] = _tips[j];
			// Alpha falls linearly from 1 to 0 over 0.18 s, so a sample 0.09 s old gets 0.5. No
			// samples are added after End, so the whole ribbon fades out.
			var age = s < _count ? Mathf.Clamp01(1f - (time - _times[j]) / .18f) : 0f;
			var col = _kind == 6 ? new Color(.6f, .95f, .65f, age * .8f) : _kind == 7 ? new Color(.25f, .7f, 1f, age * .8f) : _kind == 8 ? new Color(1f, .42f, .07f, age * .9f) : _kind == 4 ? new Color(.7f, .4f, 1f, age * .8f) : _kind == 5 ? new Color(.4f, .8f, 1f, age * .75f) : _kind == 2 ? new Color(.25f, .62f, 1f, age * .9f) : _kind == 1 ? new Color(.8f, 1f, .62f, age * .85f) : new Color(1f, .9f, .48f, age * .9f);
			var c = _kind == 2 ? new Color(.25f, .62f, 1f, age * .9f) : col;
			// The base edge uses a faint alpha and the tip edge full color, which shades the
			// ribbon across its width.
			var glow = col; glow.a = age * (_kind == 2 ? .4f : .12f);
			_colors[v] = glow; _colors[v + 1] = c;
		}
		// Bounds are recalculated so the moving ribbon is not culled using stale bounds.
		_mesh.vertices = _vertices; _mesh.colors = _colors; _mesh.RecalculateBounds();
	}
	private void OnDisable() { _emitting = false; _armedUntil = 0f; if (_renderer != null) _renderer.enabled = false; }
	/// <summary>
	/// Releases the mesh, the material, the ribbon object and the particle objects this component
	/// created.
	/// </summary>
	private void OnDestroy() { Instances.Remove(this); if (_root != null) Destroy(_root); if (_mesh != null) Destroy(_mesh); if (_material != null) Destroy(_material); if (_leaves != null) Destroy(_leaves.gameObject); if (_drops != null) Destroy(_drops.gameObject); if (_embers != null) Destroy(_embers.gameObject); }
}
