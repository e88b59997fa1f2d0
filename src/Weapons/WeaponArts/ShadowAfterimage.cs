/*
 * Leaves fading copies of a character's current pose in the world. Follow creates a carrier object
 * whose ShadowFormFollower calls Spawn on a timer. SpawnFor bakes each visible skinned mesh into a
 * static mesh under a new ghost object and gives each part its own tinted material. Each ghost's
 * Update fades that tint, may move the ghost, and destroys it when its life ends; OnDestroy then
 * frees the baked meshes and materials. A static counter shared by all ghosts caps how many exist
 * at once.
 */
namespace PRIRONOR.Weapons.WeaponArts;

using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Visuals;

// A ghost of the caster: the real mesh baked once and faded out in a tint.
internal sealed class ShadowAfterimage : MonoBehaviour
{
    /// <summary>
    /// Fade is the default ghost life in seconds, used when no drift life was set.
    /// </summary>
    private const float Fade = 0.45f, Every = 0.07f;
    private const int MaxGhosts = 14;
    /// <summary>
    /// Live ghost count across all instances: raised in SpawnFor and lowered in OnDestroy, and
    /// SpawnFor refuses new ghosts at MaxGhosts.
    /// </summary>
    private static int _alive;
    /// <summary>
    /// One list reused by every spawn to gather materials before they are copied into the ghost's
    /// own array.
    /// </summary>
    private static readonly List<Material> Scratch = new List<Material>(16);
    /// <summary>
    /// A value of zero or below means Update falls back to Fade.
    /// </summary>
    private float _fade = -1f;

    private Material[] _materials;
    private Color _color;
    private float _age;

    // Leaves a trail of ghosts behind the player for the given seconds.
    internal static void Follow(Player player, float seconds)
    {
        if (player == null)
            return;
        GameObject carrier = new GameObject("MT_ShadowForm");
        // The tint is chosen once here, so a trail keeps its day or night colour even if night
        // begins partway through.
        carrier.AddComponent<ShadowFormFollower>().Init(player, seconds, Tint());
    }

    // Pale white by day, deep violet at night.
    internal static Color Tint()
    {
        // When EnvMan.instance is missing, the day colour is used.
        return EnvMan.instance != null && EnvMan.IsNight()
            ? new Color(0.05f, 0.03f, 0.1f, 0.8f)
            : new Color(0.96f, 0.96f, 1f, 0.6f);
    }

    // A ghost that drifts by the given velocity and fades over its own time.
    internal static void SpawnDrifting(Character actor, Color color, Vector3 drift, float fade)
    {
        // SpawnFor may return null when the cap is reached or nothing can be baked, so drift and
        // life are only set on a real ghost.
        ShadowAfterimage ghost = SpawnFor(actor, color);
        if (ghost != null)
        {
            ghost._drift = drift;
            ghost._fade = fade;
        }
    }

    internal static void Spawn(Player player, Color color)
    {
        SpawnFor(player, color);
    }

    private static ShadowAfterimage SpawnFor(Character player, Color color)
    {
        // With a 0.45 s life and one ghost every 0.07 s, one trail keeps about six or seven alive,
        // well under the cap of 14.
        if (player == null || _alive >= MaxGhosts)
            return null;
        // This first material is reused by the first baked part, so no extra one is made for it.
        Material tint = GhostSilhouette.Create(color);
        if (tint == null)
            return null;
        SkinnedMeshRenderer[] renderers = player.GetComponentsInChildren<SkinnedMeshRenderer>();
        // Returns before any GameObject is made, so a rejected spawn leaves nothing behind and
        // does not touch the counter.
        if (renderers == null || renderers.Length == 0)
            return null;
        Transform t = player.transform;
        GameObject go = new GameObject("MT_ShadowGhost");
        go.transform.SetPositionAndRotation(t.position, t.rotation);
        ShadowAfterimage ghost = go.AddComponent<ShadowAfterimage>();
        ghost._color = color;
        Scratch.Clear();   // this ghost's materials belong to it alone
        bool first = true;
        foreach (SkinnedMeshRenderer source in renderers)
        {
            // Hidden, disabled or mesh-less renderers are skipped, so the ghost shows only what is
            // visible now.
            if (source == null || source.sharedMesh == null || !source.enabled || !source.gameObject.activeInHierarchy)
                continue;
            Mesh frozen = new Mesh();
            source.BakeMesh(frozen);
            GameObject part = new GameObject(source.name);
            part.transform.SetParent(go.transform, false);
            // Each part is placed at the renderer's offset from the character root, so the parts
            // line up with the pose under the ghost root.
            part.transform.localPosition = t.InverseTransformPoint(source.transform.position);
            part.transform.localRotation = Quaternion.Inverse(t.rotation) * source.transform.rotation;
            part.AddComponent<MeshFilter>().sharedMesh = frozen;
            Renderer r = part.AddComponent<MeshRenderer>();
            // Parts after the first get a fresh material, so each part owns one and OnDestroy can
            // free each without touching another ghost's.
            Material shared = SwordVisualResources.Counted(first ? tint : GhostSilhouette.Create(color));
            first = false;
            r.sharedMaterial = shared;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            Scratch.Add(shared);
        }
        // No part took the first material, so nothing holds it.
        if (first)
            Object.Destroy(tint);
        // The array is copied out before Scratch is reused by the next spawn.
        ghost._materials = Scratch.ToArray();
        // Counted only after a ghost is fully built; OnDestroy lowers it again.
        _alive++;
        return ghost;
    }

    // Drifts the ghost and fades it out over its life.
    private void Update()
    {
        _age += Time.deltaTime;
        // Example: a drift life of 0.3 s replaces the 0.45 s default; a life of -1 keeps the
        // default.
        float life = _fade > 0f ? _fade : Fade;
        if (_age >= life)
        {
            Object.Destroy(gameObject);
            return;
        }
        if (_drift != Vector3.zero)
            transform.position += _drift * Time.deltaTime;
        // The alpha multiplier falls linearly from 1 to 0; with a 0.45 s life at age 0.09 s it is
        // 0.8, so a base alpha of 0.6 shows as 0.48.
        Color tint = _color * new Color(1f, 1f, 1f, 1f - _age / life);
        for (int i = 0; i < _materials.Length; i++)
            GhostSilhouette.SetTint(_materials[i], tint);
    }

    private Vector3 _drift;

    private void OnDestroy()
    {
        // The clamp keeps the shared count from going below zero.
        _alive = Mathf.Max(0, _alive - 1);
        if (_materials != null)
            for (int i = 0; i < _materials.Length; i++)
                if (_materials[i] != null)
                    Object.Destroy(_materials[i]);
        // The baked meshes were made with new Mesh in SpawnFor and are freed here with the ghost.
        foreach (MeshFilter f in GetComponentsInChildren<MeshFilter>())
            if (f != null && f.sharedMesh != null)
                Object.Destroy(f.sharedMesh);
    }
}

// Spawns a ghost of its player every 0.07 s until the time runs out or the player dies.
internal sealed class ShadowFormFollower : MonoBehaviour
{
    private Player _player;
    private float _left, _next;
    private Color _color;

    internal void Init(Player player, float seconds, Color color)
    {
        _player = player;
        _left = seconds;
        _color = color;
    }

    private void Update()
    {
        // Both timers run down every frame, even while no ghost is due.
        _left -= Time.deltaTime;
        _next -= Time.deltaTime;
        // The trail ends on the first frame the player is gone or dead or the time has run out,
        // and the carrier removes itself.
        if (_player == null || _player.IsDead() || _left <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        if (_next > 0f)
            return;
        // _next starts at zero, so the first ghost spawns on the first Update, then one every 0.07
        // s.
        _next = 0.07f;
        ShadowAfterimage.Spawn(_player, _color);
    }
}
