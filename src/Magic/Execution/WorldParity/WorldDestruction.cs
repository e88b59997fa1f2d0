/*
 * Area helpers that let spells chop trees and damage building pieces. Each helper overlap-tests a
 * sphere into a shared buffer, counts each parent object once, and deals a HitData attributed to
 * the player under ElementalMagic. NearestTrees hits at most max TreeBase objects, nearest first.
 * DamageTrees hits every tree-like destructible in range, and DamageStructures hits each
 * WearNTear. The tree helpers check ward access once at the center, while DamageStructures checks
 * it for each piece. The static buffers are reused by every call and cleared afterwards.
 */
namespace PRIRONOR.Magic.Execution.WorldParity;
using System;using System.Collections.Generic;using HarmonyLib;using Jotunn.Managers;using UnityEngine;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.CastingPresentation;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.SupportParity;

using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Magic.Execution.Utility;

static class WorldDestruction{
 /// <summary>
 /// At most 128 colliders are collected per call, and overlaps beyond that are not seen.
 /// </summary>
 private static readonly Collider[] Buffer=new Collider[128];
 private static readonly List<TreeBase> TreeList=new List<TreeBase>(32);
 private static readonly HashSet<IDestructible> SeenDestructibles=new HashSet<IDestructible>();
 private static readonly HashSet<WearNTear> SeenWear=new HashSet<WearNTear>();
 internal static void NearestTrees(Player player,Vector3 center,float radius,float chop,int max){
  if(player==null||max<=0)return;
  if(!PrivateArea.CheckAccess(center,0f,false,false))return;
  int mask=LayerMask.GetMask("Default","static_solid");
  int count=Physics.OverlapSphereNonAlloc(center,radius,Buffer,mask,QueryTriggerInteraction.Collide);
  TreeList.Clear();
  for(int i=0;i<count;i++){TreeBase tree=Buffer[i]!=null?Buffer[i].GetComponentInParent<TreeBase>():null;if(tree!=null&&!TreeList.Contains(tree))TreeList.Add(tree);}
  // The trees are sorted by squared distance to the center, so the cap of max keeps the closest
  // ones.
  TreeList.Sort((a,b)=>(a.transform.position-center).sqrMagnitude.CompareTo((b.transform.position-center).sqrMagnitude));
  for(int i=0;i<TreeList.Count&&i<max;i++){
   Vector3 point=TreeList[i].transform.position;
   // The hit direction points from the center outward. It falls back to up when the tree sits
   // within about 3 cm of the center, to avoid normalizing a zero vector.
   HitData hit=new HitData();hit.m_point=point;hit.m_dir=(point-center).sqrMagnitude>0.001f?(point-center).normalized:Vector3.up;hit.m_toolTier=10;hit.m_damage.m_chop=chop;hit.m_skill=Skills.SkillType.ElementalMagic;hit.SetAttacker(player);
   TreeList[i].Damage(hit);
  }
  TreeList.Clear();
 }
 internal static void DamageTrees(Player player,Vector3 center,float radius,float chop){
  if(player==null||chop<=0f)return;
  if(!PrivateArea.CheckAccess(center,0f,false,false))return;
  int mask=LayerMask.GetMask("Default","static_solid");
  int count=Physics.OverlapSphereNonAlloc(center,radius,Buffer,mask,QueryTriggerInteraction.Collide);
  SeenDestructibles.Clear();
  for(int i=0;i<count;i++){
   if(Buffer[i]==null)continue;
   IDestructible d=Buffer[i].GetComponentInParent<IDestructible>();
   if(d==null||!SeenDestructibles.Add(d))continue;
   bool isTree=d is TreeBase||d is TreeLog;
   Destructible dest=d as Destructible;
   // A Destructible whose type is Tree counts as well, in addition to TreeBase and TreeLog.
   isTree=isTree||dest!=null&&dest.GetDestructibleType()==DestructibleType.Tree;
   if(!isTree)continue;
   // The hit point is the transform of the collider that was found, not of its destructible
   // parent.
   Vector3 point=Buffer[i].transform.position;
   HitData hit=new HitData();hit.m_point=point;hit.m_dir=(point-center).sqrMagnitude>0.001f?(point-center).normalized:Vector3.up;hit.m_toolTier=10;hit.m_damage.m_chop=chop;hit.m_skill=Skills.SkillType.ElementalMagic;hit.SetAttacker(player);
   d.Damage(hit);
  }
  SeenDestructibles.Clear();
 }
 internal static void DamageStructures(Player player,Vector3 center,float radius,float damage){
  if(player==null||damage<=0f)return;
  int mask=LayerMask.GetMask("piece");
  int count=Physics.OverlapSphereNonAlloc(center,radius,Buffer,mask,QueryTriggerInteraction.Collide);
  SeenWear.Clear();
  for(int i=0;i<count;i++){
   if(Buffer[i]==null)continue;
   WearNTear piece=Buffer[i].GetComponentInParent<WearNTear>();
   // A warded piece is skipped while unwarded pieces in the same radius still take damage. Each
   // piece is hit once, even when it has several colliders.
   if(piece==null||!SeenWear.Add(piece)||!PrivateArea.CheckAccess(piece.transform.position,0f,false,false))continue;
   // Equal blunt, chop and pickaxe damage at tool tier 100, so the piece receives the amount in
   // every one of those damage types.
   HitData hit=new HitData();hit.m_point=piece.transform.position;hit.m_dir=(piece.transform.position-center).sqrMagnitude>0.001f?(piece.transform.position-center).normalized:Vector3.up;hit.m_toolTier=100;hit.m_damage.m_blunt=damage;hit.m_damage.m_chop=damage;hit.m_damage.m_pickaxe=damage;hit.m_skill=Skills.SkillType.ElementalMagic;hit.SetAttacker(player);
   piece.Damage(hit);
  }
  SeenWear.Clear();
 }
}
