/*
 * Body-level benefit figures passed as one value; as a struct it is copied on assignment, so edits
 * to a copy don't reach the original.
 */
namespace PRIRONOR.Touki.Progression
{
    internal struct ToukiBodyBenefitValues
    {
        public float BodyLevel;
        public float ToukiMultiplier;
        public float MaxHealth;
        public float ToukiHealth;
        public float ToukiStamina;
        public float HealthRegen;
        public float StaminaRegen;
        public float SwimStaminaSaving;
        public float SwimSpeed;
        public float CarryWeight;
    }
}
