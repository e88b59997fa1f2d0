/*
 * Builds ActionDescriptor values that bind an action id to the weapon loadouts allowed to use it.
 * Shared melee actions go through LoadoutsFor, which keeps each of the six melee loadouts that
 * Excluded does not bar. Fixed-weapon factories name one loadout directly. ForTechnique chooses
 * between the sword loadout, the wind_thrust family list and the filtered melee list, and attaches
 * a usage built from the definition.
 */
using System;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.WeaponArts;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;

namespace PRIRONOR.Weapons.Techniques.Rules {
    /// <summary>Creates stable action catalogue descriptors for unified melee art families.</summary>
    internal static class SwordActionDescriptorFactory {
        /// <summary>
        /// Filtered results keep this order, and the array itself is returned when nothing is
        /// excluded.
        /// </summary>
        private static readonly string[] MeleeLoadouts = new[] {
            "weapon.swords","weapon.axes","weapon.clubs","weapon.knives",
            "weapon.spears","weapon.polearms"
        };
        private static readonly string[] ClubExclusions = new[] {
            "river_cut","current_dance","flow"
        };
        /// <summary>
        /// Ids barred from knives only; clubs have their own smaller list.
        /// </summary>
        private static readonly string[] KnifeExclusions = new[] {
            "north_wrath","frozen_tide","swamp_fist","steel_storm",
            "river_cut","current_dance"
        };
        /// <summary>
        /// Excluded bars these ids from every loadout other than clubs.
        /// </summary>
        private static readonly string[] ClubOnly = new[] {
            "thunder_judgment","north_wrath"
        };
        /// <summary>
        /// Extends the melee set with fists, bows and crossbows; ForAnyWeapon passes it without any
        /// exclusion check.
        /// </summary>
        private static readonly string[] AnyWeaponLoadouts = new[] {
            "weapon.swords","weapon.axes","weapon.clubs","weapon.knives",
            "weapon.spears","weapon.polearms","weapon.fists","weapon.bows",
            "weapon.crossbows"
        };

        internal static bool IsClubOnly(string actionId) {
            return Array.IndexOf(ClubOnly,actionId)>=0;
        }

        internal static bool ExcludedFromClubs(string actionId) {
            return Array.IndexOf(ClubExclusions,actionId)>=0;
        }

        /// <summary>
        /// Example: north_wrath is barred from knives (club-only), allowed for clubs, and barred
        /// for swords. river_cut is barred from both clubs and knives. The fists rule matters only
        /// to callers passing weapon.fists, since MeleeLoadouts has none.
        /// </summary>
        internal static bool Excluded(string loadoutId,string actionId) {
            return (loadoutId!="weapon.clubs" && IsClubOnly(actionId))
                || (loadoutId=="weapon.clubs" && ExcludedFromClubs(actionId))
                || (loadoutId=="weapon.knives" &&
                    Array.IndexOf(KnifeExclusions,actionId)>=0)
                || (loadoutId=="weapon.fists" && actionId=="master_repair");
        }

        /// <summary>
        /// Counts first, then fills, so the result is sized exactly. river_cut keeps four loadouts,
        /// and north_wrath keeps only weapon.clubs.
        /// </summary>
        private static string[] LoadoutsFor(string actionId) {
            int count=0;
            for(int i=0;i<MeleeLoadouts.Length;i++) if(!Excluded(MeleeLoadouts[i],actionId))
                count++;
            // The shared static array goes out as-is here, so callers must not write into it.
            if(count==MeleeLoadouts.Length) return MeleeLoadouts;
            string[] result=new string[count];
            for(int i=0,k=0;i<MeleeLoadouts.Length;i++) if(!Excluded(MeleeLoadouts[i],actionId))
                result[k++]=MeleeLoadouts[i];
            return result;
        }

        /// <summary>For arts intentionally usable from every player-facing combat class.</summary>
        internal static ActionDescriptor ForAnyWeapon(
            string actionId,string displayNameKey,string descriptionKey,
            string iconAssetId)
        {
            return ActionDescriptor.ForLoadouts(
                actionId,displayNameKey,descriptionKey,iconAssetId,AnyWeaponLoadouts);
        }

        /// <summary>For techniques intentionally usable from every melee weapon.</summary>
        internal static ActionDescriptor ForMeleeAction(
            string actionId,string displayNameKey,string descriptionKey,
            string iconAssetId)
        {
            // Unlike ForAnyWeapon, this filters the melee loadouts through Excluded before
            // building the descriptor.
            return ActionDescriptor.ForLoadouts(
                actionId,displayNameKey,descriptionKey,iconAssetId,LoadoutsFor(actionId));
        }

        /// <summary>Axe special action remains axe-exclusive.</summary>
        internal static ActionDescriptor ForAxeCleave() {
            // Single-loadout descriptors like this one use the constructor directly, so no
            // exclusion rules apply to them.
            return new ActionDescriptor("axe_cleave","axe_cleave_name","axe_cleave_desc",
                "arma_axe_cleave","weapon.axes");
        }

        internal static ActionDescriptor ForAxeWhirl() {
            return new ActionDescriptor("axe_whirl","axe_whirl_name","axe_whirl_desc",
                "arma_axe_whirl","weapon.axes");
        }

        internal static ActionDescriptor ForAxeThirst() {
            return new ActionDescriptor("axe_thirst","axe_thirst_name","axe_thirst_desc",
                "arma_axe_thirst","weapon.axes");
        }

        internal static ActionDescriptor ForAxeBoomerang() {
            return new ActionDescriptor("axe_boomerang","axe_boomerang_name",
                "axe_boomerang_desc","arma_axe_boomerang","weapon.axes");
        }

        /// <summary>Club special actions remain club-exclusive.</summary>
        internal static ActionDescriptor ForClubQuake() {
            return new ActionDescriptor("club_quake","club_quake_name","club_quake_desc",
                "arma_club_quake","weapon.clubs");
        }

        internal static ActionDescriptor ForClubSpin() {
            return new ActionDescriptor("club_spin","club_spin_name","club_spin_desc",
                "arma_club_spin","weapon.clubs");
        }

        internal static ActionDescriptor ForClubStand() {
            return new ActionDescriptor("club_stand","club_stand_name","club_stand_desc",
                "arma_club_stand","weapon.clubs");
        }

        internal static ActionDescriptor ForClubCrush() {
            return new ActionDescriptor("club_crush","club_crush_name","club_crush_desc",
                "arma_club_crush","weapon.clubs");
        }

        /// <summary>Spear actions whose descriptor differs from technique identifiers.</summary>
        internal static ActionDescriptor ForSpearLunge() {
            return new ActionDescriptor("spear_lunge","spear_lunge_name","spear_lunge_desc",
                "arma_spear_lunge","weapon.spears");
        }

        internal static ActionDescriptor ForSpearVault() {
            return new ActionDescriptor("spear_vault","spear_vault_name","spear_vault_desc",
                "arma_spear_vault","weapon.spears");
        }

        internal static ActionDescriptor ForSpearGuard() {
            return new ActionDescriptor("spear_guard","spear_guard_name","spear_guard_desc",
                "arma_spear_guard","weapon.spears");
        }

        internal static ActionDescriptor ForSpearDragon() {
            return new ActionDescriptor("spear_dragon","spear_dragon_name","spear_dragon_desc",
                "arma_spear_dragon","weapon.spears");
        }

        /// <summary>Knife actions whose descriptor differs from technique identifiers.</summary>
        internal static ActionDescriptor ForKnifeDance() {
            return new ActionDescriptor("knife_dance","knife_dance_name","knife_dance_desc",
                "arma_knife_dance","weapon.knives");
        }

        internal static ActionDescriptor ForKnifeFan() {
            return new ActionDescriptor("knife_fan","knife_fan_name","knife_fan_desc",
                "arma_knife_fan","weapon.knives");
        }

        internal static ActionDescriptor ForKnifeParry() {
            return new ActionDescriptor("knife_parry","knife_parry_name","knife_parry_desc",
                "arma_knife_parry","weapon.knives");
        }

        /// <summary>Polearm techniques without a technique catalogue.</summary>
        internal static ActionDescriptor ForAtgeirSweep() {
            // Sweep and gale take their icon ids from the coating set rather than the arma_ prefix
            // used by the other factories.
            return new ActionDescriptor("atgeir_sweep","atgeir_sweep_name","atgeir_sweep_desc",
                "atgeir_coating_water","weapon.polearms");
        }

        internal static ActionDescriptor ForAtgeirGale() {
            return new ActionDescriptor("atgeir_gale","atgeir_gale_name","atgeir_gale_desc",
                "atgeir_coating_wind","weapon.polearms");
        }

        internal static ActionDescriptor ForAtgeirMill() {
            return new ActionDescriptor("atgeir_mill","atgeir_mill_name","atgeir_mill_desc",
                "arma_atgeir_mill","weapon.polearms");
        }

        internal static ActionDescriptor ForAtgeirReap() {
            return new ActionDescriptor("atgeir_reap","atgeir_reap_name","atgeir_reap_desc",
                "arma_atgeir_reap","weapon.polearms");
        }

        /// <summary>Builds a loadout-exclusive technique descriptor.</summary>
        internal static ActionDescriptor ForTechnique(SwordTechniqueDefinition definition) {
            if(definition==null) throw new ArgumentNullException("definition");
            // Posture definitions become posture casts and all others instant casts, all paid in
            // stamina.
            ActionUsage usage=new ActionUsage(definition.IsPosture
                    ? ActionCastKind.Posture : ActionCastKind.Instant,
                "stamina",definition.StaminaCost,definition.CooldownSeconds,
                durationSeconds:definition.DurationSeconds);
            // wind_thrust takes its loadouts from WindThrustFamilyRules, ahead of both the
            // sword-only flag and the melee exclusions.
            if(definition.Id=="wind_thrust")
                return ActionDescriptor.ForLoadouts(definition.Id,
                    definition.DisplayNameKey,definition.DescriptionKey,
                    definition.IconAssetId,WindThrustFamilyRules.Loadouts).WithUsage(usage);
            // Sword-only techniques get weapon.swords alone; the rest get the filtered melee list,
            // so club-only or excluded ids are narrowed here too.
            return definition.RequiresSwordOnly
                ? new ActionDescriptor(definition.Id,definition.DisplayNameKey,
                    definition.DescriptionKey,definition.IconAssetId,"weapon.swords")
                .WithUsage(usage) : ActionDescriptor.ForLoadouts(definition.Id,
                    definition.DisplayNameKey,definition.DescriptionKey,
                    definition.IconAssetId,LoadoutsFor(definition.Id)).WithUsage(usage);
        }
    }
}
