/*
 * Drives Orsted aura presentation through the Touki module's NPC presentation API. It registers
 * with OrstedAuraApi on enable and records each attached actor. On disable or destroy it disposes
 * the registration, then publishes each recorded actor inactive and detaches it.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using PRIRONOR.SevenPowers.Public;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Touki
{
    /// <summary>
    /// Standalone optional bridge to the actual Touki module.
    /// </summary>
    [BepInPlugin("elriren.mt.sevenpowers.touki", "MT Seven Powers Touki Integration", "0.1.2")]
    [BepInDependency("elriren.mt.sevenpowers", "0.1.28")]
    [BepInDependency("elriren.mt.touki", "0.2.149")]
    public sealed class SevenPowersToukiIntegration : BaseUnityPlugin, IOrstedAuraProvider, IPowerAuraAppearanceProvider
    {
        /// <summary>
        /// Actors attached through this plugin. Destroyed entries are pruned on Attach, and the
        /// list is emptied on disable.
        /// </summary>
        private readonly List<Character> _actors = new List<Character>();
        private IDisposable _registration;

        private void OnEnable()
        {
            _registration = OrstedAuraApi.Register(this);
        }

        public void Attach(Character actor)
        {
            if (actor == null) return;
            // Walking backward lets RemoveAt run without skipping entries. Unity's == treats
            // destroyed objects as null here.
            for (int index = _actors.Count - 1; index >= 0; index--) if (_actors[index] == null) _actors.RemoveAt(index);
            // Keeps one list entry per actor; the Touki Attach call below still runs on every
            // call.
            if (!_actors.Contains(actor)) _actors.Add(actor);
            PRIRONOR.Touki.Public.NpcToukiPresentation.Attach(actor);
        }

        public void Publish(Character actor, bool active)
        {
            PRIRONOR.Touki.Public.NpcToukiPresentation.Publish(actor, active, 10);
        }

        public void Configure(Character actor, Color tint, float appearance)
        {
            PRIRONOR.Touki.Public.NpcToukiPresentation.Configure(actor, tint, appearance);
        }

        /// <summary>
        /// Same call as Publish, with active false and 0 in place of 10.
        /// </summary>
        public void Clear(Character actor)
        {
            PRIRONOR.Touki.Public.NpcToukiPresentation.Publish(actor, false, 0);
        }

        private void OnDisable()
        {
            _registration?.Dispose();
            _registration = null;
            for (int index = 0; index < _actors.Count; index++)
            {
                var actor = _actors[index];
                if (actor == null) continue;
                Clear(actor);
                PRIRONOR.Touki.Public.NpcToukiPresentation.Detach(actor);
            }
            _actors.Clear();
        }

        /// <summary>
        /// Repeats the disable cleanup. If it has already run, the list is empty and the
        /// registration null, so nothing further happens.
        /// </summary>
        private void OnDestroy() { OnDisable(); }
    }
}
