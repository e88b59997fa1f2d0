/*
 * Implements the Orsted technique interface by forwarding Slash, Crescent and Area to the Weapons
 * module's NPC sword API. Each method returns that API's result. The plugin registers with
 * OrstedPowersApi on enable and disposes the registration on disable.
 */
using BepInEx;
using System;
using PRIRONOR.SevenPowers.Public;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Sword
{
    /// <summary>
    /// Standalone optional bridge to the actual Weapons module.
    /// </summary>
    [BepInPlugin("elriren.mt.sevenpowers.sword", "MT Seven Powers Sword Bridge", "0.1.0")]
    [BepInDependency("elriren.mt.sevenpowers", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("elriren.mt.weapons", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class SwordBridgePlugin : BaseUnityPlugin, IOrstedTechniques
    {
        private IDisposable _registration;

        /// <summary>
        /// The registration exists only between enable and disable.
        /// </summary>
        private void OnEnable() { _registration = OrstedPowersApi.Register(this); }
        private void OnDisable() { _registration?.Dispose(); _registration = null; }

        public bool Slash(Character actor, Character target, float power)
        {
            return PRIRONOR.Weapons.Public.NpcSwordApi.Slash(actor, target, power);
        }

        public bool Crescent(Character actor, Vector3 direction, float power)
        {
            return PRIRONOR.Weapons.Public.NpcSwordApi.Crescent(actor, direction, power);
        }

        /// <summary>
        /// The shape is passed as its integer value, so OrstedAreaShape's numbering must match what
        /// NpcSwordApi.Area expects.
        /// </summary>
        public bool Area(Character actor, Vector3 center, float radius, OrstedAreaShape shape)
        {
            return PRIRONOR.Weapons.Public.NpcSwordApi.Area(actor, center, radius, (int)shape);
        }
    }
}
