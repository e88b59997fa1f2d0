/*
 * Makes a thrown projectile home in on hostile characters and splash its hit onto nearby ones.
 * Attach installs SpearProjectionFlight on a spawned Projectile and flattens its flight. While the
 * local player owns the shot, FixedUpdate bends the velocity toward the nearest foe it can
 * acquire. The Harmony prefix and postfix around Projectile.OnHit catch the call that first sets
 * the hit flag and pass that contact to Impact on the flight and the visual. The flight's Impact
 * runs once: it damages hostiles in the splash radius with clones of the stored hit, then disables
 * the component.
 */
using PRIRONOR.Weapons.Runtime;using PRIRONOR.Weapons.WeaponArts;using System;using System.Collections.Generic;using HarmonyLib;using UnityEngine;namespace PRIRONOR.Weapons.Spears{[HarmonyPatch(typeof(Projectile),"OnHit",typeof(Collider),typeof(Vector3),typeof(bool),typeof(Vector3))]internal static class SpearProjectionImpact{internal struct ImpactState{internal bool WasHit;internal bool Owned;internal SpearProjectionFlight Flight;internal SpearProjectionVisual Visual;}
/// <summary>
/// Reads the projectile's private hit flag, so the patch can compare its value before and after
/// OnHit.
/// </summary>
static readonly AccessTools.FieldRef<Projectile,bool> DidHit=AccessTools.FieldRefAccess<Projectile,bool>("m_didHit");
/// <summary>
/// Samples state before the original OnHit runs, including whether the flight still had authority,
/// so Impact judges ownership at the moment of contact.
/// </summary>
static void Prefix(Projectile __instance,out ImpactState __state)
{SpearProjectionFlight f=__instance.GetComponent<SpearProjectionFlight>();__state=new ImpactState{WasHit=DidHit(__instance),Flight=f,Owned=f!=null&&f.HasAuthority,Visual=__instance.GetComponent<SpearProjectionVisual>()};}
/// <summary>
/// Acts only when the hit flag changes from false to true. A call that hits nothing, or any call on
/// a projectile that was already hit, causes no splash or impact visual.
/// </summary>
static void Postfix(Projectile __instance,Collider collider,Vector3 hitPoint,Vector3 normal,ImpactState __state)
{if(!__state.WasHit&&DidHit(__instance)){__state.Flight?.Impact(collider,hitPoint,normal,__state.Owned);__state.Visual?.Impact(hitPoint);}}}

/// <summary>
/// _ended latches once Impact has run, which removes authority, so steering and a second splash
/// both stop.
/// </summary>
internal sealed class SpearProjectionFlight:MonoBehaviour
{const float TurnRate=SpearProjectionFlightRules.TurnDegrees;static readonly AccessTools.FieldRef<Projectile,Vector3> Velocity=AccessTools.FieldRefAccess<Projectile,Vector3>("m_vel");
/// <summary>
/// _target persists between scans and may be null. _nextSearch holds the time of the next rescan.
/// </summary>
Projectile _projectile;ZNetView _view;Player _owner;HitData _hit;Character _target;float _nextSearch;bool _ended;int _kind;
/// <summary>
/// Keeps a clone of the hit as the template for splash damage. Zero gravity and drag keep the line
/// straight until homing turns it. The ray radius is raised to at least 0.4, and area damage and
/// mid-flight hits are switched off.
/// </summary>
internal static void Attach(Projectile projectile,Player owner,HitData hit,int kind)
{SpearProjectionFlight f=projectile.gameObject.AddComponent<SpearProjectionFlight>();f._projectile=projectile;f._view=projectile.GetComponent<ZNetView>();f._owner=owner;f._hit=hit.Clone();f._kind=kind;projectile.m_gravity=0;projectile.m_drag=0;projectile.m_rayRadius=Mathf.Max(projectile.m_rayRadius,SpearProjectionFlightRules.CollisionRadius);projectile.m_aoe=0;projectile.m_hitMidFlight=false;}
/// <summary>
/// Authority needs a shot that has not ended, a living owner, and this client owning the network
/// view. Speeds under 0.01 are skipped because heading divides by speed.
/// </summary>
bool Owns=>!_ended&&_owner!=null&&!_owner.IsDead()&&_view!=null&&_view.IsOwner();internal bool HasAuthority=>Owns;void FixedUpdate()
{if(!Owns)return;Vector3 velocity=Velocity(_projectile);float speed=velocity.magnitude;if(speed<.01f)return;Vector3 heading=velocity/speed;
// Rescans at most every 0.1 s and drops the old target first. A candidate must be hostile, inside
// the corridor that CanAcquire checks, nearer than the best so far by squared distance, and in
// clear line of sight.
if(Time.time>=_nextSearch)
{_nextSearch=Time.time+.1f;_target=null;float best=float.MaxValue;List<Character> all=SwordQuery.All;for(int i=0;i<all.Count;i++)
{Character c=all[i];if(!WeaponArtExecution.Hostile(_owner,c))continue;Vector3 delta=c.GetCenterPoint()-transform.position;float along=Vector3.Dot(delta,heading),sideSq=(delta-heading*along).sqrMagnitude;float distance=delta.sqrMagnitude;
if(SpearProjectionFlightRules.CanAcquire(along,sideSq)&&distance<best&&!Physics.Linecast(transform.position,c.GetCenterPoint(),WeaponArtExecution.Obstacles,QueryTriggerInteraction.Ignore)){_target=c;best=distance;}}}
// Between scans the kept target is checked again. Steering pauses if the target is no longer
// hostile, has fallen behind the heading, or is blocked.
if(!WeaponArtExecution.Hostile(_owner,_target))return;Vector3 to=_target.GetCenterPoint()-transform.position;if(Vector3.Dot(to,heading)<=0||Physics.Linecast(transform.position,_target.GetCenterPoint(),WeaponArtExecution.Obstacles,QueryTriggerInteraction.Ignore))return;
// Turns the heading by at most TurnRate degrees per second and keeps the original speed. At 65
// deg/s with a 0.02 s step, that is 1.3 degrees per tick.
Velocity(_projectile)=Vector3.RotateTowards(heading,to.normalized,TurnRate*Mathf.Deg2Rad*Time.fixedDeltaTime,0)*speed;}
/// <summary>
/// Resolves the direct hit through Projectile.FindHitObject, then through the collider's parents,
/// and leaves it out of the splash. The origin sits 0.06 along the surface normal so that
/// line-of-sight checks do not start inside the struck surface.
/// </summary>
internal void Impact(Collider collider,Vector3 point,Vector3 normal,bool ownedAtContact)
{if(!ownedAtContact||_ended||_owner==null||_owner.IsDead())return;_ended=true;Character direct=collider==null?null:Projectile.FindHitObject(collider)?.GetComponent<Character>();if(direct==null&&collider!=null)direct=collider.GetComponentInParent<Character>();Vector3 origin=point+normal.normalized*.06f;
// Each splash victim gets its own clone, aimed at its centre and marked as derived from the
// original attack id.
List<Character> all=SwordQuery.All;for(int i=0;i<all.Count;i++)
{Character c=all[i];if(c==direct||!WeaponArtExecution.Hostile(_owner,c))continue;Vector3 aim=c.GetCenterPoint();if(!SpearProjectionFlightRules.InSplash((aim-point).sqrMagnitude,c.GetRadius())||Physics.Linecast(origin,aim,WeaponArtExecution.Obstacles,QueryTriggerInteraction.Ignore))continue;HitData hit=_hit.Clone();hit.m_point=aim;hit.m_dir=(aim-point).normalized;hit.m_hitCollider=c.GetComponent<Collider>();PRIRONOR.Foundation.Public.Combat.BasicAttackClassification.MarkDerived(hit,PRIRONOR.Foundation.Public.Combat.BasicAttackClassification.AttackId(_hit));
// Fire shots add ember stacks before talents and damage are applied.
if(_kind==2)SpearEmberStacks.Apply(_owner,c,hit);PRIRONOR.Weapons.Talents.WeaponTalents.Hit(_owner,c,hit,true);c.Damage(hit);}
// Disabling the component stops FixedUpdate from running after impact.
enabled=false;}}
internal static class SpearProjectionFlightRules{internal const float CollisionRadius=.4f,ImpactRadius=1.8f,TurnDegrees=65,HomingRange=16,HomingWidth=3;
/// <summary>
/// Accepts targets ahead of the shot, up to 16 along the heading and within 3 to the side. For
/// example, along 10 and side 2 gives 4 &lt;= 9 and passes, while any along &lt;= 0 fails.
/// </summary>
internal static bool CanAcquire(float along,float sideSquared)=>along>0&&along<=HomingRange&&sideSquared>=0&&sideSquared<=HomingWidth*HomingWidth;
/// <summary>
/// Reach grows with the target's radius, and a negative radius counts as zero. A radius of 0.5
/// gives a reach of 2.3, so squared distances up to 5.29 count.
/// </summary>
internal static bool InSplash(float distanceSquared,float targetRadius){float reach=ImpactRadius+Math.Max(0,targetRadius);return distanceSquared>=0&&distanceSquared<=reach*reach;}}
}
