/*
 * Makes one-time decisions on a character's persisted key/value data: marking magic as awakened,
 * and learning a spell from a runestone at most once per stone key. Both return whether anything
 * changed and write the marker "1" only on success.
 */
using System.Collections.Generic;
namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Pure decisions on persisted character data.</summary>
    public static class MagicLearningPersistenceRules
    {
        public const string AwakenedKey = "PRIRONOR.Magic.v2.Awakened";
        public static bool TryAwaken(IDictionary<string, string> characterData)
        {
            // Returns false for null data or when the value is already "1"; any other stored value
            // counts as not awakened and is overwritten.
            string v; if (null == characterData || characterData.TryGetValue(AwakenedKey, out v) && "1" == v) return false;
            characterData[AwakenedKey] = "1"; return true;
        }
        /// <summary>Consume a stone key only when the spell is newly learned.</summary>
        public static bool LearnFromRunestone(IDictionary<string, string> characterData, MagicSpellDefinition spell, string runestoneKey)
        {
            // A stone key that is already present means the stone has been used, whatever its
            // value.
            if (null == characterData || null == spell || string.IsNullOrEmpty(runestoneKey) || characterData.ContainsKey(runestoneKey)) return false;
            // The key is written only after learning succeeds, so a stone whose spell is already
            // known stays unused.
            if (!MagicSpellKnowledgeRules.Learn(characterData, spell)) return false;
            characterData[runestoneKey] = "1"; return true;
        }
    }
}
