/*
 * Declares NPC fact contracts: a service publishes a fact kind about an NPC character, with or
 * without a detail string, and takes listeners of matching shape, plus receivers for healing,
 * eating with company and hunger reports.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
    public enum NpcFactKind
    {
        Healed,
        Drank,
        Cast,
        Patrol,
        Chat,
        Cook,
        Fish,
        Mourn,
        TokiCall
    }

    public interface INpcFactService
    {
        bool Publish(Character npc, NpcFactKind kind);
        bool Publish(Character npc, NpcFactKind kind, string detail);
        /// <summary>
        /// Each Listen overload returns an IDisposable handle, and its listener shape mirrors one
        /// of the two Publish overloads.
        /// </summary>
        System.IDisposable Listen(
            System.Func<Character, NpcFactKind, bool> listener);
        System.IDisposable Listen(
            System.Func<Character, NpcFactKind, string, bool> listener);
    }

    public interface INpcHealingCareReceiver
    {
        void HealedBy(Character healer, float restoredHealth);
    }

    public interface INpcCareReceiver
    {
        void AteWithCompany();
    }

    public interface INpcCareNeedsReceiver
    {
        void ReportHunger(bool hungry);
    }
}
