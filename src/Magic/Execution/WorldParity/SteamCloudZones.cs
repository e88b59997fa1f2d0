/*
 * Keeps two timed lists of smoke areas that stop creatures from sensing targets. A plain zone
 * hides only the local player, whenever that player or the observing creature stands inside it. A
 * combat zone stores its caster's network id, and creatures hostile to that caster lose sight of
 * any target beyond a range that shrinks as the smoke thickens. SteamCloudSightRule applies both
 * kinds to sight, while the hearing postfix applies only the plain zones. Expired entries are
 * removed lazily whenever a list is scanned.
 */
namespace PRIRONOR.Magic.Execution.WorldParity;
using System;using System.Collections.Generic;using HarmonyLib;using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.SupportParity;

static class SteamCloudZones{
 private struct CombatZone{public Vector3 Center;public float Radius;public float Until;public ZDOID Caster;}
 private struct Zone{public Vector3 Center;public float Radius;public float Until;}
 private static readonly List<Zone> Zones=new List<Zone>();
 private static readonly List<CombatZone> CombatZones=new List<CombatZone>(16);

 internal static bool AnyCombatZone=>CombatZones.Count!=0;

 internal static void ClearCombat(){CombatZones.Clear();}

 internal static void AddCombat(Vector3 center,float radius,float duration,ZDOID caster){
  // Expired zones are pruned first so they don't count toward the cap of 64. A zone added once the
  // cap is reached is dropped without notice.
  for(int i=CombatZones.Count-1;i>=0;i--)if(Time.time>=CombatZones[i].Until)CombatZones.RemoveAt(i);
  if(CombatZones.Count>=64)return;
  CombatZones.Add(new CombatZone{Center=center,Radius=radius,Until=Time.time+duration,Caster=caster});
 }

 internal static bool BlocksCombat(Character observer,Character target){
  if(observer==null||target==null||ZNetScene.instance==null)return false;
  for(int i=CombatZones.Count-1;i>=0;i--){
   CombatZone zone=CombatZones[i];
   if(Time.time>=zone.Until){CombatZones.RemoveAt(i);continue;}
   // The caster is looked up again on every check. A zone whose caster is not loaded or is not a
   // Player blocks nothing.
   GameObject instance=ZNetScene.instance.FindInstance(zone.Caster);
   Player caster=instance!=null?instance.GetComponent<Player>():null;
   if(caster==null||!SupportSpellTargets.IsEnemy(caster,observer))continue;
   // Opacity is measured at whichever of the observer or the target is nearer to the zone's
   // center, together with the time the zone has left.
   float opacity=MagicInteractionRules.SmokeOpacity(Mathf.Min(Vector3.Distance(observer.transform.position,zone.Center),Vector3.Distance(target.transform.position,zone.Center)),zone.Radius,zone.Until-Time.time);
   // Sight shrinks from 30 m at opacity 0 to 2 m at full opacity. For example, opacity 0.5 gives
   // 16 m, so targets more than 16 m away are hidden.
   float sight=Mathf.Lerp(30f,2f,opacity);
   if(opacity>0f&&(observer.transform.position-target.transform.position).sqrMagnitude>sight*sight)return true;
  }
  return false;
 }

 internal static void Add(Vector3 center,float radius,float duration){
  Zones.Add(new Zone{Center=center,Radius=radius,Until=Time.time+duration});
 }

 internal static bool Inside(Vector3 pos){
  for(int i=Zones.Count-1;i>=0;i--){
   Zone zone=Zones[i];
   if(Time.time>zone.Until){Zones.RemoveAt(i);continue;}
   if((pos-zone.Center).sqrMagnitude<=zone.Radius*zone.Radius)return true;
  }
  return false;
 }

 internal static bool Blocks(Vector3 observer,Character target){
  // Only the local player can be hidden by plain zones. The Zones.Count test skips both scans when
  // the list is empty.
  return target!=null&&target==Player.m_localPlayer&&Zones.Count>0&&(Inside(target.transform.position)||Inside(observer));
 }
}

sealed class SteamCloudSightRule:INpcSightRule{
 internal const int Order=20;

 public bool Blocks(BaseAI __instance,Character target){
  // AnyCombatZone short-circuits, so the Character lookup and the combat scan run only while
  // combat zones exist.
  return SteamCloudZones.Blocks(__instance.transform.position,target)||SteamCloudZones.AnyCombatZone&&SteamCloudZones.BlocksCombat(__instance.GetComponent<Character>(),target);
 }
}

[HarmonyPatch(typeof(BaseAI),"CanHearTarget",new Type[]{typeof(Character)})]
static class SteamCloudHearingPatch{
 private static void Postfix(BaseAI __instance,Character target,ref bool __result){
  // The postfix can only turn an audible target into an inaudible one, never the reverse.
  if(__result&&SteamCloudZones.Blocks(__instance.transform.position,target))__result=false;
 }
}
