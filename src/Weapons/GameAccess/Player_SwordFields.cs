/*
 * Game-access helpers for weapon code: a one-second cache of four world boss-defeat global keys
 * packed into a MasteryGateState, and reflection accessors for a non-public Player method and
 * non-public Character fields, resolved once when the class initializes.
 */
using System;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Weapons.GameAccess
{
    internal static class MasteryWorldGates
    {
        private const float RefreshSeconds = 1f;
        /// <summary>
        /// Starts at -1, so the first Current read refreshes because Time.time is never below zero.
        /// </summary>
        private static float _nextRead = -1f;
        private static Progression.MasteryGateState _cached;

        internal static Progression.MasteryGateState Current
        {
            get
            {
                float now = UnityEngine.Time.time;
                // The cache is served only while now lies inside the one-second window ending at
                // _nextRead; e.g. a read at 10.0 sets 11.0, so 10.5 hits the cache, while 11.0 or
                // a clock before 10.0 rereads.
                if (now < _nextRead && now >= _nextRead - RefreshSeconds)
                {
                    return _cached;
                }

                _nextRead = now + RefreshSeconds;
                ZoneSystem zones = ZoneSystem.instance;
                // With no ZoneSystem, a default-constructed state is cached for the next second.
                _cached = zones == null
                    ? new Progression.MasteryGateState()
                    : new Progression.MasteryGateState(
                        zones.GetGlobalKey("defeated_gdking"),
                        zones.GetGlobalKey("defeated_bonemass"),
                        zones.GetGlobalKey("defeated_goblinking"),
                        zones.GetGlobalKey("defeated_queen"));
                return _cached;
            }
        }

        /// <summary>
        /// Moves _nextRead below any Time.time, which forces the next Current read to refresh.
        /// </summary>
        internal static void Invalidate() => _nextRead = -1f;
    }

    internal static class SwordFields
    {
        /// <summary>
        /// Delegate bound to Player's non-public TakeInput, reflected once when the type
        /// initializes.
        /// </summary>
        internal static readonly Func<Player, bool> TakesInput = AccessTools.MethodDelegate<Func<Player, bool>>(
            AccessTools.Method(typeof(Player), "TakeInput"));
        internal static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        internal static readonly AccessTools.FieldRef<Character, CapsuleCollider> Collider =
            AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");

        internal static readonly AccessTools.FieldRef<Character, float> MaximumAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// Reuses the shared ValheimAi accessor instead of building a second field reference.
        /// </summary>
        internal static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature =
            ValheimAi.TargetCreature;
    }
}
