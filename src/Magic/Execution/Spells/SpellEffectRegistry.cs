/*
 * Holds case-insensitive maps from spell id to a cast effect and to optional sustain begin and end
 * actions. The maps fill lazily: the first lookup or sustain call runs EnsureBuilt, which calls
 * each spell class's Register, and those call back into Register or RegisterSustain. PracticeOnce
 * records a useful cast at most once per instance.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Decoys;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Progression;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>Every catalogue spell is bound by SpellId.</summary>
    internal static class SpellEffectRegistry
    {
        /// <summary>
        /// Ids match regardless of case, so "Levitar" and "levitar" share one entry.
        /// </summary>
        private static readonly Dictionary<string, SpellEffect> Effects =
            new Dictionary<string, SpellEffect>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Action> SustainBegins =
            new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Action> SustainEnds =
            new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before registration starts, so a lookup made during building does not start a second
        /// build.
        /// </summary>
        private static bool _built;

        internal static bool TryGet(string spellId, out SpellEffect effect)
        {
            EnsureBuilt();
            // A null id becomes an empty key, and Register refuses empty ids, so a null id finds
            // no effect.
            return Effects.TryGetValue(spellId ?? string.Empty, out effect);
        }

        internal static void Register(string spellId, SpellEffect effect)
        {
            // Registering an id again replaces its earlier effect. Null or empty ids and null
            // effects are ignored.
            if (!string.IsNullOrEmpty(spellId) && effect != null) Effects[spellId] = effect;
        }

        internal static void RegisterSustain(string spellId, Action begin, Action end)
        {
            if (string.IsNullOrEmpty(spellId)) return;
            // Begin and end are stored separately, so a spell may register only one of them.
            if (begin != null) SustainBegins[spellId] = begin;
            if (end != null) SustainEnds[spellId] = end;
        }

        internal static void BeginSustain(string spellId)
        {
            EnsureBuilt();
            // Ids without a sustain action are ignored without error.
            if (SustainBegins.TryGetValue(spellId ?? string.Empty, out Action action)) action();
        }

        internal static void EndSustain(string spellId)
        {
            EnsureBuilt();
            if (SustainEnds.TryGetValue(spellId ?? string.Empty, out Action action)) action();
        }

        private static void EnsureBuilt()
        {
            if (_built) return;
            // When two classes register the same id, the one called later in this sequence wins.
            _built = true;
            DecoyCastExecutor.Register();
            FireSpells.Register();
            WaterSpells.Register();
            EarthSpells.Register();
            WindSpells.Register();
            FusionSpells.Register();
            AncientFireSpells.Register();
            Register("levitar", Magic.Execution.WorldParity.WorldParityMovement.Levitate);
            KindleSpell.Register();
            LivingFlameSpell.Register();
            GravityGraspSpell.Register();
            ChronosphereSpell.Register();
            IceStasisSpell.Register();
            Magic.Execution.WorldParity.ObjectHandlingSession.Register();
            Magic.Execution.WorldParity.GravityRepulsionSpell.Register();
            FertilitySpell.Register();
            VitalLinkSpell.Register();
            TransfusionSpell.Register();
            PRIRONOR.Magic.Execution.Utility.FamiliarSpells.Register();
            HolyAuraSpell.Register();
            Magic.Execution.SupportParity.SupportParitySpells.Register();
            Magic.Execution.WorldParity.WorldParityRegistration.Register();
        }

        /// <summary>
        /// Lets a delayed effect report practice for its caster and spell. Hit ignores calls
        /// without damage or without a caster.
        /// </summary>
        internal sealed class PracticeOnce
        {
            private readonly Player _caster;
            private readonly MagicSpellDefinition _spell;
            private bool _done;
            internal PracticeOnce(Player caster, MagicSpellDefinition spell)
            {
                _caster = caster; _spell = spell;
            }
            internal void Hit(bool damaged)
            {
                if (_done || !damaged || _caster == null) return;
                // Marked done before recording, so later damaging hits are ignored.
                _done = true;
                MagicProgressionRuntime.RecordUsefulCast(_caster, _spell);
            }
        }
    }
}
