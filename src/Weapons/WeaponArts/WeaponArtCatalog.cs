/*
 * Holds the data for deferred-attack families and the catalog of echo weapon arts.
 * DeferredAttackFamily pairs a skill with a charge policy, Physical unless one is given, and
 * DeferredWeaponAttacks looks families up by id. EchoArtCatalog.All lists four echo definitions,
 * Find does a linear id lookup, and Loadout maps a definition's skill to a loadout key.
 */
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Polearms;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Techniques;
using PRIRONOR.Weapons.Spears;

namespace PRIRONOR.Weapons.WeaponArts;

internal sealed class DeferredAttackFamily
{
    internal readonly Skills.SkillType Skill;
    internal readonly DeferredAttackCharges Charges;
    internal DeferredAttackFamily(Skills.SkillType skill, DeferredAttackCharges charges = DeferredAttackCharges.Physical)
    { Skill = skill; Charges = charges; }
}

internal static class EchoArtCatalog
{
    internal static readonly WeaponArtDefinition[] All =
    [
        new("spear_wall", "spear_wall", Skills.SkillType.Spears, WeaponMasteryKind.Spears, 5, 12f, 0f, 1.4f, 6f, .45f, 12f, 1.5f, new(.55f,.85f,1f), new SpearWallFanForm()),
        new("spear_echo", "spear_echo", Skills.SkillType.Spears, WeaponMasteryKind.Spears, 3, 30f, 14f, .42f, 6f, .65f, 3f, .6f, new(.2f,.65f,1f), new SpearResonanceForm(), 5, strikeCharge: WeaponArtStrikeCharge.SplitAcrossPulses),
        new("axe_echo", "axe_echo", Skills.SkillType.Axes, WeaponMasteryKind.Axes, 3, 32f, 16f, .65f, 3.5f, 100f, 4f, .9f, new(1f,.16f,.12f), new Axes.AxeEchoForm(), 3, strikeCharge: WeaponArtStrikeCharge.SplitAcrossPulses),
        new("knife_echo", "knife_echo", Skills.SkillType.Knives, WeaponMasteryKind.Knives, 3, 24f, 12f, .32f, 2.8f, 75f, 1f, .4f, new(.8f,.3f,1f), new KnifeReflectionForm(), 6, false, false, 0f, -1, WeaponArtEquipment.MatchingSkill, WeaponArtRecovery.ModifiedCooldown, 6, strikeCharge: WeaponArtStrikeCharge.SplitAcrossPulses)
    ];
    internal static float StrikeCost(WeaponArtDefinition definition) => definition.StrikeCost();
    /// <summary>
    /// DeferredWeaponAttacks uses this to finish Reflection loads; an id that is not in All yields
    /// null.
    /// </summary>
    internal static WeaponArtDefinition Find(string id)
    {
        for (var i = 0; i < All.Length; i++) if (All[i].Id == id) return All[i];
        return null;
    }
    /// <summary>
    /// Only Spears and Axes have their own key, and every other skill, Knives included, falls to
    /// weapon.knives.
    /// </summary>
    internal static string Loadout(WeaponArtDefinition d) => d.Skill switch
    { Skills.SkillType.Spears=>"weapon.spears", Skills.SkillType.Axes=>"weapon.axes", _=>"weapon.knives" };
}
