using System.Collections.Generic;
using PRIRONOR.Foundation.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// One build of the neighbourhood per frame, shared by every npc that asks this
/// frame, instead of walking every character for each question.
/// </summary>
public static class NpcNeighborhood
{
    /// <summary>
    /// Matches the 8 m cell size the grid is built with; changing one without the other
    /// desynchronises them.
    /// </summary>
    public const float CellSize = 8f;

    private static readonly NeighborGrid Grid = new NeighborGrid(8f);
    private static readonly List<int> Indices = new List<int>(64);
    private static Character[] _snapshot = new Character[256];
    private static int _builtFrame = -1;
    private static int _builtCount = -1;

    public static void Gather(Vector3 centre, float radius, System.Collections.Generic.List<Character> results)
    {
        results.Clear();
        var all = Character.GetAllCharacters();
        if (all == null)
        {
            return;
        }

        var frame = Time.frameCount;
        // Rebuilt once per frame, or earlier if the character count changed within the frame.
        if (frame != _builtFrame || all.Count != _builtCount)
        {
            Build(all, frame);
        }

        Grid.Query(centre.x, centre.z, radius, Indices);
        for (var i = 0; i < Indices.Count; i++)
        {
            // Entries can be null or destroyed characters; callers must check.
            results.Add(_snapshot[Indices[i]]);
        }
    }

    /// <summary>
    /// Rebuilds the grid from the character list; the snapshot maps each grid index
    /// back to its character.
    /// </summary>
    private static void Build(List<Character> all, int frame)
    {
        Grid.Clear();
        if (_snapshot.Length < all.Count)
        {
            // Grows to the next power of two so repeated small growth does not reallocate each
            // frame.
            _snapshot = new Character[Mathf.NextPowerOfTwo(all.Count)];
        }
        else
        {
            // Cleared so no stale character is held from a previous frame.
            System.Array.Clear(_snapshot, 0, _snapshot.Length);
        }

        for (var i = 0; i < all.Count; i++)
        {
            var character = all[i];
            _snapshot[i] = character;
            if (character == null)
            {
                continue;
            }

            var position = character.transform.position;
            // The grid index is the list position, which the snapshot maps back to the character.
            Grid.Add(i, position.x, position.z);
        }

        _builtFrame = frame;
        _builtCount = all.Count;
    }
}
