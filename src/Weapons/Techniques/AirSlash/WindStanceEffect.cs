using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.AirSlash
{
    /// <summary>
    /// Brief movement speed boost applied when a wave is released.
    /// </summary>
    internal sealed class WindStanceEffect : StatusEffect
    {
        internal const string EffectName = "PRIRONOR.Sword.WindStance";
        internal static readonly int Hash = EffectName.GetStableHashCode();

        /// <summary>
        /// Raises speed by 15 percent in every direction while the effect lasts.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= 1.15f;
        }
    }
}
