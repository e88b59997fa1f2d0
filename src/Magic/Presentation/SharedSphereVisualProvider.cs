/*
 * Implements ISphereVisualProvider by creating a SpellSphereVisual named MT_SharedGravitySphere.
 * It wraps the sphere in a Handle that forwards frame updates and closes the sphere on Dispose.
 */
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation;

/// <summary>Adapts the mature Magic barrier sphere to Foundation's narrow visual contract.</summary>
internal sealed class SharedSphereVisualProvider : ISphereVisualProvider
{
    public ISphereVisual Create(Vector3 center, float radius, Color tint)
    {
        // Radius is clamped to at least 0.01, so a zero or negative value still gives a tiny
        // sphere. A null sphere is returned as a null handle.
        var sphere = SpellSphereVisual.Create(center, Mathf.Max(0.01f, radius), 0f, tint,
            null, false, "MT_SharedGravitySphere", true, 0.01f);
        return sphere != null ? new Handle(sphere) : null;
    }

    private sealed class Handle : ISphereVisual
    {
        private SpellSphereVisual _sphere;
        internal Handle(SpellSphereVisual sphere) => _sphere = sphere;
        public void SetFrame(Vector3 center, float radius) => _sphere?.SetExternalFrame(center, radius);
        /// <summary>
        /// Clearing the reference turns later Dispose and SetFrame calls into no-ops.
        /// </summary>
        public void Dispose()
        {
            if (_sphere != null) _sphere.Close(false);
            _sphere = null;
        }
    }
}
