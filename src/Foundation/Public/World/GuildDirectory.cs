/*
 * Finds the nearest guild position from a point: providers register with the service and get an
 * IDisposable, and the service exposes the same try lookup with an exact flag.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.World
{
    public interface IGuildDirectoryProvider
    {
        bool TryFindNearest(Vector3 from, out Vector3 position, out bool exact);
    }

    public interface IGuildDirectoryService
    {
        IDisposable Register(IGuildDirectoryProvider provider);
        bool TryFindNearest(Vector3 from, out Vector3 position, out bool exact);
    }
}
