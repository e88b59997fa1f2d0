/*
 * Grants resistance to poison and fire while active. It merges a fixed, shared list of Resistant
 * modifiers into the character's damage modifiers each time they are gathered.
 */
using System.Collections.Generic;

namespace PRIRONOR.Magic.Execution
{
    internal sealed class MagicResistanceStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_Resistance";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
        /// <summary>
        /// One static list is shared by all instances and never changes.
        /// </summary>
        private static readonly List<HitData.DamageModPair> DamageModifiers = new List<HitData.DamageModPair>
        {
            new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant },
            new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant }
        };
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            modifiers.Apply(DamageModifiers);
        }
    }
}
