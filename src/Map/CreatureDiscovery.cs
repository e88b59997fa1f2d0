/*
 * Tracks which characters the current player has actually seen, so enemy dots appear only after
 * the enemy has been inside the active game camera's view with a clear line of sight. UsePlayer
 * resets all state whenever the player changes, including the Criaturas points, and attaches a
 * lifetime component whose OnDestroy calls Clear. Each refresh calls BeginRefresh first, which
 * prunes dead or destroyed entries and captures the camera, then IsDiscovered per actor. A seen
 * actor stays discovered until it dies, is destroyed or the player changes.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Map;

/// <summary>Conocimiento visual de los enemigos que de verdad resultan visibles.</summary>
internal static class CreatureDiscovery
{
    /// <summary>
    /// Only colliders on these layers can block the sight line.
    /// </summary>
    private static readonly int SightMask = LayerMask.GetMask(
        "terrain", "Default", "Default_small", "static_solid", "piece", "vehicle");
    /// <summary>
    /// Identity hashing keeps entries findable after their Unity object is destroyed, so Prune can
    /// still remove them.
    /// </summary>
    private static readonly HashSet<Character> Seen = new(CharacterReferenceComparer.Instance);
    private static readonly List<Character> Remove = new(64);
    private static Player _player;
    private static Camera _camera;

    internal static void UsePlayer(Player player)
    {
        // Called on every refresh, so the same player must be a no-op or Seen would be wiped each
        // time.
        if (ReferenceEquals(_player, player)) return;
        Seen.Clear();
        Remove.Clear();
        Criaturas.Reset();
        _player = player;
        _camera = null;
        if (player == null) return;
        CreatureDiscoveryLifetime lifetime = player.GetComponent<CreatureDiscoveryLifetime>();
        if (lifetime == null) lifetime = player.gameObject.AddComponent<CreatureDiscoveryLifetime>();
        lifetime.Bind(player);
    }

    internal static void BeginRefresh()
    {
        Prune();
        GameCamera cameraRig = GameCamera.instance;
        _camera = cameraRig != null ? cameraRig.GetComponent<Camera>() : null;
        // A disabled camera counts as none, so no new discoveries happen that frame.
        if (_camera != null && !_camera.isActiveAndEnabled) _camera = null;
    }

    internal static bool IsDiscovered(Character actor)
    {
        // Hidden actors return false even if already in Seen.
        if (actor == null || actor.IsDead()) return false;
        if (ActorConcealment.IsHidden(actor)) return false;
        if (Seen.Contains(actor)) return true;
        Camera camera = _camera;
        if (camera == null) return false;
        Vector3 point = actor.GetCenterPoint();
        Vector3 screen = camera.WorldToViewportPoint(point);
        if (screen.z <= camera.nearClipPlane || screen.z > camera.farClipPlane ||
            screen.x < 0f || screen.x > 1f || screen.y < 0f || screen.y > 1f) return false;
        // Blocked only if the first hit belongs to something other than the actor; no hit at all
        // counts as visible.
        if (Physics.Linecast(camera.transform.position, point, out RaycastHit hit, SightMask, QueryTriggerInteraction.Ignore) &&
            hit.collider.GetComponentInParent<Character>() != actor) return false;
        // Add returns true here because Contains was false above.
        return Seen.Add(actor);
    }

    internal static void Clear(Player owner)
    {
        // Destroying an old player's component after a switch must not wipe the new player's
        // state.
        if (!ReferenceEquals(_player, owner)) return;
        Seen.Clear(); Remove.Clear(); Criaturas.Reset();
        _player = null; _camera = null;
    }

    private static void Prune()
    {
        Remove.Clear();
        // Collected first because the set cannot be modified while enumerating it.
        foreach (Character actor in Seen) if (actor == null || actor.IsDead()) Remove.Add(actor);
        for (int i = 0; i < Remove.Count; i++) Seen.Remove(Remove[i]);
        Remove.Clear();
    }

    private sealed class CharacterReferenceComparer : IEqualityComparer<Character>
    {
        internal static readonly CharacterReferenceComparer Instance = new();
        public bool Equals(Character left, Character right) => ReferenceEquals(left, right);
        public int GetHashCode(Character actor) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(actor);
    }
}

internal sealed class CreatureDiscoveryLifetime : MonoBehaviour
{
    private Player _owner;
    internal void Bind(Player owner) => _owner = owner;
    private void OnDestroy() => CreatureDiscovery.Clear(_owner);
}
