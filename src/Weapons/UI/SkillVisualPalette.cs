/*
 * Fixed RGB colors for skill visuals; the three-argument Unity Color constructor leaves alpha at
 * 1.
 */
namespace PRIRONOR.Weapons.UI
{
    internal static class SkillVisualPalette
    {
        internal static readonly UnityEngine.Color Divine = new UnityEngine.Color(1f, 0.93f, 0.6f);
        internal static readonly UnityEngine.Color Piercing = new UnityEngine.Color(0.75f, 0.95f, 1f);
        internal static readonly UnityEngine.Color Bind = new UnityEngine.Color(0.55f, 0.9f, 0.5f);
        internal static readonly UnityEngine.Color Rain = new UnityEngine.Color(1f, 0.85f, 0.55f);
        /// <summary>
        /// Cleave is the only entry where red dominates; the others lean toward pale yellow, blue,
        /// green or violet.
        /// </summary>
        internal static readonly UnityEngine.Color Cleave = new UnityEngine.Color(1f, 0.4f, 0.3f);
        internal static readonly UnityEngine.Color Spear = new UnityEngine.Color(0.7f, 0.9f, 1f);
        internal static readonly UnityEngine.Color Knife = new UnityEngine.Color(0.75f, 0.55f, 1f);
        internal static readonly UnityEngine.Color Sword = new UnityEngine.Color(0.85f, 0.95f, 1f);
    }
}
