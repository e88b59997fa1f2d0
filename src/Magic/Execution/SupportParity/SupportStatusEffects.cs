/*
 * Holds the parallel tables that define every support status kind and registers one effect per
 * kind with Jotunn. Names, Spells and Durations are indexed by the integer value of
 * SupportStatusKind, so all three must keep the same order and length. Register pairs index i with
 * kind i. Hash, Name and Duration look up by that same index. TryGetBarrierLife maps spell ids to
 * barrier kinds so callers can read a barrier's remaining and starting pool.
 */
namespace PRIRONOR.Magic.Execution.SupportParity
{
    using Jotunn.Managers;
    using PRIRONOR.Magic.Definitions;
    using PRIRONOR.Magic.Localization;
    using UnityEngine;

    internal static class SupportStatusEffects
    {
        private static readonly string[] Names =
        {
            "MT_Magic_ParityShield", "MT_Magic_ParityArrows", "MT_Magic_ParityResistance",
            "MT_Magic_ParityImmunity", "MT_Magic_ParityWarmBlood", "MT_Magic_ParityCorrosion",
            "MT_Magic_ParityRegeneration", "MT_Magic_ParityVigor", "MT_Magic_ParityRebirth",
            "MT_Magic_ParitySacredBarrier", "MT_Magic_ParityReflection", "MT_Magic_ParityFortress",
            "MT_Magic_ParityDisruption", "MT_Magic_ParitySeal", "MT_Magic_ParitySlow",
            "MT_Magic_ParityBlind"
        };

        /// <summary>
        /// Spell ids supply translation tokens and icon names. The last two kinds both use
        /// destello, so they share its text and icon.
        /// </summary>
        private static readonly string[] Spells =
        {
            "escudo_menor", "barrera_flechas", "resistencia", "inmunidad", "sangre_templada",
            "bilis_corrosiva", "regeneracion", "curacion_total", "renacer", "barrera_sagrada",
            "barrera_reflectante", "fortaleza_divina", "perturbar_magia", "sello", "destello", "destello"
        };

        // default durations, used when a spell defines none
        private static readonly float[] Durations =
        {
            60f, 45f, 120f, 30f, 180f, 10f, 20f, 120f, 60f, 45f, 30f, 60f, 3f, 8f, 4f, 6f
        };

        /// <summary>
        /// Static fields initialize in declaration order, so Names must stay above this line for
        /// BuildHashes to see it.
        /// </summary>
        private static readonly int[] Hashes = BuildHashes();

        private static int[] BuildHashes()
        {
            int[] result = new int[Names.Length];
            for (int i = 0; i < result.Length; i++) result[i] = Names[i].GetStableHashCode();
            return result;
        }

        internal static int Hash(SupportStatusKind kind)
        {
            return Hashes[(int)kind];
        }

        internal static float Duration(SupportStatusKind kind)
        {
            return Durations[(int)kind];
        }

        internal static float SpellDuration(MagicSpellDefinition spell, SupportStatusKind kind)
        {
            // A spell's own positive duration wins. Otherwise the table default is used; for
            // example, Names[13], MT_Magic_ParitySeal, falls back to 8 seconds.
            return spell != null && spell.Duration > 0f ? spell.Duration : Duration(kind);
        }

        internal static bool TryGetBarrierLife(Character character, string spellId, out float remaining, out float initial)
        {
            remaining = initial = 0f;
            SupportStatusKind kind;
            switch (spellId)
            {
                case "escudo_menor":
                // Two spell ids share the Shield kind and therefore read the same effect.
                case "escudo_grupo": kind = SupportStatusKind.Shield; break;
                case "barrera_flechas": kind = SupportStatusKind.ArrowBarrier; break;
                case "barrera_sagrada": kind = SupportStatusKind.SacredBarrier; break;
                case "barrera_reflectante": kind = SupportStatusKind.ReflectiveBarrier; break;
                case "fortaleza_divina": kind = SupportStatusKind.Fortress; break;
                default: return false;
            }
            StatusEffect status = character != null ? character.GetSEMan()?.GetStatusEffect(Hash(kind)) : null;
            SupportParityStatusEffect se = status as SupportParityStatusEffect;
            // Returns false when the barrier is absent, finished, drained, or has no recorded
            // starting pool; both outputs stay 0 in that case.
            if (se == null || se.IsDone() || se.Value <= 0f || se.InitialCapacity <= 0f) return false;
            remaining = se.Value;
            initial = se.InitialCapacity;
            return true;
        }

        internal static string Name(SupportStatusKind kind)
        {
            return Names[(int)kind];
        }

        private static bool _registered;

        internal static void Register()
        {
            // If ItemManager is not ready yet, nothing is registered and the flag stays false, so
            // a later call can still register.
            if (_registered || ItemManager.Instance == null) return;
            for (int i = 0; i < Names.Length; i++)
            {
                SupportParityStatusEffect effect = ScriptableObject.CreateInstance<SupportParityStatusEffect>();
                effect.name = Names[i];
                effect.Kind = (SupportStatusKind)i;
                // name = spell name translation, tooltip = spell description translation
                effect.m_name = Tr.Token("spell_" + Spells[i] + "_name");
                effect.m_tooltip = Tr.Token("spell_" + Spells[i] + "_desc");
                // The table duration is the registered default; SpellDuration decides per cast
                // whether a spell overrides it.
                effect.m_ttl = Durations[i];
                MagicBarrierEffectRegistration.SetIcon(effect, "hechizo_" + Spells[i]);
                ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect, false));
            }
            _registered = true;
        }
    }
}
