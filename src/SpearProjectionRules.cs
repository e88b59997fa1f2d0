/*
 * Maps spear art ids to kind indexes and gates each kind by mastery rank. Kinds 0–3 need ranks 2,
 * 3, 4 and 2. Lightning also needs the Eikthyr flag, because | binds tighter than &&. Fire charges
 * are 10 plus 2 per rank above 4, capped at rank 7, so rank 6 gives 14.
 */
using PRIRONOR.Weapons.Progression;using System;namespace PRIRONOR.Weapons.Spears{internal static class SpearProjectionRules{internal static readonly string[] Ids={"spear_air","spear_water","spear_fire","spear_lightning"};internal const float Cooldown=18,FireShare=.25f;
internal static int Kind(string id)=>id==null?-1:Array.IndexOf(Ids,id);
internal static int RequiredRank(int kind)=>kind==3?2:kind+2;
internal static bool Unlocked(int kind,int rank,bool eikthyrDefeated)=>kind>=0&&kind<Ids.Length&&rank>=RequiredRank(kind)&&kind!=3|eikthyrDefeated;
internal static int Charges(int kind,int rank)=>kind==2?10+2*Math.Max(0,Math.Min(7,rank)-RequiredRank(kind)):PRIRONOR.Weapons.Techniques.Rules.ChargedArtRules.PhysicalCharges(rank);
internal static bool Intercepts(bool localOwner,bool spear,bool projectile,bool consumesItem,bool armed)=>localOwner&spear&projectile&consumesItem&armed;}}
