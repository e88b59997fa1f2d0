/*
 * Holds one melee art definition per spear kind, each built once from the rule tables; the
 * definitions share tuning except for id, required rank and form. For indexes by kind directly, so
 * a kind outside 0–3 throws. Find searches by id and returns null when nothing matches.
 */
using PRIRONOR.Weapons.WeaponArts;namespace PRIRONOR.Weapons.Spears{internal static class SpearProjectionMelee{internal static WeaponArtDefinition For(int kind)=>Forms[kind];internal static WeaponArtDefinition Find(string id){for(int i=0;i<Forms.Length;i++)if(Forms[i].Id==id)return Forms[i];return null;}
static WeaponArtDefinition Create(int kind)=>new WeaponArtDefinition(SpearProjectionRules.Ids[kind],SpearProjectionRules.Ids[kind],Skills.SkillType.Spears,PRIRONOR.Weapons.Progression.WeaponMasteryKind.Spears,SpearProjectionRules.RequiredRank(kind),30,14,.42f,3,.65f,3,.6f,UnityEngine.Color.white,new SpearProjectionForm(kind),5,false,false,0,-1,WeaponArtEquipment.MatchingSkill,WeaponArtRecovery.ModifiedCooldown,0,WeaponArtStrikeCharge.SplitAcrossPulses,WeaponArtUsageDuration.Fixed);
static readonly WeaponArtDefinition[] Forms={Create(0),Create(1),Create(2),Create(3)};}}
