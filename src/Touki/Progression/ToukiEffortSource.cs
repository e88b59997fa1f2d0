/*
 * Enums for where Touki effort comes from and how it is paid, plus a struct of four boss-defeat
 * flags, all false by default.
 */
namespace PRIRONOR.Touki.Progression
{
    public enum ToukiEffortSource
    {
        Stamina,
        Damage,
        Carry,
        Combat,
        Hunt
    }

    public enum ToukiPayment
    {
        None,
        MantleCharge,
        Stamina
    }

    public struct ToukiMilestones
    {
        public bool ElderDefeated;
        public bool BonemassDefeated;
        public bool YagluthDefeated;
        public bool QueenDefeated;
    }
}
