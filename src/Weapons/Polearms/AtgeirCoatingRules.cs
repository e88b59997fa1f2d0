/*
 * Maps atgeir coating ids to numeric kinds and derives each kind's stamina cost, damage factor,
 * push and stagger. Kinds 1 and 2 are handled here, and any other id or kind is resolved through
 * AtgeirElementRules, falling back to 0.
 */
using System;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;
namespace PRIRONOR.Weapons.Polearms
{
    static class AtgeirCoatingRules
    {
        internal const float WindPush = 160f;
        internal const float WindLift = .35f;
        internal const float EchoDelay = .4f;
        internal const float EchoDamage = .4f;
        internal const float EchoStagger = 1.5f;
        internal const float GaleDashSeconds = .22f;
        internal const float GaleDashDamage = .9f;
        internal const float LanceDelay = .2f;
        internal const float LanceReach = 6f;
        internal const float LanceDamage = .5f;
        internal const float LancePull = 60f;
        internal const int ExtraCharges = 2;
        internal const float WaterStagger = 2f;
        /// <summary>
        /// The literal ids are tested before the element table, so a table entry reusing either id
        /// never gets its own kind.
        /// </summary>
        internal static int Kind(string id) => id == "atgeir_gale" ? 1 : id == "atgeir_sweep" ? 2 : AtgeirElementRules.Find(id)?.Kind ?? 0;
        internal static float Cost(int kind) => kind == 2 ? 22f : kind == 1 ? 26f : AtgeirElementRules.ForKind(kind)?.Cost ?? 0f;
        internal static float Damage(int kind) => kind == 1 ? 1.1f : 1f;
        /// <summary>
        /// Push and Stagger only raise a value: with kind 1 an original push of 100 becomes 160,
        /// while 200 stays 200.
        /// </summary>
        internal static float Push(int kind, float original) => kind == 1 ? Math.Max(original, WindPush) : original;
        internal static float Stagger(int kind, float original) => kind == 2 ? Math.Max(original, WaterStagger) : original;
    }
}
