/*
 * Links a player to a tamed creature that follows them. While the link holds, a quarter of each
 * non-player hit on the creature is redirected to the caster as a separate hit, and the creature
 * takes the remaining three quarters. Begin checks eligibility, starts a UtilitySpellSession with
 * Tick and Cleanup as its callbacks, and records both bodies in a shared static map.
 * BeforeMitigation is the damage hook. It serves VitalLinkAuthority's receiver first, then the
 * local link. Redirected copies are tracked so the hook ignores them when they come back through
 * it.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Presentation.Vfx;
namespace PRIRONOR.Magic.Execution
{
 internal sealed class VitalLinkSession
 {
  /// <summary>
  /// Keyed by Unity instance ID; the caster and the target both map to the same session, which
  /// stops either of them joining a second link.
  /// </summary>
  private static readonly Dictionary<int,VitalLinkSession> Participants=new Dictionary<int,VitalLinkSession>();
  /// <summary>
  /// Holds only the copies currently being dealt by Transfer, so a copy that re-enters
  /// BeforeMitigation is not split again.
  /// </summary>
  private static readonly HashSet<HitData> Derived=new HashSet<HitData>();
  /// <summary>
  /// Bound once to Character's non-public RPC_Damage, so that damage on the owning client can be
  /// applied directly.
  /// </summary>
  private static readonly System.Action<Character,long,HitData>NativeDamage=AccessTools.MethodDelegate<System.Action<Character,long,HitData>>(AccessTools.Method(typeof(Character),"RPC_Damage"));
  private readonly Player _caster;private readonly Character _target;private readonly MonsterAI _ai;
  private readonly int _casterId;private readonly int _targetId;
  /// <summary>
  /// _outside counts the consecutive seconds the pair spends out of range; _visual times the
  /// periodic heal effect.
  /// </summary>
  private UtilitySpellSession _session;private float _outside;private float _visual;private readonly PRIRONOR.Magic.Execution.Spells.SpellEffectRegistry.PracticeOnce _practice;
  internal static bool Contains(Character body)=>body!=null&&Participants.ContainsKey(body.GetInstanceID());
  private VitalLinkSession(Player caster,Character target,MagicSpellDefinition spell){_caster=caster;_target=target;_ai=target.GetComponent<MonsterAI>();_casterId=caster.GetInstanceID();_targetId=target.GetInstanceID();_practice=new PRIRONOR.Magic.Execution.Spells.SpellEffectRegistry.PracticeOnce(caster,spell);}
  internal static bool Eligible(Player caster,Character target)
  {
   // Both bodies must be owned locally, the caster must have PvP off, neither may be busy with
   // VitalLinkAuthority or already linked, and the target must be tamed and following this caster.
   if(caster==null||target==null||target==caster||target.IsDead()||!target.IsTamed()||!caster.IsOwner()||!target.IsOwner()||caster.IsPVPEnabled()||VitalLinkAuthority.Endpoint(caster).Busy||VitalLinkAuthority.Endpoint(target).Busy||Participants.ContainsKey(caster.GetInstanceID())||Participants.ContainsKey(target.GetInstanceID()))return false;
   MonsterAI ai=target.GetComponent<MonsterAI>();return ai!=null&&ai.GetFollowTarget()==caster.gameObject;
  }
  internal static bool Begin(Player caster,Character target,MagicSpellDefinition spell,MagicCastContext context)
  {
   if(!Eligible(caster,target))return false;
   VitalLinkSession link=new VitalLinkSession(caster,target,spell);
   link._session=UtilitySpellSession.Start(caster,spell,context,LifeTransferRules.LinkDuration(context.SchoolRank),1.5f,link.Tick,link.Cleanup);
   // If the session fails to start, nothing is registered and no tether is drawn.
   if(link._session==null)return false;
   // Dictionary.Add would throw on a duplicate key; Eligible has already checked that neither ID
   // is present.
   Participants.Add(caster.GetInstanceID(),link);Participants.Add(target.GetInstanceID(),link);
   LifeTetherView.Set(caster,target,false);MagicFx.Visual("vfx_Potion_health_medium",target.GetCenterPoint(),0.5f);return true;
  }
  private bool Valid()=>_caster!=null&&_target!=null&&!_caster.IsDead()&&!_target.IsDead()&&!_caster.IsTeleporting()&&!_target.IsTeleporting()&&_caster.IsOwner()&&_target.IsOwner()&&!_caster.IsPVPEnabled()&&_target.IsTamed()&&_ai!=null&&_ai.GetFollowTarget()==_caster.gameObject;
  private bool Tick(float dt)
  {
   if(!Valid())return false;
   // 400 is 20 squared, so this tests a distance over 20 m. Any frame back in range resets the
   // counter; at dt 0.25, four straight frames out of range reach 1 s and end the link.
   _outside=(_caster.transform.position-_target.transform.position).sqrMagnitude>400f?_outside+dt:0;
   if(_outside>=1f)return false;
   _visual+=dt;if(_visual>=2f){_visual=0;MagicFx.Visual("vfx_Potion_health_medium",_target.GetCenterPoint(),0.3f);}
   return true;
  }
  private void Cleanup()
  {
   LifeTetherView.Set(_caster,null,false);
   // An entry is removed only while it still points at this session, so a late cleanup cannot drop
   // a newer link's entries.
   VitalLinkSession current;if(Participants.TryGetValue(_casterId,out current)&&ReferenceEquals(current,this))Participants.Remove(_casterId);
   if(Participants.TryGetValue(_targetId,out current)&&ReferenceEquals(current,this))Participants.Remove(_targetId);
  }
  internal static void BeforeMitigation(Character victim,HitData hit)
  {
   // Skips our own redirected copies, hits already marked derived, hits without an attacker, hits
   // with no positive damage, and, on the next line, hits from any player.
   if(hit==null||Derived.Contains(hit)||BasicAttackClassification.IsDerived(hit)||hit.GetAttacker()==null||hit.GetTotalDamage()<=0)return;
   Character attacker=hit.GetAttacker();if(attacker.IsPlayer())return;Player receiver;
   // An authority-provided receiver takes precedence, and the local link is not consulted for that
   // hit.
   if(VitalLinkAuthority.TryReceiver(victim,out receiver)){Transfer(receiver,hit);VitalLinkAuthority.NotifyUsed(victim,receiver);return;}
   // Only hits on the link's target are split; damage to the caster passes through untouched.
   VitalLinkSession link;if(!Participants.TryGetValue(victim.GetInstanceID(),out link)||!ReferenceEquals(victim,link._target))return;
   // A link found invalid during a hit is stopped, and that hit is left whole.
   if(!link.Valid()){link._session.Stop();return;}
   if(ReferenceEquals(attacker,link._caster)||attacker.IsPlayer())return;
   Transfer(link._caster,hit);LifeTetherView.Pulse(link._caster);link._practice.Hit(true);
  }
  private static void Transfer(Player caster,HitData hit)
  {
   // Example: a 100-damage hit becomes 75 on the creature and a 25-damage copy on the caster. The
   // copy has no attacker, status effect, push, life return, skill gain, eitr or weak spot. It
   // lands at the caster's centre, cannot be dodged but can be blocked, and carries the original
   // attack id.
   HitData copy=hit.Clone();
   copy.m_damage.Modify(0.25f);hit.m_damage.Modify(0.75f);copy.m_attacker=ZDOID.None;copy.m_backstabBonus=1;
   copy.m_statusEffectHash=0;copy.m_pushForce=0;copy.m_healthReturn=0;copy.m_skillRaiseAmount=0;copy.m_eitrAdd=0;copy.m_weakSpot=-1;copy.m_hitCollider=null;
   copy.m_point=caster.GetCenterPoint();copy.m_dodgeable=false;copy.m_blockable=true;BasicAttackClassification.MarkDerived(copy,BasicAttackClassification.AttackId(hit));Derived.Add(copy);
   // The owning client calls RPC_Damage with the caster's owner id, and any other client goes
   // through Damage. The finally block clears the copy from Derived even if applying it throws.
   try{if(caster.IsOwner())NativeDamage(caster,caster.GetOwner(),copy);else caster.Damage(copy);}finally{Derived.Remove(copy);}
  }
 }
}
