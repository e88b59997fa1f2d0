/*
 * Runs an AI companion's unarmed technique selection and execution against one target. Tick,
 * called repeatedly by the owner, gates on concealment, a running coroutine, an active flurry
 * window and a shared global cooldown, then scores each eligible FistDefinition and hands the
 * winner to Execute. Execute either strikes at once or starts a coroutine on the sword plugin's
 * MonoBehaviour. Every landed Hit appends a timestamp to a shared list that Charges trims to a
 * three-second window, so recent hits raise combo charges for later choices. Cancel stops the
 * running coroutine and flurry but, unless asked, leaves an in-flight projectile alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Npc
{
    /// <summary>Every fist technique obtained by an AI companion.</summary>
    internal sealed class NpcFistTechniques
    {
        /// <summary>
        /// GlobalCooldown is the pause after any technique before Tick picks another; ComboWindow
        /// is how many seconds a recorded hit still counts toward charges.
        /// </summary>
        private const float GlobalCooldown = 2.2f, ComboWindow = 3f;
        private static readonly int Walls = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","vehicle");
        private readonly Humanoid _actor;
        /// <summary>
        /// _nextAny gates all choices; _flurryUntil ends the window opened by fist_flurry and
        /// _flurryNext spaces its individual punches.
        /// </summary>
        private float _nextAny, _flurryUntil, _flurryNext;
        private readonly Dictionary<string,float> _readyAt=new Dictionary<string,float>(StringComparer.Ordinal);
        /// <summary>
        /// Time.time of each landed hit; trimmed by Charges and cleared by the finale and by
        /// Cadence.
        /// </summary>
        private readonly List<float> _hits=new List<float>();
        /// <summary>
        /// Coroutine of the technique in progress; while set, Tick returns true without choosing
        /// anything.
        /// </summary>
        private Coroutine _running;
        /// <summary>
        /// Set only while the Air projectile flies, so a plain Cancel lets it finish.
        /// </summary>
        private bool _launchedProjectile;
        /// <summary>
        /// Set by each coroutine as it finishes; Start reads it to detect a coroutine that ended
        /// before its first yield.
        /// </summary>
        private bool _ended;

        internal NpcFistTechniques(Humanoid actor){ _actor=actor; if(actor!=null&&actor.GetComponent<PRIRONOR.Weapons.Fists.FistNetwork>()==null) actor.gameObject.AddComponent<PRIRONOR.Weapons.Fists.FistNetwork>(); }
        private float Scale=>Mathf.Max(1f,_actor.transform.localScale.y);
        /// <summary>
        /// Weapon attack range, or 1.5 without one, floored at 1.5 and padded by 0.4: a range of
        /// 2.5 gives 2.9, a range of 1 gives 1.9.
        /// </summary>
        private float Reach { get { ItemDrop.ItemData w=_actor.GetCurrentWeapon(); float r=w?.m_shared?.m_attack!=null?w.m_shared.m_attack.m_attackRange:1.5f; return Mathf.Max(1.5f,r)+0.4f; } }

        /// <summary>
        /// Returns true while a technique runs or one was just started; a flurry punch or a failed
        /// choice returns false. The published callback runs only after a successful start.
        /// </summary>
        internal bool Tick(Character target,int npcRank,NpcStaminaReserve stamina,Action published)
        {
            // Losing the right to auto-attack, or a hidden target, cancels everything except an
            // in-flight projectile.
            if(!ActorConcealment.MayAutoAttack(_actor)||ActorConcealment.IsHidden(target)){Cancel();return false;}
            float now=Time.time; if(_running!=null)return true;
            int rank=NpcFistRules.FistRank(npcRank); float distance=Vector3.Distance(_actor.transform.position,target.transform.position);
            // During a flurry window no other technique is considered; each tick may throw at most
            // one flurry punch.
            if(now<_flurryUntil){Flurry(target,rank,distance,now);return false;}
            if(now<_nextAny)return false;
            // The strict comparison starting from zero means a technique needs a positive
            // priority, and on a tie the earlier definition in FistRules.All is kept.
            int charges=Charges(now); FistDefinition choice=null; float score=0f;
            foreach(FistDefinition d in FistRules.All)
            {
                if(d.Rank>rank||!stamina.CanSpend(d.Cost))continue;
                if(_readyAt.TryGetValue(d.Id,out float ready)&&now<ready)continue;
                // Guard is offered only while the target is attacking and within one unit beyond
                // reach; other techniques use their own reach rule.
                bool ok=d.Id=="fist_guard"?(target.InAttack()&&distance<=Reach+1f):NpcFistRules.InReach(d.Id,distance,Reach);
                if(!ok)continue;
                float score2=NpcFistRules.Priority(d.Rank,d.Id,charges); if(score2>score){choice=d;score=score2;}
            }
            // Stamina, cooldowns and the cast fact are applied only after Execute reports success.
            if(choice==null||!Execute(choice,target,rank,charges))return false;
            ActorConcealment.Reveal(_actor); stamina.TrySpend(choice.Cost); published();
            _readyAt[choice.Id]=now+FistRules.Cooldown(choice,rank); _nextAny=now+GlobalCooldown;
            if(MTFoundationPlugin.TryGetNpcFacts(out INpcFactService facts))facts.Publish(_actor,NpcFactKind.Cast,choice.NameToken);
            return true;
        }

        /// <summary>
        /// An id not listed in the switch returns false, so Tick applies no cost or cooldown.
        /// </summary>
        private bool Execute(FistDefinition d,Character target,int rank,int charges)
        {
            Face(target);
            switch(d.Id)
            {
                case "fist_step": _running=Start(Step(target,rank)); return true;
                case "fist_plexus": Strike(target,1.15f*FistRules.DamageScale(rank),3f,20f,false); return true;
                case "fist_palm": return Palm(rank);
                case "fist_cadence": _running=Start(Cadence(target,rank)); return true;
                // Zero for the next punch time lets the very next Tick throw the first flurry
                // punch.
                case "fist_flurry": _flurryUntil=Time.time+FistRules.FlurryDuration(rank); _flurryNext=0f; return true;
                case "fist_expansion": return Expansion(rank);
                case "fist_air": _launchedProjectile=true; _running=Start(Air(target,rank)); return true;
                // Charges was computed before the clear, so the finale multiplier reflects the
                // combo it consumes; its own hit starts a fresh list.
                case "fist_finale": _hits.Clear(); Strike(target,FistRules.FinaleMultiplier(charges,rank),2f,40f,true); return true;
            }
            return false;
        }

        private void Flurry(Character target,int rank,float distance,float now)
        {
            if(now<_flurryNext||distance>Reach||_actor.IsStaggering())return;
            // Interval is 0.45 seconds divided by the flurry speed at half the rank's maximum
            // stacks; a speed of 1.5 gives 0.3 seconds.
            _flurryNext=now+0.45f/FistRules.FlurrySpeed(rank,FistRules.FlurryMaxStacks(rank)/2);
            // Hands alternate by the parity of recorded hits.
            Face(target); Strike(target,0.5f*FistRules.DamageScale(rank),1f,6f,(_hits.Count&1)==0);
        }

        private bool Palm(int rank)
        {
            Vector3 origin=_actor.GetCenterPoint(), dir=Flat(_actor.transform.forward);float range=(3f+0.5f*FistRules.Progress(rank))*Scale;
            PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.Palm,origin,dir,range);
            List<Character> all=SwordQuery.All;
            for(int i=all.Count-1;i>=0;i--)
            {
                Character target=all[i];
                if(!Hostile(target))continue; Vector3 to=target.GetCenterPoint()-origin;
                // Keeps targets in range, not at the origin itself, within 60 degrees of facing
                // (dot at least 0.5) and with no wall between.
                if(to.sqrMagnitude>range*range||to.sqrMagnitude<0.001f||Vector3.Dot(to.normalized,dir)<0.5f||Physics.Linecast(origin,target.GetCenterPoint(),Walls,QueryTriggerInteraction.Ignore))continue;
                Hit(target,target.GetCenterPoint(),dir,0.2f*FistRules.DamageScale(rank),35f,1f);
            }
            return true;
        }

        private IEnumerator Step(Character target,int rank)
        {
            Rigidbody body=_actor.GetComponent<Rigidbody>();Vector3 start=_actor.transform.position,dir=Flat(target.transform.position-start);
            // The dash stops 80% of reach short of the target: at distance 6 with reach 1.9 it
            // covers 6 − 1.52 = 4.48 units over 0.22 seconds.
            float length=Mathf.Max(0f,Vector3.Distance(start,target.transform.position)-Reach*0.8f);PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.Step,start+Vector3.up*0.2f,dir,3f*Scale);
            for(float t=0f;t<0.22f&&Alive()&&!ActorConcealment.IsHidden(target);t+=Time.fixedDeltaTime)
            {
                // Each step moves to the next fraction of the path; a linecast from the current
                // centre to that point at the same height ends the dash before a wall.
                Vector3 p=start+dir*(length*Mathf.Min(1f,(t+Time.fixedDeltaTime)/0.22f));if(Physics.Linecast(_actor.GetCenterPoint(),p+Vector3.up*(_actor.GetCenterPoint().y-_actor.transform.position.y),Walls,QueryTriggerInteraction.Ignore))break;
                if(body!=null){body.position=p;body.linearVelocity=Vector3.zero;}_actor.transform.position=p;yield return new WaitForFixedUpdate();
            }
            // The closing strike lands only if the dash ended within reach plus 0.5.
            if(Alive()&&target!=null&&!ActorConcealment.IsHidden(target)&&Vector3.Distance(_actor.transform.position,target.transform.position)<=Reach+0.5f)Strike(target,1.2f*FistRules.DamageScale(rank),2f,18f,false);_running=null;_ended=true;
        }

        private IEnumerator Cadence(Character target,int rank)
        {
            // Origin and direction are fixed at the start, so later phantom hits come from where
            // the actor stood.
            _hits.Clear();Vector3 origin=_actor.GetCenterPoint(),dir=_actor.transform.forward;int n=FistRules.PhantomHits(rank);PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.CadenceEcho,origin,dir,n);
            WaitForSeconds wait=new WaitForSeconds(0.12f);for(int i=0;i<n&&Alive();i++)
            {
                // A phantom hit is skipped, not aborted, when the target is hidden, no longer
                // hostile, beyond reach plus 0.5 of the origin or behind a wall.
                yield return wait;if(!Alive()||!Hostile(target)||ActorConcealment.IsHidden(target)||Vector3.Distance(origin,target.GetCenterPoint())>Reach+0.5f||Physics.Linecast(origin,target.GetCenterPoint(),Walls,QueryTriggerInteraction.Ignore))continue;
                Hit(target,target.GetCenterPoint(),dir,0.28f*FistRules.DamageScale(rank),8f,0.6f);
            }
            _running=null;_ended=true;
        }

        private bool Expansion(int rank)
        {
            Vector3 center=_actor.GetCenterPoint();float radius=FistRules.NpcExpansionRadius(rank)*Scale;PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.Expansion,center,_actor.transform.forward,radius);
            List<Character> all=SwordQuery.All;
            for(int i=all.Count-1;i>=0;i--)
            {
                Character target=all[i];
                if(!Hostile(target))continue;Vector3 to=target.GetCenterPoint()-center;if(to.sqrMagnitude>radius*radius||Physics.Linecast(center,target.GetCenterPoint(),Walls,QueryTriggerInteraction.Ignore))continue;
                Hit(target,target.GetCenterPoint(),to.normalized,0.8f*FistRules.DamageScale(rank),25f,2f);
            }
            return true;
        }

        private IEnumerator Air(Character target,int rank)
        {
            Vector3 position=_actor.GetCenterPoint()+_actor.transform.forward*0.45f,direction=(target.GetCenterPoint()-position).normalized;
            // Travel limit is reach plus 5; the shot moves 24 units per second, the last step
            // trimmed to the remaining distance.
            float range=Reach+5f;float travelled=0f;
            PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.Punch,position,direction,0f);
            long id=PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.Projectile,position,direction,5f);
            // AliveProjectile ignores concealment, so the shot keeps flying after the actor may no
            // longer auto-attack.
            while(AliveProjectile()&&travelled<range)
            {
                yield return new WaitForFixedUpdate();float step=Mathf.Min(24f*Time.fixedDeltaTime,range-travelled);
                if(Physics.SphereCast(position,0.22f,direction,out RaycastHit hit,step,Walls,QueryTriggerInteraction.Ignore)){PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.Impact,hit.point,direction,0.6f);break;}
                position+=direction*step;travelled+=step;
                // Counts as a hit when the target's centre is within 1 unit of the projectile.
                if(target!=null&&!target.IsDead()&&(target.GetCenterPoint()-position).sqrMagnitude<=1f){
                    Hit(target,position,direction,1.25f*FistRules.DamageScale(rank),10f,1.5f);PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.Impact,position,direction,0.6f);break;
                }
            }
            // The id returned at launch tells the stop message which projectile to end; clearing
            // the flag restores normal Cancel behaviour.
            if(_actor!=null)PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.StopProjectile,position,direction,id);_launchedProjectile=false;_running=null;_ended=true;
        }

        private void Strike(Character target,float multiplier,float stagger,float push,bool left)
        {
            if(target==null||!Hostile(target)||ActorConcealment.IsHidden(target))return;Vector3 origin=_actor.GetCenterPoint()+_actor.transform.forward*0.45f,dir=Flat(target.GetCenterPoint()-origin);
            // The punch effect plays even when the target proves out of reach below; the last
            // argument picks the hand.
            PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.Punch,origin,dir,left?1f:0f);
            // Range is measured between feet positions; the impact point sits 0.3 units in front
            // of the target's centre.
            if(Vector3.Distance(_actor.transform.position,target.transform.position)>Reach+0.5f)return;Vector3 point=target.GetCenterPoint()-dir*0.3f;Hit(target,point,dir,multiplier,push,stagger);PRIRONOR.Weapons.Fists.FistVfxRpc.Send(_actor,PRIRONOR.Weapons.Fists.FistVisualKind.Impact,point,dir,0.6f);
        }

        private void Hit(Character target,Vector3 point,Vector3 direction,float multiplier,float push,float stagger)
        {
            if(!Hostile(target))return;
            // With no current weapon nothing is dealt and no hit is recorded.
            HitData.DamageTypes damage=_actor.GetCurrentWeapon()?.GetDamage() ?? default;
            if(_actor.GetCurrentWeapon()==null)return;damage.Modify(multiplier);
            HitData hit=new HitData{m_damage=damage,m_point=point,m_dir=direction,m_skill=Skills.SkillType.Unarmed,m_pushForce=push,m_staggerMultiplier=stagger};
            hit.SetAttacker(_actor);target.Damage(hit);_hits.Add(Time.time);
        }

        /// <summary>
        /// At time 4, hits at 0.5, 1, 2.5 and 3.2 leave three, since only ages above three seconds
        /// are removed.
        /// </summary>
        private int Charges(float now){_hits.RemoveAll(t=>now-t>ComboWindow);return NpcFistRules.Charges(_hits.Count);}
        /// <summary>
        /// Returns null with no plugin instance, or when the coroutine ended before its first
        /// yield, because Execute assigns this result to _running after the coroutine already
        /// cleared it.
        /// </summary>
        private Coroutine Start(IEnumerator routine){if(MTSwordPlugin.Current==null)return null;_ended=false;Coroutine c=MTSwordPlugin.Current.StartCoroutine(routine);return _ended?null:c;}
        private bool AliveProjectile()=>_actor!=null&&!_actor.IsDead()&&_actor.IsOwner()&&!_actor.IsStaggering();
        private bool Alive()=>_actor!=null&&!_actor.IsDead()&&_actor.IsOwner()&&!_actor.IsStaggering()&&ActorConcealment.MayAutoAttack(_actor);
        private bool Hostile(Character c)=>c!=null&&c!=_actor&&!c.IsDead()&&BaseAI.IsEnemy(_actor,c);
        private void Face(Character target){Vector3 dir=Flat(target.transform.position-_actor.transform.position);if(dir.sqrMagnitude>0.01f)_actor.transform.rotation=Quaternion.LookRotation(dir);}
        /// <summary>
        /// A near-zero flattened vector falls back to the actor's forward.
        /// </summary>
        private Vector3 Flat(Vector3 v){v.y=0f;return v.sqrMagnitude<0.001f?_actor.transform.forward:v.normalized;}
        /// <summary>
        /// With a projectile in flight and includeLaunched false, only the flurry ends; otherwise
        /// the running coroutine is stopped as well.
        /// </summary>
        internal void Cancel(bool includeLaunched=false)
        {
            if(_launchedProjectile&&!includeLaunched)
            {
                _flurryUntil=0f;
                return;
            }
            _launchedProjectile=false;
            if(_running!=null)MTSwordPlugin.Current?.StopCoroutine(_running);_running=null;_flurryUntil=0f;
        }
    }
}
