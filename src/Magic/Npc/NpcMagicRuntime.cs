/*
 * Installs the magic module's NPC services with the shared registries and keeps every caster it
 * attaches. This lets mana drain find an NPC's reserve and lets shutdown dispose each caster.
 * Register creates one static runtime and four registrations, and Unregister disposes them and
 * then the casters. The drain handler reads the same static runtime.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Magic.Npc {
    // Registers the magic module's NPC services with the shared facades.
    internal sealed class NpcMagicRuntime : INpcSpellCastingProvider
    {
        /// <summary>
        /// Shared by the static registration methods and ManaDrainHandler; it is null while
        /// unregistered.
        /// </summary>
        private static NpcMagicRuntime _current;
        private static System.IDisposable _registration;
        private static System.IDisposable _drainRegistration;
        private static System.IDisposable _levitationRegistration;
        private static System.IDisposable _sphereRegistration;
        private readonly List<NpcMagicCaster> _casters = new List<NpcMagicCaster>();

        internal static void Register()
        {
            // A second Register while already registered does nothing, so the services are not
            // installed twice.
            if (_registration != null) return;
            _current = new NpcMagicRuntime();
            _registration = NpcSpellCasting.Register(_current);
            _drainRegistration = PRIRONOR.Foundation.Public.Combat.ManaDrain.Register(new ManaDrainHandler());
            _levitationRegistration = NpcLevitation.Register(new NpcLevitationProvider());
            _sphereRegistration = PRIRONOR.Foundation.Public.Presentation.SphereVisuals
                .Register(new PRIRONOR.Magic.Presentation.SharedSphereVisualProvider());
        }

        internal static void Unregister()
        {
            _registration?.Dispose();
            _registration = null;
            _drainRegistration?.Dispose();
            _drainRegistration = null;
            _levitationRegistration?.Dispose();
            _levitationRegistration = null;
            _sphereRegistration?.Dispose();
            _sphereRegistration = null;
            if (_current == null) return;
            while (_current._casters.Count > 0) _current._casters[_current._casters.Count - 1].Dispose();
            _current = null;
        }

        public INpcSpellCaster Attach(Humanoid actor)
        {
            // A null actor gets no caster and is not tracked.
            if (actor == null) return null;
            NpcMagicCaster caster = new NpcMagicCaster(actor, this);
            _casters.Add(caster);
            return caster;
        }

        internal void Remove(NpcMagicCaster caster) { _casters.Remove(caster); }
        private sealed class ManaDrainHandler : PRIRONOR.Foundation.Public.Combat.IManaDrainHandler
        {
            // Players lose Eitr; NPCs lose mana from their caster's reserve.
            public float Drain(Character target, float fraction)
            {
                Player player = target as Player;
                if (player != null)
                {
                    // Drains a fraction of maximum Eitr, capped at what the player has; fraction
                    // 0.1 of 200 with 15 left takes 15.
                    float drained = Mathf.Min(player.GetEitr(), player.GetMaxEitr() * fraction);
                    if (drained <= 0f) return 0f;
                    player.UseEitr(drained);
                    return drained;
                }
                if (NpcMagicRuntime._current == null) return 0f;
                // Finds the first caster whose actor is the target; a target with no caster loses
                // nothing.
                for (int i = 0; i < NpcMagicRuntime._current._casters.Count; i++)
                    if (NpcMagicRuntime._current._casters[i].Actor == target)
                        return NpcMagicRuntime._current._casters[i].DrainMana(fraction);
                return 0f;
            }
        }
    }
}
