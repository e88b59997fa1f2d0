/*
 * Lets a caster grab a loose log or dropped item, registered as the "mover_objeto" spell effect.
 * Cast first lets an active utility session stop itself, then asks Select for the nearest collider
 * in view and offers that collider to ContainerHandlingAdapter. Otherwise the body must be a
 * non-kinematic TreeLog or ItemDrop that is not a Character, Ship, Piece or TreeBase, and it must
 * fit the school rank's mass budget. The local peer must own the body with position sync on, and
 * ward access must pass at both the object's and the caster's position. Only then is an
 * ObjectHandlingGrip attached or reused to take hold of it, and each rejection shows its own
 * localized message.
 */
namespace PRIRONOR.Magic.Execution.WorldParity; using System; using System.Collections.Generic; using HarmonyLib; using UnityEngine; using PRIRONOR.Magic.Definitions; using PRIRONOR.Magic.Execution.Spells; using PRIRONOR.Magic.Execution.Utility; using PRIRONOR.Magic.Execution.Vfx; static class ObjectHandlingSession{
 private static readonly RaycastHit[] Hits=new RaycastHit[32];
 private static readonly int Mask=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","vehicle","item","character","character_net");

 internal static void Register(){
  SpellEffectRegistry.Register("mover_objeto",Cast);
 }

 private static SpellOutcome Cast(Player caster,MagicSpellDefinition spell,MagicCastContext context){
  if(caster==null||caster.IsDead())return SpellOutcome.Failed;
  if(UtilitySpellSession.TryStop(caster,spell.Id))return SpellOutcome.Fired;
  Collider collider=Select(caster);
  if(ContainerHandlingAdapter.TryCast(caster,collider,spell,context,out SpellOutcome container))return container;
  Rigidbody body=collider!=null?collider.attachedRigidbody:null;
  if(body==null||body.isKinematic||body.GetComponent<Character>()!=null||body.GetComponent<Ship>()!=null||body.GetComponent<Piece>()!=null||body.GetComponent<TreeBase>()!=null||body.GetComponent<TreeLog>()==null&&body.GetComponent<ItemDrop>()==null)return Fail(caster,"handling_invalid_object");
  if(!ObjectHandlingRules.EligibleMass(body.mass,context.SchoolRank))return Fail(caster,"handling_too_heavy");
  ZNetView netView=body.GetComponent<ZNetView>();
  ZSyncTransform sync=body.GetComponent<ZSyncTransform>();
  if(netView==null||!netView.IsValid()||!netView.IsOwner()||sync==null||!sync.m_syncPosition)return Fail(caster,"handling_owner_required");
  if(!PrivateArea.CheckAccess(body.position,0f,false,false)||!PrivateArea.CheckAccess(caster.transform.position,0f,false,false))return Fail(caster,"handling_no_access");
  ObjectHandlingGrip grip=body.GetComponent<ObjectHandlingGrip>()??body.gameObject.AddComponent<ObjectHandlingGrip>();
  if(!grip.Begin(caster,spell,context,body,netView,sync))return Fail(caster,"handling_reserved");
  caster.Message(MessageHud.MessageType.TopLeft,Localization.Tr.Format("handling_started",body.mass,ObjectHandlingRules.MassBudget(context.SchoolRank)));
  return SpellOutcome.Fired;
 }

 private static SpellOutcome Fail(Player caster,string key){caster.Message(MessageHud.MessageType.TopLeft,Localization.Tr.Get(key));return SpellOutcome.Failed;}

 private static Collider Select(Player caster){
  Transform camera=GameCamera.instance?GameCamera.instance.transform:caster.transform;
  float shoulder=Vector3.Distance(camera.position,caster.GetCenterPoint());
  int count=Physics.RaycastNonAlloc(camera.position,camera.forward,Hits,10f+shoulder,Mask,QueryTriggerInteraction.Ignore);
  float best=float.MaxValue;Collider selected=null;
  for(int i=0;i<count;i++){
   RaycastHit hit=Hits[i];if(hit.collider==null||hit.collider.GetComponentInParent<Player>()==caster||hit.distance>=best)continue;
   best=hit.distance;selected=hit.collider;
  }
  return selected!=null&&(selected.ClosestPoint(caster.GetCenterPoint())-caster.GetCenterPoint()).sqrMagnitude<=100f?selected:null;
 }
}
