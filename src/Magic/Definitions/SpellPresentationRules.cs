/*
 * Maps spell id strings to casting and charging presentation: the color profile, charge look,
 * charge hum, staff looping, and whether charge start turns toward the aim. Small ordinal id sets
 * back the lookups. An id that is not listed, null included, falls back to the default value.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Pure presentation rules keyed by spell id.</summary>
    public static class SpellPresentationRules
    {
        private static readonly HashSet<string> FireCharge = Set("bola_fuego", "lluvia_brasas");
        private static readonly HashSet<string> IceCharge = Set("bala_agua", "cascada", "lanza_hielo");
        private static readonly HashSet<string> StaffLoop = Set("pilar_tierra");
        /// <summary>
        /// Listed ids keep their current facing at charge start, because FacesAimOnStart negates
        /// membership; null therefore faces the aim.
        /// </summary>
        private static readonly HashSet<string> KeepsFacing = Set("paso_atras");

        public static CastColorProfile ColorProfile(string spellId) {
            // Only bola_fuego uses the heat profile, and every other id, null included, gets
            // Fixed.
            return spellId == "bola_fuego" ? CastColorProfile.Heat : CastColorProfile.Fixed;
        }

        public static ChargeLook ChargeLookOf(string spellId) {
            // The stone ids are matched exactly before the sets are checked, so an unknown id ends
            // at None.
            if (spellId == "bala_piedra") return ChargeLook.StoneBullet;
            if (spellId == "canon_piedra") return ChargeLook.StoneCannon;
            if (Has(FireCharge, spellId)) return ChargeLook.Fire;
            return Has(IceCharge, spellId) ? ChargeLook.Ice : ChargeLook.None;
        }

        public static ChargeHumKind HumOf(string spellId) {
            if (spellId == "bala_piedra") return ChargeHumKind.Stone;
            return Has(FireCharge, spellId) ? ChargeHumKind.Fire : ChargeHumKind.None;
        }

        public static bool LoopsStaff(string spellId) { return Has(StaffLoop, spellId); }

        /// <summary>Returns whether charge start should face the aim direction.</summary>
        public static bool FacesAimOnStart(string spellId) { return !Has(KeepsFacing, spellId); }

        /// <summary>
        /// A null id returns false without reaching the set.
        /// </summary>
        private static bool Has(HashSet<string> set, string id) { return id != null && set.Contains(id); }

        private static HashSet<string> Set(params string[] ids) {
            return new HashSet<string>(ids, StringComparer.Ordinal);
        }
    }
}
