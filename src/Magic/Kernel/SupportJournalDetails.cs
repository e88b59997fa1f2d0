/*
 * Builds the journal text for support spells: heals, summons, the skeleton legion and a fixed list
 * of status and cleanse spells. Handles tells a caller whether a spell id belongs here. Describe
 * computes cast power once at charge 1, then writes usage, a spell-specific payload line, mastery,
 * conditions and the next rank. Payload picks that line by spell id and hands summons to Summon.
 */
using System;
using System.Text;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Talents;
namespace PRIRONOR.Magic.Kernel
{
 internal static class SupportJournalDetails
 {
  private static readonly string[] Others=new[]{"regeneracion","curacion_total","renacer","antidoto","purificar","purificacion_area","resistencia","sangre_templada","purga_absoluta","espiritu_guia"};
  /// <summary>
  /// A spell id counts as handled if it is a heal or summon in SupportSpellRules, the skeleton
  /// legion, or an entry in Others.
  /// </summary>
  internal static bool Handles(string id)=>SupportSpellRules.IsHeal(id)||SupportSpellRules.IsSummon(id)||id=="invocar_esqueletos"||Array.IndexOf(Others,id)!=-1;
  internal static string Describe(Player player,MagicSpellDefinition spell,ActionUsage usage)
  {
   int rank=MagicProgressionRuntime.GetRank(player,spell.School);
   float cast=spell.CastType==SpellCastType.Channeled?1.25f:1,power=MagicPowerRules.CastPower(Casting.CastFocus.Power(player,spell)*cast,1,rank);
   // Without a player, maximum health is 0, and that 0 feeds the heal amounts.
   float maximumHealth=player!=null?player.GetMaxHealth():0;
   var text=new StringBuilder(768);
   text.Append(Tr.Format("projectile_journal_usage",Tr.Get("magic_rank_"+rank),usage.ResourceCost,usage.CastSeconds,usage.CooldownSeconds));
   text.Append('\n').Append(Payload(player,spell,rank,power,maximumHealth));
   int uses=MagicSpellMasteryRules.Uses(player!=null?player.m_customData:null,spell.Id);int need=MagicSpellMasteryRules.UsesToMaster(spell.RequiredRank);float mastery=MagicProgressionRuntime.GetSpellMastery(player,spell);
   text.Append('\n').Append(Tr.Format("fireball_journal_mastery",Math.Min(uses,need),need,(MagicSpellMasteryRules.PowerMultiplier(mastery)-1)*100,(1-MagicSpellMasteryRules.CostMultiplier(mastery))*100));
   text.Append('\n').Append(Tr.Get("support_journal_conditions"));
   if(rank<6)text.Append('\n').Append(Tr.Format("projectile_journal_next",Tr.Get("magic_rank_"+(rank+1))));
   return text.ToString();
  }
  private static string Payload(Player player,MagicSpellDefinition spell,int rank,float power,float maxHealth)
  {
   // The heal share is shown as a percentage; for example, 0.2 becomes 20.
   string id=spell.Id;float share=SupportParityRules.HealShare(rank)*100;
   if(id=="santuario")
   {float total=SupportSpellRules.HealAmount(id,power,rank,maxHealth);return Tr.Format("support_journal_sanctuary",total,1f,8f,20f,total*20f);}
   if(SupportSpellRules.IsHeal(id))
   {var h=SupportSpellRules.Heal(id);string text=Tr.Format("support_journal_heal",SupportSpellRules.HealAmount(id,power,rank,maxHealth),h.Flat*power,share*h.Weight);text+=" "+(h.Radius>0?Tr.Format("support_journal_area",h.Radius):Tr.Get("support_journal_single"));
   // Companion text appears only when the heal has a companion radius; below CompanionRank, the
   // locked wording names the rank needed.
   if(h.CompanionRadius>0)text+=" "+Tr.Format(h.HasCompanion(rank)?"support_journal_companion":"support_journal_companion_locked",h.CompanionRadius,Tr.Get("magic_rank_"+h.CompanionRank));return text;}
   if(SupportSpellRules.IsSummon(id))return Summon(player,id,rank);
   // The legion duration is 90 s scaled by the Summoning talent duration multiplier.
   if(id=="invocar_esqueletos")return Tr.Format("support_journal_legion",SkeletonLegionRules.Stars(rank),90f*MagicTalentProvider.Instance.For(player,(int)MagicSchool.Summoning).Duration,4);
   // Computed for every remaining id, though only regeneracion and curacion_total use these
   // values.
   float regen=SupportSpellRules.RegenerationPerTick(power,rank);float seconds=SupportStatusEffects.Duration(SupportStatusKind.Regeneration);
   switch(id)
   {
    // The total is the per-tick value times the duration; for example, 2 per tick over 10 s shows
    // 20.
    case "regeneracion":return Tr.Format("support_journal_regeneration",regen,seconds,regen*seconds)+" "+Tr.Format("support_journal_companion",10f,Tr.Get("magic_rank_0"));
    case "curacion_total":return Tr.Format("support_journal_full_heal",10f,SupportParityRules.VigorPercent(rank),SupportStatusEffects.Duration(SupportStatusKind.Vigor),regen,seconds);
    case "renacer":return Tr.Format("support_journal_status_area",10f,SupportStatusEffects.Duration(SupportStatusKind.Rebirth));
    // The companion effect unlocks at rank 3.
    case "antidoto":return Tr.Get("support_journal_antidote")+" "+Tr.Format(rank>=3?"support_journal_companion":"support_journal_companion_locked",10f,Tr.Get("magic_rank_"+3));
    case "purificar":return Tr.Get("support_journal_cleanse")+" "+Tr.Get("support_journal_single");case "purificacion_area":return Tr.Get("support_journal_cleanse")+" "+Tr.Format("support_journal_area",8f);
    case "resistencia":return Tr.Format("support_journal_status_single",SupportStatusEffects.Duration(SupportStatusKind.Resistance));
    case "sangre_templada":return Tr.Format("support_journal_status_area",10f,SupportStatusEffects.Duration(SupportStatusKind.WarmBlood));
    case "purga_absoluta":return Tr.Format("support_journal_purge",SupportSpellRules.PurgeSpirit(false,false)*power,SupportSpellRules.PurgeSpirit(true,false)*power,SupportSpellRules.PurgeArea(MagicChargeRules.AreaScale(1)));
    case "espiritu_guia":return Tr.Format("support_journal_guide",300f);
   }
   // An unrecognized id yields an empty payload, and Describe still writes the line break in front
   // of it.
   return string.Empty;
  }
  private static string Summon(Player player,string id,int rank)
  {
   var profile=SupportSpellRules.Summon(id);int limit=SupportParityRules.SummonLimit(rank);
   // Saddled mounts show level, slots and the rank's summon limit, with no duration; other summons
   // scale their seconds by the Summoning talent duration.
   if(profile.Saddle)return Tr.Format("support_journal_mount",profile.Level,profile.Slots,limit);
   float seconds=profile.Seconds*MagicTalentProvider.Instance.For(player,(int)MagicSchool.Summoning).Duration;
   return Tr.Format("support_journal_summon",profile.Count,profile.Level,seconds,profile.Slots,limit);
  }
 }
}
