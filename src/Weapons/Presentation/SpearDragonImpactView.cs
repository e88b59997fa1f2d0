/*
 * Routes spear dragon impact visuals to the shared elemental slash and sweep views: Initialize and
 * Clear reach both, while Show uses only the slash impact.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class SpearDragonImpactView
    {
        internal static void Initialize(Transform parent)
        {
            ElementalSlashView.Initialize(parent);
            ElementalSweepTrail.Initialize(parent);
        }
        internal static void Show(Vector3 impact, float radius)
        {
            ElementalSlashView.Impact(impact, radius);
        }
        internal static void Clear()
        {
            ElementalSlashView.Clear();
            ElementalSweepTrail.Clear();
        }
    }
}
