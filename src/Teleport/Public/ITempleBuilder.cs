/*
 * Builds a temple from a position, rotation, world id and cell, with a guild flag.
 */
using UnityEngine;

namespace PRIRONOR.Teleport.Public
{
    public interface ITempleBuilder
    {
        bool TryBuild(Vector3 center, Quaternion rotation, long worldId,
                      int cellX, int cellZ, bool isGuild);
    }
}
