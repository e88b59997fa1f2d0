/*
 * Weather spells that force an environment around the caster for a set time and share it with
 * other peers. ForceWeather plays the gesture and applies the weather locally. It then sends the
 * caster's position, the environment name and the duration over a routed RPC to everybody, and
 * each receiver applies it only when its own player is within 300 m. Each application schedules
 * its own return to unforced weather. The power variants scale their duration by school rank and
 * show a timer, and several spells add periodic damage or status ticks through MagicScheduler.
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

static class WeatherWorldSpells{
 private const string RpcName="MT_Magic_WeatherRpc";
 private static bool _rpcRegistered;
 private static ZRoutedRpc _rpcInstance;

 internal static void EnsureRpc(){
  // Registration is deferred until the routed RPC system exists and done once per routed RPC instance.
  if((_rpcRegistered&&_rpcInstance==ZRoutedRpc.instance)||ZRoutedRpc.instance==null)return;
  ZRoutedRpc.instance.Register<Vector3,string,float>(RpcName,OnWeatherReceived);
  _rpcRegistered=true;_rpcInstance=ZRoutedRpc.instance;
 }

 internal static float Scaled(MagicSpellDefinition s,MagicCastContext ctx,float seconds){
  if(s==null)return seconds;
  // A null spell leaves the duration unscaled. Otherwise the scale comes from the caster's rank
  // compared with the spell's required rank.
  return seconds*MagicGrandSpellRules.DurationScale(ctx.SchoolRank,s.RequiredRank);
 }
 /// <summary>
 /// Returns the scaled duration so that callers can run their periodic effects for the same span as
 /// the weather.
 /// </summary>
 internal static float ForcePowerWeather(Player p,MagicSpellDefinition s,MagicCastContext ctx,string env,float seconds){
  float duration=Scaled(s,ctx,seconds);
  ForceWeather(p,env,duration);
  WorldStatusEffects.ShowPowerTimer(p,s,duration);
  return duration;
 }

 internal static void ForceWeather(Player p,string env,float seconds){
  EnsureRpc();
  WeatherGesture.Play(p,env);
  ApplyWeather(p!=null?p.transform.position:Vector3.zero,env,seconds);
  // With a null player the weather is applied locally at the origin but is not broadcast.
  if(ZRoutedRpc.instance!=null&&p!=null){
   MagicProfiler.CountRpc();
   ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody,RpcName,p.transform.position,env,seconds);
  }
 }

 private static void OnWeatherReceived(long sender,Vector3 center,string env,float seconds){ApplyWeather(center,env,seconds);}

 private static void ApplyWeather(Vector3 center,string env,float seconds){
  if(EnvMan.instance==null)return;
  Player local=Player.m_localPlayer;
  if(local==null||Vector3.Distance(local.transform.position,center)>300f)return;
  // "Clear" is resolved on each peer from the biome of that peer's own player. Two players in
  // different biomes may therefore get different clear environments.
  string resolved=env=="Clear"?GetClearForBiome(local.GetCurrentBiome()):env;
  EnvMan.instance.SetForceEnvironment(resolved);
  // An empty name turns forcing off without an instant switch.
  if(!string.IsNullOrEmpty(resolved))EnvMan.instance.ForceInstantEnvironmentSwitch();
  // The reset clears the forced environment whichever cast set it. A duration of zero or less
  // schedules no reset, so the weather stays forced.
  if(seconds>0f)MagicScheduler.After(seconds,()=>{if(EnvMan.instance!=null){EnvMan.instance.SetForceEnvironment("");EnvMan.instance.ForceInstantEnvironmentSwitch();}});
 }

 private static string GetClearForBiome(Heightmap.Biome biome){
  switch(biome){
   case Heightmap.Biome.Mountain:
   case Heightmap.Biome.DeepNorth:return "Twilight_Clear";
   case Heightmap.Biome.Mistlands:return "Mistlands_clear";
   case Heightmap.Biome.Plains:return "Heath clear";
   default:return "Clear";
  }
 }
 internal static SpellOutcome Clear(Player p,MagicSpellDefinition s,MagicCastContext ctx){
  if(p==null)return SpellOutcome.Failed;
  // A fixed 300 s that is neither rank-scaled nor shown on the power timer.
  ForceWeather(p,"Clear",300f);
  WindVfx.Wind(p.transform.position,Vector3.up,8f,60f,new Color(0.9f,0.95f,1f,0.8f));
  return SpellOutcome.Useful;
 }

 internal static SpellOutcome Cloud(Player p,MagicSpellDefinition s,MagicCastContext ctx){
  if(p==null)return SpellOutcome.Failed;
  ForceWeather(p,"Rain",90f);
  return SpellOutcome.Useful;
 }

 internal static SpellOutcome Deluge(Player p,MagicSpellDefinition s,MagicCastContext ctx){
  if(p==null)return SpellOutcome.Failed;
  float d=ForcePowerWeather(p,s,ctx,"Rain",90f);
  WaterVisuals.Deluge(p.transform.position);
  // Every 2 s for the scaled duration, enemies within 25 m of the caster's current position are
  // slowed and given Wet. The ticks stop having any effect once the caster is gone or dead.
  MagicScheduler.Repeat(2f,d,()=>{if(p==null||p.IsDead())return;foreach(Character c in MagicFx.EnemiesInRadius(p,p.transform.position,25f)){MagicSlowStatusEffect.Apply(c,0.3f,4f);MagicFx.AddStatus(c,"Wet");}});
  return SpellOutcome.Useful;
 }

 internal static SpellOutcome Blizzard(Player p,MagicSpellDefinition s,MagicCastContext ctx){
  if(p==null)return SpellOutcome.Failed;
  float d=ForcePowerWeather(p,s,ctx,"SnowStorm",60f);
  WaterVisuals.Blizzard(p.transform.position);
  // Damage is computed once at cast time from ctx.Power, so every tick deals the same amount.
  HitData.DamageTypes dmg=MagicFx.Damage(ctx.Power,0f,0f,0f,0f,MagicPowerRules.Base(3)*0.1f);
  // One PracticeOnce is shared by all ticks, and every hit result is passed to it.
  SpellEffectRegistry.PracticeOnce practice=new SpellEffectRegistry.PracticeOnce(p,s);
  MagicScheduler.Repeat(2f,d,()=>{if(p==null||p.IsDead())return;foreach(Character c in MagicFx.EnemiesInRadius(p,p.transform.position,20f))practice.Hit(MagicFx.Hit(p,c,dmg,0f,1f));});
  return SpellOutcome.Fired;
 }

 internal static SpellOutcome Thunderstorm(Player p,MagicSpellDefinition s,MagicCastContext ctx){
  if(p==null)return SpellOutcome.Failed;
  ForceWeather(p,"ThunderStorm",90f);
  // The strike center is fixed at the aim point at cast time, while the storm weather lasts 90 s.
  // The strikes themselves run for only 20 s.
  Vector3 center=MagicFx.AimPoint(p,25f);
  MagicScheduler.Repeat(2f,20f,()=>{
   if(p==null||p.IsDead())return;
   // Each strike lands at a random point within 12 m of the center, with its height snapped to the
   // ground.
   Vector3 at=center+UnityEngine.Random.insideUnitSphere*12f;at.y=MagicFx.GroundY(at);
   MagicFx.Visual("vfx_eikthyr_lightning",at,1.5f);
   MagicFx.DamageArea(p,ctx,at,4f,MagicFx.Damage(ctx.Power,0f,0f,0f,0f,0f,MagicPowerRules.Base(4)*0.8f),25f,2f,s);
  });
  return SpellOutcome.Useful;
 }

 internal static SpellOutcome Hurricane(Player p,MagicSpellDefinition s,MagicCastContext ctx){
  if(p==null)return SpellOutcome.Failed;
  ForceWeather(p,"ThunderStorm",120f);
  // The center is captured once, so the damage and tree chopping stay where the cast happened even
  // if the caster moves.
  Vector3 center=p.transform.position;
  MagicScheduler.Repeat(1.5f,20f,()=>{
   if(p==null||p.IsDead())return;
   MagicFx.DamageArea(p,ctx,center,18f,MagicFx.Damage(ctx.Power,0f,MagicPowerRules.Base(6)*0.2f,0f,0f,0f),30f,2f,s);
   WorldDestruction.DamageTrees(p,center,18f,400f);
  });
  return SpellOutcome.Useful;
 }
}
