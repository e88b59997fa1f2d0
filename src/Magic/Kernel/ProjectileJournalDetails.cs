/*
 * Builds the localized journal text for a projectile spell at the player's current school rank. It
 * lists usage and cost, then the payload at charge 1 and, for charged or channelled spells, again
 * at the rank's maximum charge. Next come talent notes, the spell's own note and Ice Lance control
 * details, followed by mastery progress and what the next rank brings. All numbers come from the
 * rule classes, and Tr turns them into text.
 */
using System;
using System.Text;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Talents;
namespace PRIRONOR.Magic.Kernel
{
 internal static class ProjectileJournalDetails
 {
  internal static string Describe(Player player,MagicSpellDefinition spell,ActionUsage usage)
  {
   // Spells that are neither chargeable nor channelled use a maximum charge of 1, so only the
   // charge-1 payload is shown for them.
   int rank=MagicProgressionRuntime.GetRank(player,spell.School);bool channel=spell.IsChargeable||MagicProjectileRules.RequiresChannel(spell);float maxCharge=channel?MagicChargeRules.MaxCharge(rank):1;
   var text=new StringBuilder(1024);
   text.Append(Tr.Format("projectile_journal_usage",Tr.Get("magic_rank_"+rank),usage.ResourceCost,usage.CastSeconds,usage.CooldownSeconds));
   AppendPayload(text,player,spell,rank,1,usage.ResourceCost);
   if(channel)
   {
    AppendPayload(text,player,spell,rank,maxCharge,usage.ResourceCost);
    text.Append('\n').Append(Tr.Format("fireball_journal_charge",maxCharge,MagicChargeRules.ChargeSeconds(maxCharge),MagicChargeRules.Investment(maxCharge,usage.ResourceCost),MagicChargeRules.HoldManaPerSecond(usage.ResourceCost),MagicChargeRules.ManaPerCharge));
   }
   MagicTalentModifiers t=MagicTalentProvider.Instance.For(player,(int)spell.School);
   // The talent notes below apply only to direct offensive casts, or to spells that have a primary
   // impact.
   bool direct=MagicTalentCapstoneRules.DirectCast(spell.Role==SpellRole.Offensive,spell.Sustained,spell.Duration)||MagicTalentCapstoneRules.HasPrimaryImpact(spell.Id);
   if(direct&&spell.School==MagicSchool.Fire&&t.Focus)text.Append('\n').Append(Tr.Format("fireball_journal_focus",MagicTalentCapstoneRules.FireFocusMultiplier(t.Power,true)));
   if(direct&&t.Burst&&MagicTalentCapstoneRules.Offensive(spell.School))
    text.Append('\n').Append(Tr.Format(ProjectileSpellRules.Get(spell,rank,1).Native?"fireball_journal_burst":"projectile_journal_custom_burst",1.5f,2f));
   // The same constant arguments go to every spell's note key, whatever the spell id.
   text.Append('\n').Append(Tr.Format("projectile_note_"+spell.Id,50f,4,70f,4f,0.25f,12f,2f));
   text.Append('\n').Append(Tr.Get("projectile_journal_conditions"));
   if(spell.Id=="lanza_hielo")
   {
    text.Append('\n').Append(Tr.Format("ice_lance_journal_control",IceLanceRules.Slow(rank)*100,IceLanceRules.Duration(rank,false,false,false),IceLanceRules.Duration(rank,true,false,false),IceLanceRules.Duration(rank,false,true,false),2f));
    // No next-rank preview is shown from rank 6 upward.
    if(rank<6)text.Append('\n').Append(Tr.Format("ice_lance_journal_next",Tr.Get("magic_rank_"+(rank+1)),IceLanceRules.Slow(rank+1)*100,IceLanceRules.Duration(rank+1,false,false,false),IceLanceRules.Radius(rank+1,MagicChargeRules.MaxCharge(rank+1))));
   }
   int uses=MagicSpellMasteryRules.Uses(player!=null?player.m_customData:null,spell.Id);int need=MagicSpellMasteryRules.UsesToMaster(spell.RequiredRank);float mastery=MagicProgressionRuntime.GetSpellMastery(player,spell);
   // Uses are capped at the mastery target. The bonuses appear as percentages: a power multiplier
   // of 1.1 shows as 10, and a cost multiplier of 0.9 shows as a 10 reduction.
   text.Append('\n').Append(Tr.Format("fireball_journal_mastery",Math.Min(uses,need),need,(MagicSpellMasteryRules.PowerMultiplier(mastery)-1)*100,(1-MagicSpellMasteryRules.CostMultiplier(mastery))*100));
   if(rank<6){text.Append('\n').Append(Tr.Format("projectile_journal_next",Tr.Get("magic_rank_"+(rank+1))));
    if(channel)text.Append(' ').Append(Tr.Format("projectile_journal_next_charge",MagicChargeRules.MaxCharge(rank+1)));}
   return text.ToString();
  }
  internal static float CastPower(Player player,MagicSpellDefinition spell,int rank,float charge)
  {
   // A channelled cast type scales focus power by 1.25 before charge and rank are applied.
   float cast=spell.CastType==SpellCastType.Channeled?1.25f:1;return MagicPowerRules.CastPower(Casting.CastFocus.Power(player,spell)*cast,charge,rank);
  }
  private static void AppendPayload(StringBuilder text,Player player,MagicSpellDefinition spell,int rank,float charge,float cost)
  {
   // Each damage type is multiplied by cast power times the payload's PowerFactor. Fire is scaled
   // further by Concentration.
   ProjectileSpellStats payload=ProjectileSpellRules.Get(spell,rank,charge);float power=CastPower(player,spell,rank,charge)*payload.PowerFactor;
   text.Append('\n').Append(Tr.Format("projectile_journal_payload",charge,payload.Count,MagicChargeRules.MinimumTotalCost(charge,cost)));
   AppendDamage(text,"blunt",payload.Blunt*power);AppendDamage(text,"slash",payload.Slash*power);AppendDamage(text,"pierce",payload.Pierce*power);
   AppendDamage(text,"fire",payload.Fire*power*MagicPowerRules.Concentration(rank,charge,payload.Native));AppendDamage(text,"frost",payload.Frost*power);AppendDamage(text,"poison",payload.Poison*power);
   float speed=payload.Speed;bool chan=payload.Native&&MagicProjectileRules.RequiresChannel(spell);
   // Native channelled projectiles take their speed from MagicProjectileRules. Other native shots
   // charged past 1.01 scale speed by the square root of the charge, so charge 4 doubles it;
   // canon_piedra is the exception.
   if(chan)speed=MagicProjectileRules.Speed(speed,charge,rank);else if(payload.Native&&charge>1.01f&&spell.Id!="canon_piedra")speed*=(float)Math.Sqrt(charge);
   text.Append('\n').Append(Tr.Format("projectile_journal_physics",speed,payload.Push,payload.Stagger));
   if(payload.Count>1&&payload.Spread>0)text.Append(' ').Append(Tr.Format("projectile_journal_spread",payload.Spread));
   // A straight stone bullet reports zero gravity; other channelled shots use the computed
   // gravity.
   if(chan)
   {float gravity=CastChargePresentationRules.StraightStoneBullet(spell,charge,rank)?0:MagicProjectileRules.Gravity(spell,charge,rank);text.Append(' ').Append(Tr.Format("projectile_journal_gravity",gravity));}
   else text.Append(' ').Append(Tr.Get("projectile_journal_native_flight"));
   // The plain area key is used when the area is exact or zero; otherwise the value is labelled as
   // a minimum.
   float area=ProjectileSpellRules.MinimumImpactArea(payload,charge);text.Append(' ').Append(Tr.Format(payload.ExactArea||area==0?"projectile_journal_area":"projectile_journal_min_area",area));
  }
  /// <summary>
  /// Damage types with no positive value are left out of the text.
  /// </summary>
  private static void AppendDamage(StringBuilder text,string kind,float damage){if(damage>0)text.Append(' ').Append(Tr.Format("projectile_journal_damage",damage,Tr.Get("projectile_damage_"+kind)));}
 }
}
