/*
 * Implements the Orsted spell interface by forwarding Cast, Recite and Cancel unchanged to the
 * Magic module's NPC spell API. It registers itself with OrstedPowersApi on enable and disposes
 * that registration on disable, so it provides spells only while the plugin is enabled.
 */
using BepInEx;
using System;
using PRIRONOR.SevenPowers.Public;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Magic
{
    /// <summary>
    /// Standalone optional bridge to the actual Magic module.
    /// </summary>
    [BepInPlugin("elriren.mt.sevenpowers.magic", "MT Seven Powers Magic Bridge", "0.1.0")]
    [BepInDependency("elriren.mt.sevenpowers", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("elriren.mt.magic", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class MagicBridgePlugin : BaseUnityPlugin, IOrstedSpells
    {
        private IDisposable _registration;

        /// <summary>
        /// Disposing the handle on disable withdraws this spell provider.
        /// </summary>
        private void OnEnable() { _registration = OrstedPowersApi.Register(this); }
        private void OnDisable() { _registration?.Dispose(); _registration = null; }

        /// <summary>
        /// The return value is passed straight through from the Magic API.
        /// </summary>
        public bool Cast(string spell, Character actor, Character target, float power)
        {
            return PRIRONOR.Magic.Public.NpcSpellApi.Cast(spell, actor, target, power);
        }

        public bool Recite(string spell, Character actor, float seconds)
        {
            return PRIRONOR.Magic.Public.NpcSpellApi.Recite(spell, actor, seconds);
        }

        public void Cancel(Character actor) { PRIRONOR.Magic.Public.NpcSpellApi.Cancel(actor); }
    }
}
