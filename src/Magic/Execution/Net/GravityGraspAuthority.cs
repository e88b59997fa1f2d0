/*
 * Holds a small hostile creature at a caster-chosen direction and distance; this code runs on the
 * target's owner. The caster calls Send with an operation and a generation, and Receive verifies
 * that the sender owns the caster's ZDO and that every value is finite. A Reserve moves the state
 * from Idle to Reserved. A Commit moves it from Reserved to Holding and broadcasts the visual.
 * Later operations refresh direction, distance and expiry, and each accepted step replies through
 * the caster's view to its owner. Drive(dt) steers the rigidbody while Holding, and End returns to
 * Idle, restores gravity, acknowledges and hides the visual.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Presentation.Gravity;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Net
{
    // Runs on the target owner only. Every request carries the caster's ZDOID identity and a
    // monotonic generation. Duplicate, stale or forged packets are rejected before they can
    // change the hold or the body's motion.
    internal sealed class GravityGraspAuthority:MonoBehaviour
    {
        /// <summary>
        /// Blocking layers shared by the line-of-sight check in Eligible and by the wall sweep and
        /// floor probe in Drive.
        /// </summary>
        internal static readonly int Walls=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","vehicle");
        const string RequestRpc="MT_Magic_GravityGraspRequest_v1";
        const string ReplyRpc="MT_Magic_GravityGraspReply_v1";
        const string VisualRpc="MT_Magic_GravityGraspVisual_v1";
        enum Phase { Idle,Reserved,Holding }
        Phase _phase;
        Character _target;
        Player _caster;
        ZNetView _view,_casterView;
        Rigidbody _body;
        CapsuleCollider _capsule;
        /// <summary>
        /// A request counts as current only when its generation, caster and sending peer all match
        /// these stored values.
        /// </summary>
        long _generation,_casterOwner;
        int _rank;
        Vector3 _direction;
        /// <summary>
        /// Time.time deadline. It is set 2 s after a Reserve and 0.75 s after each accepted update,
        /// and Drive ends the hold once it passes.
        /// </summary>
        float _distance,_expires;
        /// <summary>
        /// _gravity holds the body's useGravity from before the hold so it can be restored.
        /// _driving marks that Drive has turned gravity off.
        /// </summary>
        bool _gravity,_driving;
        GravityGraspView _visual;
        /// <summary>
        /// Count of non-idle instances. A Reserve adds one, and End removes one, never going below
        /// zero.
        /// </summary>
        internal static int Active;
        internal bool Reserved=>_phase!=Phase.Idle;
        internal bool Controlling=>_phase==Phase.Holding&&_budget.Remaining>0f;
        readonly GravityGraspBudget _budget=new GravityGraspBudget();
        /// <summary>
        /// Highest generation accepted per caster. Entries are only added or raised, so once 64
        /// casters are recorded, a Reserve from any new caster is rejected.
        /// </summary>
        readonly Dictionary<ZDOID,long> _lastGeneration=new Dictionary<ZDOID,long>();
        void Awake()
        {
            _target=GetComponent<Character>();_view=GetComponent<ZNetView>();
            _body=GetComponent<Rigidbody>();_capsule=GetComponent<CapsuleCollider>();
            if(_view==null||!_view.IsValid())return;
            _view.Register<ZPackage>(RequestRpc,Receive);
            _view.Register<ZPackage>(ReplyRpc,OnReply);
            _view.Register<ZDOID,bool>(VisualRpc,OnVisual);
        }
        /// <summary>
        /// Allows ranks 3 to 6 and level-1 non-boss, non-player, untamed enemies no taller than 4
        /// and no wider than 2 in radius. Distance may exceed Range by 1: with a range of 10, up to
        /// 11 m, checked as 121 squared.
        /// </summary>
        internal static bool Eligible(Player caster,Character target,int rank)
        {
            if(caster==null||target==null||ChronosphereRpc.Holds(target)||ChronosphereRpc.Holds(caster)||IceStasisState.Holds(target)||target==caster||caster.IsDead()||target.IsDead()||
                target.IsBoss()||target.IsPlayer()||target.IsTamed()||target.GetLevel()>1||rank<3||rank>6||
                !BaseAI.IsEnemy(caster,target)||target.GetHeight()>4f||target.GetRadius()>2f)return false;
            float range=GravityGraspRules.Range(rank);
            if((target.GetCenterPoint()-caster.GetCenterPoint()).sqrMagnitude>(range+1f)*(range+1f)||
                Physics.Linecast(caster.GetCenterPoint(),target.GetCenterPoint(),Walls,QueryTriggerInteraction.Ignore))return false;
            // The target must also carry this component with a valid view, because otherwise no
            // request could reach it.
            return target.GetComponent<GravityGraspAuthority>()?._view?.IsValid()==true;
        }
        internal static void Send(Player caster,Character target,GravityGraspOperation operation,long generation,int rank,Vector3 direction,float distance,float paid)
        {
            var view=target!=null?target.GetComponent<ZNetView>():null;
            if(caster==null||view==null||!view.IsValid())return;
            // Field order is ZDOID, generation, operation, rank, direction, distance, paid.
            // Receive reads in exactly this order.
            var packet=new ZPackage();packet.Write(caster.GetZDOID());packet.Write(generation);packet.Write((int)operation);packet.Write(rank);
            packet.Write(direction);packet.Write(distance);packet.Write(paid);
            view.InvokeRPC(RequestRpc,packet);
        }
        void Receive(long sender,ZPackage packet)
        {
            if(_view==null||!_view.IsValid()||!_view.IsOwner()||packet==null)return;
            var casterId=packet.ReadZDOID();long generation=packet.ReadLong();int operationValue=packet.ReadInt();int rank=packet.ReadInt();
            var direction=packet.ReadVector3();float distance=packet.ReadSingle();float paid=packet.ReadSingle();
            GameObject instance=ZNetScene.instance?.FindInstance(casterId);var caster=instance!=null?instance.GetComponent<Player>():null;
            var casterView=caster!=null?caster.GetComponent<ZNetView>():null;
            // Unverifiable callers and malformed values are dropped without a reply. Operations
            // must be in 0 to 3, and generation must be positive.
            if(casterView==null||!casterView.IsValid()||casterView.GetZDO().GetOwner()!=sender||generation<=0||operationValue<0||operationValue>3||
                !Finite(direction)||!GravityGraspRules.Finite(distance)||!GravityGraspRules.Finite(paid))return;
            bool current=_phase!=Phase.Idle&&_generation==generation&&_caster==caster&&_casterOwner==sender;
            var operation=(GravityGraspOperation)operationValue;
            // A Stop always yields Closed. For the current hold it comes through End, otherwise as
            // a direct reply, so the caster is answered either way.
            if(operation==GravityGraspOperation.Stop)
            {
                if(current)End(true);
                else Reply(casterView,generation,GravityGraspReply.Closed,0f);
                return;
            }
            if(operation==GravityGraspOperation.Reserve)
            {
                // A repeated Reserve for the current hold is answered again with the served amount
                // and changes nothing else.
                if(current)
                {
                    Reply(casterView,generation,GravityGraspReply.Reserved,_budget.Served);
                    return;
                }
                long known;
                // Rejects a generation at or below the last one from this caster, a new caster
                // once 64 are tracked, or a reservation already held. It also rejects an
                // ineligible target, a missing or kinematic body, and a capsule not aligned to the
                // Y axis (direction 1). An active GravityMotion on the object is rejected too.
                if(_lastGeneration.TryGetValue(casterId,out known)&&generation<=known||
                    !_lastGeneration.ContainsKey(casterId)&&_lastGeneration.Count>=64||
                    _phase!=Phase.Idle||!Eligible(caster,_target,rank)||_body==null||_body.isKinematic||_capsule==null||
                    _capsule.direction!=1||(GetComponent<Magic.Execution.WorldParity.GravityMotion>()?.IsActive??false))
                {Reply(casterView,generation,GravityGraspReply.Rejected,0f);return;}
                _caster=caster;_casterView=casterView;_casterOwner=sender;_generation=generation;_lastGeneration[casterId]=generation;
                _rank=rank;_phase=Phase.Reserved;Active++;
                // The budget is cleared for the new hold, and the caster has 2 s to follow up
                // before Drive ends it.
                _expires=Time.time+2f;_budget.Clear();Reply(casterView,generation,GravityGraspReply.Reserved,0f);
                return;
            }
            // Updates must keep the reserved rank and a distance between 3 and Range(rank).
            // Direction must have a squared length of 0.5 to 1.5, about 0.71 to 1.22 long.
            if(!current||!Eligible(caster,_target,_rank)||rank!=_rank||distance<3f||distance>GravityGraspRules.Range(_rank)||
                direction.sqrMagnitude<.5f||direction.sqrMagnitude>1.5f)
            {Reply(casterView,generation,GravityGraspReply.Rejected,current?_budget.Served:0f);if(current)End(false);return;}
            // When the budget refuses the payment, the packet is dropped with no reply, and the
            // expiry is not refreshed.
            if(!_budget.Credit(paid))return;
            _direction=direction.normalized;_distance=distance;_expires=Time.time+.75f;
            if(_phase==Phase.Reserved)
            {
                // While Reserved, a non-Commit update still stores direction, distance and expiry,
                // but sends no reply.
                if(operation!=GravityGraspOperation.Commit)return;
                _phase=Phase.Holding;
                // Gravity is saved before Drive first disables it, so End can put back the body's
                // own setting.
                _gravity=_body.useGravity;
                if(_target is Humanoid control)NpcAttackControl.InterruptByControl(control);
                _view.InvokeRPC(ZNetView.Everybody,VisualRpc,casterId,true);
            }
            Reply(casterView,generation,GravityGraspReply.Active,_budget.Served);
        }
        /// <summary>
        /// Sent on the caster's view to that view's owner. The target's ZDOID is included so the
        /// caster can match the reply to its hold.
        /// </summary>
        void Reply(ZNetView caster,long generation,GravityGraspReply state,float served)
        {
            if(caster==null||!caster.IsValid())return;
            var packet=new ZPackage();packet.Write(_target.GetZDOID());packet.Write(generation);packet.Write((int)state);packet.Write(served);
            caster.InvokeRPC(caster.GetZDO().GetOwner(),ReplyRpc,packet);
        }
        void OnReply(long sender,ZPackage packet)
        {
            // Acts only on the local player's own object, because replies are addressed to the
            // caster's owner.
            if(_target!=Player.m_localPlayer||!_view.IsOwner()||packet==null)return;
            var target=packet.ReadZDOID();long generation=packet.ReadLong();int value=packet.ReadInt();float served=packet.ReadSingle();
            if(value<0||value>3)return;
            Magic.Execution.WorldParity.GravityGraspCaster.Reply(sender,target,generation,(GravityGraspReply)value,served);
        }
        /// <summary>
        /// Only the owner of this target's ZDO may toggle the visual. Headless peers skip it, and
        /// the view is created on first show.
        /// </summary>
        void OnVisual(long sender,ZDOID casterId,bool active)
        {
            if(_view==null||!_view.IsValid()||_view.GetZDO().GetOwner()!=sender||PRIRONOR.Magic.Execution.Vfx.ElementalVfxRpc.Headless)return;
            if(!active){_visual?.Hide();return;}
            GameObject instance=ZNetScene.instance?.FindInstance(casterId);var caster=instance!=null?instance.GetComponent<Player>():null;
            if(caster==null)return;
            if(_visual==null)_visual=GravityGraspView.Create(_target);
            _visual.Show(caster);
        }
        static bool Finite(Vector3 value)=>GravityGraspRules.Finite(value.x)&&GravityGraspRules.Finite(value.y)&&GravityGraspRules.Finite(value.z);
        void OnDisable()=>End(true);
        void OnDestroy()=>End(true);
        /// <summary>
        /// Any lost condition ends the hold with acknowledgement, and this applies while Reserved
        /// too. Only Holding moves the body.
        /// </summary>
        internal void Drive(float dt)
        {
            if(_phase==Phase.Idle)return;
            if(ChronosphereRpc.Holds(_caster)||ChronosphereRpc.Holds(_target)||_target==null||_target.IsDead()||_caster==null||_caster.IsDead()||_caster.IsTeleporting()||_caster.IsStaggering()||
                _view==null||!_view.IsValid()||!_view.IsOwner()||_casterView==null||!_casterView.IsValid()||
                _casterView.GetZDO().GetOwner()!=_casterOwner||Time.time>_expires||!Eligible(_caster,_target,_rank))
            {End(true);return;}
            if(_phase==Phase.Reserved)return;
            float seconds=_budget.Serve(dt);
            // A step with no served time hands gravity back once and leaves the body alone until
            // the budget serves time again.
            if(seconds<=0f)
            {
                if(_driving){_body.useGravity=_gravity;_driving=false;}
                return;
            }
            _driving=true;_body.useGravity=false;
            _target.SetMoveDir(Vector3.zero);
            Vector3 hand=_caster.GetCenterPoint();
            Vector3 goal=hand+_direction*_distance;
            // A wall in the path pulls the goal back to 0.15 before the hit, but never under 1 m.
            // With distance 8 and a hit at 5, the goal sits 4.85 from the hand.
            if(Physics.SphereCast(hand,_target.GetRadius(),_direction,out var blocked,_distance,Walls,QueryTriggerInteraction.Ignore))goal=hand+_direction*Mathf.Max(1f,blocked.distance-.15f);
            // The goal height stays between the body's half-height plus 0.1 above the floor and
            // half-height plus Height(rank). The floor is found by probing 30 down from 3 above
            // the goal.
            if(Physics.Raycast(goal+Vector3.up*3f,Vector3.down,out var floor,30f,Walls,QueryTriggerInteraction.Ignore))goal.y=Mathf.Clamp(goal.y,floor.point.y+_target.GetHeight()*.5f+.1f,floor.point.y+_target.GetHeight()*.5f+GravityGraspRules.Height(_rank));
            // Velocity is proportional to the gap with a gain of 5: a 2 m gap gives 10 m/s, then
            // it is capped at Speed(rank).
            Vector3 velocity=Vector3.ClampMagnitude((goal-_body.worldCenterOfMass)*5f,GravityGraspRules.Speed(_rank));
            float speed=velocity.magnitude;
            // Scales velocity so one step stops 0.1 short of a swept hit. At 10 m/s for 0.02 s, a
            // hit at 0.15 gives 0.05 / 0.2, so velocity is scaled to 0.25.
            if(speed>.001f&&_body.SweepTest(velocity/speed,out var path,speed*seconds+.1f,QueryTriggerInteraction.Ignore))velocity*=Mathf.Clamp01(Mathf.Max(0f,path.distance-.1f)/(speed*seconds));
            _body.linearVelocity=velocity;_body.angularVelocity=Vector3.zero;
        }
        /// <summary>
        /// Calling End when already Idle does nothing. A held body gets its gravity back and its
        /// velocity capped at 1 m/s on release. The visual-off broadcast and the local hide run for
        /// both phases.
        /// </summary>
        void End(bool acknowledge)
        {
            if(_phase==Phase.Idle)return;
            bool held=_phase==Phase.Holding;
            _phase=Phase.Idle;Active=Mathf.Max(0,Active-1);
            if(held&&_body!=null)
            {
                _body.useGravity=_gravity;
                _body.linearVelocity=Vector3.ClampMagnitude(_body.linearVelocity,1f);
            }
            if(acknowledge)Reply(_casterView,_generation,GravityGraspReply.Closed,_budget.Served);
            if(_view!=null&&_view.IsValid()&&_view.IsOwner())_view.InvokeRPC(ZNetView.Everybody,VisualRpc,_caster!=null?_caster.GetZDOID():ZDOID.None,false);
            _visual?.Hide();
            _driving=false;_caster=null;_casterView=null;
        }
    }
}
