namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// The judgements Valheim's spawn loop wrote inline, kept free of Unity so they can be decided
    /// once and then proven in a test. What belongs here is the question itself, not the component
    /// that asks it or the object it ends up applying to.
    /// </summary>
    public static class NpcRepertoireRules
    {
        /// <summary>Whether the generic spell repertoire is the one that binds this spawn.</summary>
        public static bool ReceivesGeneric(bool isAdventurer, bool externalBrain)
        {
            // A body with an external brain never receives the generic repertoire.
            return isAdventurer && !externalBrain;
        }

        /// <summary>
        /// A zero roll means no deterministic seed was worth writing, so it is replaced by one.
        /// </summary>
        public static int Seed(int roll)
        {
            // The result is never zero, so zero can mean unseeded elsewhere.
            return roll == 0 ? 1 : roll;
        }
    }
}
