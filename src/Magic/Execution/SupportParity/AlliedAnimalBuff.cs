/*
 * Gives eligible tamed or summoned creatures extra swim ability, run and swim speed, and a
 * stronger jump. It does so by adding a component to each creature and undoing the changes when
 * the creature stops qualifying or the component goes away. Two static maps, one keyed by
 * Character and one by BaseAI, let the static hooks find a creature's component. Those hooks are
 * Observe, Active, Navigate and RideJump. Refresh applies the buff and Restore reverses it, and
 * both act only when eligibility actually changes. Navigate makes an unridden buffed animal hop
 * low obstacles in its path, RideJump lets the local rider trigger a jump paid for with saddle
 * stamina, and Shutdown tears every component down.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    /// <summary>Swim, speed and jump buffs for tamed and summoned animals.</summary>
    internal sealed class AlliedAnimalBuff : MonoBehaviour
    {
        /// <summary>
        /// Registry of live components by creature. OnEnable adds to it and OnDisable removes from
        /// it.
        /// </summary>
        private static readonly Dictionary<Character,AlliedAnimalBuff> All=new Dictionary<Character,AlliedAnimalBuff>();
        private static readonly Dictionary<BaseAI,AlliedAnimalBuff> Navigators=new Dictionary<BaseAI,AlliedAnimalBuff>();
        /// <summary>
        /// Layer mask shared by both obstacle probes in Navigate.
        /// </summary>
        private static readonly int Obstacles=LayerMask.GetMask("terrain","static_solid","piece","Default");
        /// <summary>
        /// Delegate to the saddle's UseStamina method, looked up by name through AccessTools, so
        /// RideJump can charge stamina directly.
        /// </summary>
        private static readonly Action<Sadle,float> SpendStamina=AccessTools.MethodDelegate<Action<Sadle,float>>(AccessTools.Method(typeof(Sadle),"UseStamina"));
        private Character _body;
        private BaseAI _ai;
        private Tameable _tame;
        private ZNetView _view;
        private bool _applied,_originalCanSwim;
        private string _prefab;
        /// <summary>
        /// _nextProbe throttles obstacle probing and _nextJump is the shared jump cooldown for AI
        /// and rider jumps.
        /// </summary>
        private float _originalJump,_appliedJump,_nextProbe,_nextJump;

        internal static void Attach(Character body)
        {
            // Skips players, bosses, creatures without a BaseAI, prefabs whose names start with
            // "MT_", and creatures that already carry the component.
            if(body==null||body.IsPlayer()||body.IsBoss()||body.GetComponent<BaseAI>()==null||Utils.GetPrefabName(body.gameObject).StartsWith("MT_",StringComparison.Ordinal)||body.GetComponent<AlliedAnimalBuff>()!=null)return;
            body.gameObject.AddComponent<AlliedAnimalBuff>();
        }
        private void Awake(){_prefab=Utils.GetPrefabName(gameObject);_body=GetComponent<Character>();_ai=GetComponent<BaseAI>();_tame=GetComponent<Tameable>();_view=GetComponent<ZNetView>();}
        private void OnEnable(){if(_body==null)return;All[_body]=this;if(_ai!=null)Navigators[_ai]=this;Refresh(_body.IsTamed());}
        internal static void Shutdown()
        {
            // Copies the values first because disabling a component runs OnDisable, which removes
            // it from All during the loop.
            var live=new List<AlliedAnimalBuff>(All.Values);
            for(int i=0;i<live.Count;i++)if(live[i]!=null){live[i].enabled=false;Destroy(live[i]);}
            All.Clear();Navigators.Clear();
        }
        private void Start(){if(_body!=null)Refresh(_body.IsTamed());}
        /// <summary>
        /// ReferenceEquals is used so entries whose Unity objects are already destroyed, and so
        /// compare equal to null, are still removed.
        /// </summary>
        private void OnDisable(){Restore();if(!ReferenceEquals(_body,null))All.Remove(_body);if(!ReferenceEquals(_ai,null))Navigators.Remove(_ai);}
        private void OnDestroy(){OnDisable();}

        internal static void Observe(Character body,bool tamed)
        {AlliedAnimalBuff buff;if(body!=null&&All.TryGetValue(body,out buff))buff.Refresh(tamed);}
        internal static bool Active(Character body)
        {AlliedAnimalBuff buff;return body!=null&&All.TryGetValue(body,out buff)&&buff._applied;}
        private void Refresh(bool tamed)
        {
            // Eligible means tamed, plus either a Tameable or a nonzero "mt_summoner" value on the
            // ZDO, and any prefab except TentaRoot.
            bool eligible=tamed&&(_tame!=null||(_view!=null&&_view.IsValid()&&_view.GetZDO().GetLong("mt_summoner",0L)!=0L))&&_prefab!="TentaRoot";
            // Acting only on a change keeps repeated calls from stacking the multipliers.
            if(eligible==_applied)return;
            if(!eligible){Restore();return;}
            // Flying creatures keep their original swim flag.
            _applied=true;_originalCanSwim=_body.m_canSwim;if(!_body.m_flying)_body.m_canSwim=true;
            _body.m_runSpeed*=1.2f;_body.m_swimSpeed*=1.35f;_originalJump=_body.m_jumpForce;
            _appliedJump=AlliedAnimalRules.JumpForce(_originalJump);_body.m_jumpForce=_appliedJump;
        }
        private void Restore()
        {
            // Restore divides by the same factors Refresh multiplied by. For example, a run speed
            // of 5 becomes 6 and then returns to 5.
            if(!_applied||_body==null)return;_applied=false;_body.m_canSwim=_originalCanSwim;
            _body.m_runSpeed/=1.2f;_body.m_swimSpeed/=1.35f;
            // The original jump force is put back only if nothing else has changed it since the
            // buff was applied.
            if(Mathf.Approximately(_body.m_jumpForce,_appliedJump))_body.m_jumpForce=_originalJump;
        }

        internal static void Navigate(BaseAI ai,Vector3 direction)
        {
            AlliedAnimalBuff buff;
            // Only the owning peer probes, at most every half second, and never for flying
            // creatures.
            if(ai==null||!Navigators.TryGetValue(ai,out buff)||!buff._applied||buff._view==null||!buff._view.IsOwner()||buff._body.m_flying||Time.time<buff._nextProbe)return;
            buff._nextProbe=Time.time+.5f;Character body=buff._body;
            // Skipped while a valid rider sits in the saddle, so RideJump alone controls jumping
            // then.
            if(!body.IsOnGround()||body.IsSwimming()||body.IsDead()||body.InAttack()||body.IsStaggering()||Time.time<buff._nextJump||(buff._tame!=null&&buff._tame.m_saddle!=null&&buff._tame.m_saddle.HaveValidUser()))return;
            direction.y=0f;if(direction.sqrMagnitude<.01f)return;direction.Normalize();
            // Requires facing within about 37 degrees of the travel direction, because cos 37° ≈
            // 0.8.
            if(Vector3.Dot(body.transform.forward,direction)<.8f)return;
            float radius=body.GetRadius()+.8f;Vector3 lower=body.transform.position+Vector3.up*.35f,upper=lower+Vector3.up*1.2f;
            // Jumps only when the low ray, 0.35 up, hits something and the high ray, 1.55 up, is
            // clear. That means the obstacle is short enough to clear.
            if(!Physics.Raycast(lower,direction,radius,Obstacles,QueryTriggerInteraction.Ignore)||Physics.Raycast(upper,direction,radius,Obstacles,QueryTriggerInteraction.Ignore))return;
            buff._nextJump=Time.time+1.25f;body.Jump(false);
        }
        internal static bool RideJump(Player rider)
        {
            if(rider==null||rider!=Player.m_localPlayer||!(rider.GetDoodadController() is Sadle saddle))return false;
            Character body=saddle.GetCharacter();AlliedAnimalBuff buff;
            if(body==null||!All.TryGetValue(body,out buff)||!body.IsTamed())return false;
            buff.Refresh(true);
            // From here on the method returns true whether or not a jump happens, telling the
            // caller that the ride jump was handled.
            if(!buff._applied||body.m_flying)return false;
            if(AlliedAnimalRules.CanJump(buff._view!=null&&buff._view.IsOwner(),body.IsOnGround(),body.IsDead(),saddle.GetStamina(),Time.time,buff._nextJump)&&!body.InAttack()&&!body.IsStaggering()&&!body.InDodge()&&!body.IsKnockedBack()&&!body.IsEncumbered())
            {SpendStamina(saddle,15f);buff._nextJump=Time.time+1.25f;body.Jump(false);}
            return true;
        }
    }
}
