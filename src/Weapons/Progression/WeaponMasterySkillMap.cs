/*
 * Translates game skill types into weapon mastery kinds, and both into the loadout ids that the
 * default loadout rules match. Seven skills map to a mastery kind. Swords and crossbows get a
 * loadout id without a kind, and every other skill maps to nothing.
 */
namespace PRIRONOR.Weapons.Progression
{
    internal static class WeaponMasterySkillMap
    {
        /// <summary>
        /// On false the out value is still set to Spears, so callers must test the return value
        /// before using kind.
        /// </summary>
        internal static bool TryGetKind(Skills.SkillType skill, out WeaponMasteryKind kind)
        {
            switch (skill)
            {
                case Skills.SkillType.Spears:
                    kind = WeaponMasteryKind.Spears;
                    return true;
                case Skills.SkillType.Clubs:
                    kind = WeaponMasteryKind.Clubs;
                    return true;
                case Skills.SkillType.Axes:
                    kind = WeaponMasteryKind.Axes;
                    return true;
                case Skills.SkillType.Knives:
                    kind = WeaponMasteryKind.Knives;
                    return true;
                case Skills.SkillType.Polearms:
                    kind = WeaponMasteryKind.Polearms;
                    return true;
                case Skills.SkillType.Unarmed:
                    kind = WeaponMasteryKind.Fists;
                    return true;
                case Skills.SkillType.Bows:
                    kind = WeaponMasteryKind.Bows;
                    return true;
                default:
                    kind = WeaponMasteryKind.Spears;
                    return false;
            }
        }

        internal static string GetLoadoutId(WeaponMasteryKind kind)
        {
            // Each id here is one of the strings GetActionId matches.
            switch (kind)
            {
                case WeaponMasteryKind.Spears:
                    return "weapon.spears";
                case WeaponMasteryKind.Clubs:
                    return "weapon.clubs";
                case WeaponMasteryKind.Axes:
                    return "weapon.axes";
                case WeaponMasteryKind.Knives:
                    return "weapon.knives";
                case WeaponMasteryKind.Polearms:
                    return "weapon.polearms";
                case WeaponMasteryKind.Fists:
                    return "weapon.fists";
                case WeaponMasteryKind.Bows:
                    return "weapon.bows";
                default:
                    // Reached only by enum values outside the seven named kinds.
                    return null;
            }
        }

        internal static string GetLoadoutId(Skills.SkillType skill)
        {
            // Swords and crossbows are handled first because TryGetKind returns false for them,
            // which would otherwise yield null.
            if (skill == Skills.SkillType.Swords) return "weapon.swords";
            if (skill == Skills.SkillType.Crossbows) return "weapon.crossbows";
            WeaponMasteryKind kind;
            // Any other skill has no loadout and returns null here.
            if (!TryGetKind(skill, out kind)) return null;
            return GetLoadoutId(kind);
        }
    }
}
