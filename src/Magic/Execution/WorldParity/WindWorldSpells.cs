/*
 * Three wind spells. WindSteps applies a world status effect to the caster, and Curtain only plays
 * visuals. Tornado fixes a center at the aim point and, every 0.5 s for 8 s, pushes and damages
 * enemies within 4.5 m of that center, then stops acting once the caster is gone or dead.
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

static class WindWorldSpells{
 internal static SpellOutcome WindSteps(Player p,MagicSpellDefinition s,MagicCastContext ctx){
  if(p==null)return SpellOutcome.Failed;
  WorldStatusEffects.Apply(p,"MT_Magic_WorldSteps");
  WindVfx.Wind(p.transform.position,Vector3.up,6f,50f,new Color(0.6f,0.9f,0.7f,0.8f));
  WindVfx.Leaves(p.transform.position+Vector3.up*0.3f,Vector3.up,4f,40);
  return SpellOutcome.Useful;
 }

 internal static SpellOutcome Tornado(Player p,MagicSpellDefinition s,MagicCastContext ctx){
  if(p==null)return SpellOutcome.Failed;
  Vector3 center=MagicFx.AimPoint(p,25f);
  TornadoVisual.Create(center,8f,false,default(Vector3));
  MagicScheduler.Repeat(0.5f,8f,()=>{
   if(p==null||p.IsDead())return;
   WindVfx.Leaves(center+Vector3.up*0.5f,Vector3.up,4f,8);
   // The push points up plus half a unit back toward the center, lifting enemies and drawing them
   // inward. For example, an enemy east of the center gets the direction (-0.5, 1, 0). Hits go
   // straight to c.Damage, not through MagicFx.Hit.
   foreach(Character c in MagicFx.EnemiesInRadius(p,center,4.5f)){if(c==null||c.IsDead())continue;HitData h=new HitData{m_point=c.GetCenterPoint(),m_dir=Vector3.up+(center-c.transform.position).normalized*0.5f,m_pushForce=15f,m_staggerMultiplier=1.2f};h.m_damage=MagicFx.Damage(ctx.Power,MagicPowerRules.Base(3)*0.1f);h.SetAttacker(p);c.Damage(h);}
  });
  return SpellOutcome.Useful;
 }

 internal static SpellOutcome Curtain(Player p,MagicSpellDefinition s,MagicCastContext ctx){
  if(p==null)return SpellOutcome.Failed;
  WindVfx.Wind(p.transform.position+Vector3.up,Vector3.up,4f,60f,new Color(0.8f,0.95f,0.9f,0.8f));
  MagicFx.Visual("vfx_Demister",p.transform.position,1.5f);
  return SpellOutcome.Useful;
 }
}
