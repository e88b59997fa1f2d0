/*
 * Works out Touki levels, when an NPC's mantle ignites and burns out, and the charge and fatigue
 * state behind it. MkToukiRules maps armour variant prefabs to simulated levels. NpcMantleRules is
 * ticked with rank, combat state, health and time; it ignites through a ToukiReserve and sets
 * fatigue when the mantle stops. ToukiReserve wraps a ResourcePool and records whether the mantle
 * is lit, when it ignited and when fatigue ends.
 */
using System;
using PRIRONOR.Touki.Aura;
namespace PRIRONOR.Touki.Resources;
public static class MkToukiRules
{
 public const string Mk1Prefab="MT_ArmaduraMk1",Mk2Prefab="MT_ArmaduraMk2";
 public const int Mk1Level=7,Mk2Level=10;
 /// <summary>
 /// Matching is ordinal and case-sensitive; any other prefab, including null, gives 0.
 /// </summary>
 public static int SimulatedLevel(string variantPrefab)=>string.Equals(variantPrefab,Mk2Prefab,StringComparison.Ordinal)?Mk2Level:string.Equals(variantPrefab,Mk1Prefab,StringComparison.Ordinal)?Mk1Level:0;
 /// <summary>
 /// Returns whichever is higher: the own level, clamped to 1..10 and counted only when awakened, or
 /// the simulated level, clamped to 0..10. For example, awakened with own level 3 and simulated 7
 /// gives 7; not awakened with simulated 0 gives 0.
 /// </summary>
 public static int EffectiveLevel(bool awakened,int ownLevel,int simulatedLevel)=>
  Math.Max(awakened?Math.Max(1,Math.Min(Mk2Level,ownLevel)):0,Math.Max(0,Math.Min(Mk2Level,simulatedLevel)));
}
public sealed class NpcMantleRules
{
  public const int RankA=5,RankS=6;
  readonly Func<float,bool,float>_fatigue;
  public NpcMantleRules():this(null,1f){}
  public NpcMantleRules(Func<float,bool,float>fatigue):this(fatigue,1f){}
  /// <summary>
  /// A capacity of zero, below zero or NaN falls back to 1, and the reserve starts full.
  /// </summary>
  public NpcMantleRules(Func<float,bool,float>fatigue,float capacity){_fatigue=fatigue;Reserve.SetMax(capacity>0f?capacity:1f);Reserve.SetCharge(Reserve.Max);}
 public ToukiReserve Reserve{get;}=new ToukiReserve();
  public bool Active=>Reserve.MantleActive;
 public float IgnitedAt=>Reserve.IgnitedAt;
 public float FatigueUntil=>Reserve.FatigueUntil;
  public static bool HasMantle(int rank,bool melee)=>melee&&rank>=RankA;
  public static int Level(int rank)=>rank>=RankS?10:6;
  static readonly float[]Threshold={0f,0f,0f,0f,0f,.35f,.6f};
  /// <summary>
  /// Ranks are clamped to 0..6 before indexing, so rank 9 reads 0.6 and rank -2 reads 0.
  /// </summary>
  public static float ThresholdOf(int rank)=>Threshold[Math.Max(0,Math.Min(6,rank))];
  public const float FatigueMin=8f,FatigueMax=8f,FatigueFraction=.5f,FatigueEmptied=20f;
  public static float Fatigue(float secondsOn,bool emptied)=>MantleRules.Fatigue(secondsOn,emptied,FatigueMin,FatigueMax,FatigueFraction,FatigueEmptied);
  public bool Tick(int rank,bool melee,bool inCombat,float health,float now)
  => Tick(rank,melee,inCombat,health,now,MantleRules.Scale(MantleRules.Duration(Level(rank),60f,120f),1.5f));
  public bool Tick(int rank,bool melee,bool inCombat,float health,float now,float duration)
 {
  if(Active)
  {
   // Stops on timeout (at least 5 s), on leaving combat, or on losing the mantle; only the timeout
   // counts as emptied, which affects fatigue.
   if(now-IgnitedAt>=Math.Max(5f,duration)||!inCombat||!HasMantle(rank,melee)){Stop(now,now-IgnitedAt>=Math.Max(5f,duration));return true;}
   return false;
  }
  if(!HasMantle(rank,melee)||!inCombat||health>=ThresholdOf(rank))return false;
  // Ignites only when health is below the rank's threshold, with a toll of 0, so the reserve needs
  // more than 0.5 charge.
  return Reserve.TryIgnite(now,0f);
 }
  public void Stop(float now,bool emptied)
 {
  if(!Active)return;
  float a=Reserve.SecondsLit(now);
  // An injected fatigue function, if given, replaces the default formula.
  Reserve.Extinguish(now,_fatigue!=null?_fatigue(a,emptied):Fatigue(a,emptied));
 }
 float _lastRefill=float.NaN;
 public void Refill(float now,float ratePerSecond,float delay)
 {
  // The first call regenerates over 0 seconds and only records the time.
  float dt=float.IsNaN(_lastRefill)?0f:now-_lastRefill;
  _lastRefill=now;
  Reserve.Regenerate(now,dt,ratePerSecond,delay);
 }
}
public sealed class ToukiReserve
{
 readonly PRIRONOR.Foundation.Public.Resources.ResourcePool _charge=new PRIRONOR.Foundation.Public.Resources.ResourcePool();
 public float Charge=>_charge.Current;
 public float Max=>_charge.Max;
 public float LastSpendAt=>_charge.LastSpendAt;
 public bool MantleActive{get;private set;}
 public float IgnitedAt{get;private set;}=-1f;
 public float FatigueUntil{get;private set;}=-1f;
 public float FatigueDuration{get;private set;}
 public void SetMax(float max)=>_charge.SetMax(max);
 public void SetCharge(float amount)=>_charge.SetCurrent(amount);
 public float Add(float amount)=>_charge.Add(amount);
 public ToukiSpend Spend(float amount,float now)
 {
  if(!Finite(amount)||!_charge.TrySpend(amount,now))return ToukiSpend.Refused;
  // Paid and emptied only when a positive cost drains the charge to 0 or below while the mantle is
  // lit.
  return amount>0f&&MantleActive&&Charge<=0f?ToukiSpend.PaidAndEmptied:ToukiSpend.Paid;
 }
 /// <summary>
 /// Igniting needs fatigue to have ended and the charge to exceed the toll by more than 0.5; a lit
 /// mantle always passes.
 /// </summary>
 public bool CanIgnite(float now,float toll)=>MantleActive||(now>=FatigueUntil&&Charge>Math.Max(0f,toll)+.5f);
 public bool TryIgnite(float now,float toll)
 {
  // Re-igniting a lit mantle succeeds without paying the toll again.
  if(MantleActive)return true;
  if(!CanIgnite(now,toll)||Spend(Math.Max(0f,toll),now)==ToukiSpend.Refused)return false;
  MantleActive=true;IgnitedAt=now;return true;
 }
 public bool Extinguish(float now,float fatigueSeconds)
 {
  if(!MantleActive)return false;
  MantleActive=false;
  // A negative or non-finite fatigue becomes 0, so fatigue ends at once.
  FatigueDuration=Finite(fatigueSeconds)&&fatigueSeconds>0f?fatigueSeconds:0f;
  FatigueUntil=now+FatigueDuration;return true;
 }
 public float SecondsLit(float now)=>MantleActive?Math.Max(0f,now-IgnitedAt):0f;
 public float FatigueRemaining(float now)=>Math.Max(0f,FatigueUntil-now);
 /// <summary>
 /// Example: with 8 s of fatigue, 2 s after it starts this returns 6/8 = 0.75.
 /// </summary>
 public float FatigueFraction(float now)=>FatigueDuration<=0f?0f:Clamp(FatigueRemaining(now)/FatigueDuration,0f,1f);
 public void Regenerate(float now,float dt,float ratePerSecond,float delay)=>_charge.Regenerate(now,dt,ratePerSecond,delay);
 static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
 static float Clamp(float value,float min,float max){if(!Finite(value))return min;return value<min?min:value>max?max:value;}
}
