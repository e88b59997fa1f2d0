/*
 * Pushes a hostile, untamed creature directly away from a player caster. Send routes the caster's
 * ZDOID and a rank clamped to 1–6 to the target's owner. Receive confirms that the sender owns the
 * caster's ZDO and checks range and line of sight. It then applies a per-caster cooldown through
 * _lastPulse and finally the horizontal pushback.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.SupportParity;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Net
{
    // Runs on the target's owner, which validates the caster and applies the knockback
    // locally on the owned Character.
    internal sealed class GravityRepulsionAuthority:MonoBehaviour
    {
        static readonly int OcclusionMask=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","vehicle");
        const string Endpoint="MT_Magic_Repulsion_v1";
        Character _character;
        ZNetView _view;
        /// <summary>
        /// Time.time of the last accepted pulse from each caster. At most 64 casters are tracked.
        /// </summary>
        readonly Dictionary<ZDOID,float> _lastPulse=new Dictionary<ZDOID,float>();
        void Awake()
        {
            _character=GetComponent<Character>();_view=GetComponent<ZNetView>();
            if(_view!=null&&_view.IsValid())_view.Register<ZDOID,int>(Endpoint,Receive);
        }
        internal static void Send(Player caster,Character target,int rank)
        {
            var view=target.GetComponent<GravityRepulsionAuthority>();
            if(view==null||view._view==null||!view._view.IsValid())return;
            view._view.InvokeRPC(Endpoint,caster.GetZDOID(),Mathf.Clamp(rank,1,6));
        }
        void Receive(long sender,ZDOID casterId,int rank)
        {
            if(_view==null||!_view.IsValid()||!_view.IsOwner()||_character==null||_character.IsDead()||
                ZNetScene.instance==null||rank<1||rank>6)return;
            var instance=ZNetScene.instance.FindInstance(casterId);
            var caster=instance!=null?instance.GetComponent<Player>():null;
            var view=instance!=null?instance.GetComponent<ZNetView>():null;
            if(caster==null||caster.IsDead()||view==null||view.GetZDO()==null||view.GetZDO().GetOwner()!=sender||
                !SupportSpellTargets.IsEnemy(caster,_character)||_character.IsTamed())return;
            Vector3 away=transform.position-caster.transform.position;
            float range=PerceptionRepulsionRules.RepulsionRadius(rank);
            // The range test uses full 3D distance from the caster's transform. Any blocking layer
            // between the two center points cancels the pulse.
            if(away.sqrMagnitude>range*range||Physics.Linecast(caster.GetCenterPoint(),_character.GetCenterPoint(),OcclusionMask,QueryTriggerInteraction.Ignore))return;
            float last;
            // A pulse at t = 10 blocks that caster until t = 18.75.
            if(_lastPulse.TryGetValue(casterId,out last)&&Time.time-last<8.75f)return;
            // When the table is full, the oldest entry is evicted only if it is at least 9 s old.
            // That is past the 8.75 s cooldown, so no active cooldown is lost. Otherwise the new
            // caster is refused.
            if(!_lastPulse.ContainsKey(casterId)&&_lastPulse.Count>=64)
            {
                ZDOID oldest=default;float from=Time.time;
                foreach(var item in _lastPulse)if(item.Value<from){oldest=item.Key;from=item.Value;}
                if(Time.time-from<9f)return;
                _lastPulse.Remove(oldest);
            }
            // The vertical part is zeroed after the range check, so the push is horizontal only.
            _lastPulse[casterId]=Time.time;away.y=0f;
            _character.ApplyPushback(away.normalized,PerceptionRepulsionRules.RepulsionImpulse(rank));
        }
        void OnDestroy()=>_lastPulse.Clear();
    }
}
