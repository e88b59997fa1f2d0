using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal sealed class IcePrisonStatusEffect : IceChillStatusEffect
    {
        internal new const string EffectName = "MT_Magic_IcePrisonDisable";
        /// <summary>
        /// `new` hides the chill hash and name, so code inside IceChillStatusEffect that reads
        /// Hash, such as PreserveWaterHit, still uses the chill hash. All slow, duration and
        /// publishing behaviour is inherited unchanged.
        /// </summary>
        internal static new readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
        /// <summary>
        /// This flag is separate from the base class flag, so the prison and the chill each
        /// register once.
        /// </summary>
        private static bool _registered;

        internal new static void Register()
        {
            if (_registered || ItemManager.Instance == null) return;
            var effect = ScriptableObject.CreateInstance<IcePrisonStatusEffect>();
            effect.name = EffectName;
            effect.m_ttl = 4f;
            // Unlike the other effects, these are literal localization keys and do not go through
            // Tr.Token.
            effect.m_name = "$mtmagic_spell_prision_hielo_name";
            effect.m_tooltip = "$mtmagic_spell_prision_hielo_desc";
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect));
            _registered = true;
        }
    }
}
