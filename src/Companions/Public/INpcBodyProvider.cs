/*
 * Provider contract returning extra max health and a health regen bonus for a character at a rank.
 */
namespace PRIRONOR.Companions.Public
{
    public interface INpcBodyProvider
    {
        float ExtraMaxHealth(Character npc, int rank);

        float HealthRegenBonus(Character npc, int rank);
    }
}
