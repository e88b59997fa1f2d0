/*
 * Holds the facts about the fight that Orsted's powers read in Score and Execute, with Aggression
 * derived from Phase through OrstedCombatRules rather than stored.
 */
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Powers
{
    /// <summary>Snapshot of the fight that Orsted's powers score and execute against.</summary>
    public sealed class CombatSituation
    {
        public float Aggression { get { return OrstedCombatRules.Aggression(Phase); } }
        public Character Self;
        public Character Target;
        public float Distance;
        public bool TargetAttacking;
        public bool TargetRanged;
        public bool TargetBlocking;
        public int Phase;
        public bool Visible;
        public int EnemiesNearTarget;
        public bool TargetIsBoss;
        public int WoundedAllies;
        public bool AllyAfflicted;
        public bool LeaderThreatened;
        public Character ThreatenedLeader;
        public float SelfHealth;
        /// <summary>
        /// May be null; GodSpell then scores zero and skips casting.
        /// </summary>
        public OrstedMana Mana;
    }
}
