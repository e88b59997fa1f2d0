using System;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>
    /// Multiplicadores y salto de un animal aliado que sigue al caster.
    /// </summary>
    public static class AlliedAnimalRules
    {
        public const float Damage = 1.25f;
        public const float ReceivedDamage = 0.85f;
        public const float Run = 1.20f;
        public const float Swim = 1.35f;
        public const float JumpCost = 15f;
        public const float JumpCooldown = 1.25f;

        /// <summary>
        /// Original force 4 gives 6 (the floor); 10 gives 11.5.
        /// </summary>
        public static float JumpForce(float original)
        {
            // Piso de 6 para que el salto tenga siempre fuerza suficiente.
            return Math.Max(6f, original * 1.15f);
        }

        /// <summary>
        /// Requires 15 stamina and the cooldown time to have passed; next is the earliest allowed
        /// time.
        /// </summary>
        public static bool CanJump(bool owner, bool grounded, bool dead, float stamina, float now, float next)
            => owner && grounded && !dead && stamina >= JumpCost && now >= next;
    }
}
