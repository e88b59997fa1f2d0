/*
 * Runs the local player's unarmed combat arts. Execute either loads charges into a prepared art or
 * starts the timed flurry. BeginSwing then marks in _swingArts which prepared arts this swing
 * uses, and pays for and spends them. ModifyContact reshapes the swing's native unarmed hits, and
 * EndSwing launches the finishing effects (air projectile, palm, expansion) before clearing the
 * per-swing state. _attack identifies the swing in progress (0 when none), and _combatGeneration
 * lets CancelCombat stop every echo and phantom coroutine. Contacts are recorded as expected in a
 * ledger and later confirmed, which awards combo charges and fist mastery training.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Fists
{
    internal sealed class FistRuntime : IDisposable
    {
        /// <summary>
        /// Layers treated as solid: linecasts against them block echo, palm and expansion hits, and
        /// a capsule cast against them stops the step dash.
        /// </summary>
        private static readonly int Walls = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","vehicle");
        private static readonly int Characters = LayerMask.GetMask("character","character_net");
        private static readonly WaitForFixedUpdate ProjectileStep = new WaitForFixedUpdate();
        /// <summary>
        /// Walls plus character layers, so the air projectile stops on whichever it meets first.
        /// </summary>
        private static readonly int ProjectileMask = Walls | LayerMask.GetMask("character","character_net");
        private readonly SwordPlayerSession _session;
        private readonly IMovementService _movement;
        /// <summary>
        /// Absolute times on the Time.timeAsDouble clock; a value at or before now means the window
        /// is closed, and CancelCombat zeroes all three.
        /// </summary>
        private double _flurryUntil, _counterUntil, _recoveryUntil;
        private int _swingCharges;
        private float _counterBonus;
        /// <summary>
        /// _sequence only counts up; _attack holds the current swing's id, or 0 between swings, and
        /// BeginSwing refuses to start while it is nonzero.
        /// </summary>
        private long _sequence, _attack;
        private bool _disposed;
        private readonly FistContactLedger<ZDOID> _contacts=new FistContactLedger<ZDOID>();
        private readonly FistCombo _confirmed=new FistCombo();
        private int _fervorTarget,_fervorStacks;
        private double _fervorLast;
        internal Player Player{get{return _session.Player;}}
        internal FistBastionRuntime Bastion{get;}
        /// <summary>
        /// A target without a valid ZNetView gets no record, so no later ConfirmContact can credit
        /// a hit on it.
        /// </summary>
        private void ExpectContact(Character target,long attack,bool combo){ZNetView net=target.GetComponent<ZNetView>();if(net!=null&&net.IsValid())_contacts.Expect(net.GetZDO().m_uid,attack,combo,Time.timeAsDouble);}
        /// <summary>
        /// Credit needs the ledger to match an earlier expectation and _confirmed to accept the
        /// attack id. Finale swings and HitSpecial register with combo false, so their contacts
        /// still train mastery by 4 but add no combo charge.
        /// </summary>
        internal void ConfirmContact(ZDOID target){long attack;bool combo;if(Valid&&_contacts.Confirm(target,Time.timeAsDouble,out attack,out combo)){ if(_confirmed.Confirm(attack,Time.timeAsDouble)){ if(combo)_combo.Confirm(attack,Time.timeAsDouble); _session.TrainWeapon(PRIRONOR.Weapons.Progression.WeaponMasteryKind.Fists,4);}}}
        private void ClearPending(){_contacts.Clear();_confirmed.Clear();}
        internal int Rank{get{return _session.WeaponMastery.Rank(PRIRONOR.Weapons.Progression.WeaponMasteryKind.Fists);}}
        internal int Charges{get {return _combo.Charges(Time.timeAsDouble);}}
        internal string PreparedId{get{return _preparations.First;}}
        internal bool IsPrepared(string id){return _preparations.Active(id);}
        /// <summary>
        /// This accessor and the three below return 0 for ids with no preparation entry.
        /// </summary>
        internal int ChargesOf(string id){FistPreparationSet.Entry e=_preparations.Find(id);return e==null?0:e.Charges.Left;}
        internal int MaximumOf(string id){FistPreparationSet.Entry e=_preparations.Find(id);return e==null?0:e.Charges.Maximum;}
        internal float WindowOf(string id){FistPreparationSet.Entry e=_preparations.Find(id);return e==null?0f:e.Charges.Duration;}
        internal float RemainingOf(string id){FistPreparationSet.Entry e=_preparations.Find(id);return e==null?0f:(float)e.Charges.Remaining(Time.timeAsDouble);}
        internal float PreparationRemaining{get {return 0f;}}
        internal bool TimedOnly(string id){return FistRules.TimedPreparation(id,Rank);}
        internal float GuardDuration{get{return 1.5f;}}
        internal float AnimationFactor{get{return FistRules.FlurrySpeed(Rank,FlurryStacks);}}
        /// <summary>
        /// Stacks count only while the flurry lasts and the last fervor hit was at most 3 s ago.
        /// For example, with the flurry running and the last hit 3.5 s back, this reads 0 even
        /// though _fervorStacks still holds a value.
        /// </summary>
        internal int FlurryStacks{get {return Valid&&Time.timeAsDouble<_flurryUntil&&Time.timeAsDouble-_fervorLast<=3d?_fervorStacks:0;}}
        internal int FlurryMaxStacks{get {return FistRules.FlurryMaxStacks(Rank);}}
        /// <summary>
        /// Counts repeat hits on one target during a flurry. With a maximum of 3, hits on A, A, A,
        /// A give 1, 2, 3, 3, and a hit on B then restarts at 1. Because "same" checks
        /// FlurryStacks, a gap of more than 3 s also restarts at 1.
        /// </summary>
        private void Fervor(Character target)
        {
            if(!Valid||Time.timeAsDouble>=_flurryUntil||target==null)return;
            int id=target.GetInstanceID();
            bool same=id==_fervorTarget&&FlurryStacks>0;
            _fervorStacks=same?Mathf.Min(FistRules.FlurryMaxStacks(Rank),_fervorStacks+1):1;
            _fervorTarget=id;
            _fervorLast=Time.timeAsDouble;
            _session.RefreshPreparationVisual();
        }
        internal float FlurryRemaining{get{return Valid?Mathf.Max(0f,(float)(_flurryUntil-Time.timeAsDouble)):0f;}}
        internal float GuardRemaining{get{return Valid?Mathf.Max(0f,(float)(_counterUntil-Time.timeAsDouble)):0f;}}
        /// <summary>
        /// The current weapon must use the Unarmed skill and still be in the player's inventory.
        /// </summary>
        internal static bool Equipped(Player player){ItemDrop.ItemData item=player==null?null:player.GetCurrentWeapon();return item!=null&&item.m_shared!=null&&item.m_shared.m_skillType==Skills.SkillType.Unarmed&&player.GetInventory().ContainsItem(item);} 
        /// <summary>
        /// Gate for nearly every action: not disposed, local owning player, alive, not teleporting
        /// or staggering, and fists equipped.
        /// </summary>
        internal bool Valid{get{return !_disposed&&Player!=null&&Player.isActiveAndEnabled&&Player==Player.m_localPlayer&&Player.IsOwner()&&!Player.IsDead()&&!Player.IsTeleporting()&&!Player.IsStaggering()&&Equipped(Player);}}
        private readonly Dictionary<string,double> _cooldowns=new Dictionary<string,double>(StringComparer.Ordinal);
        private readonly FistCombo _combo=new FistCombo();
        private readonly FistPreparationSet _preparations=new FistPreparationSet();
        /// <summary>
        /// BeginSwing writes this by preparation-entry index while SwingArt reads it by
        /// FistRules.All index, so the two orders are expected to match.
        /// </summary>
        private readonly bool[] _swingArts = new bool[FistRules.All.Length];
        /// <summary>
        /// Four echo slots; StartEchoes drops the request when all four are busy.
        /// </summary>
        private readonly Coroutine[] _echoes=new Coroutine[4];
        private static readonly WaitForSeconds EchoBeat = new WaitForSeconds(0.2f);
        private static readonly WaitForSeconds FutureLead = new WaitForSeconds(0.06f);
        private static readonly WaitForSeconds CadenceBeat = new WaitForSeconds(0.3f);
        private static readonly WaitForSeconds CadenceHalfBeat = new WaitForSeconds(0.15f);
        /// <summary>
        /// Per-target cadence state: stack count and the time of the last cadence hit.
        /// </summary>
        private struct CadenceStack{internal int Count;internal double Last;}
        private readonly Dictionary<int,CadenceStack> _cadenceStacks=new Dictionary<int,CadenceStack>();
        private readonly List<int> _cadenceExpired=new List<int>();
        /// <summary>
        /// Preallocated cast buffers. A cast that fills its buffer makes the caller give up: the
        /// step ends and the projectile stops.
        /// </summary>
        private readonly RaycastHit[] _stepHits=new RaycastHit[32];
        private readonly RaycastHit[] _rayHits=new RaycastHit[64];
        /// <summary>
        /// Targets already hit natively by the launching swing; the projectile passes them without
        /// damage.
        /// </summary>
        private readonly HashSet<int> _projectileExcluded=new HashSet<int>();
        /// <summary>
        /// Instance ids already processed during the current swing, by a native contact or the step
        /// dash, so each target is handled once per swing.
        /// </summary>
        private readonly HashSet<int> _nativeTargets=new HashSet<int>();
        /// <summary>
        /// Attack id that last spent a cadence charge, so one charge covers every hit of that
        /// swing.
        /// </summary>
        private long _cadenceSpentAttack;
        /// <summary>
        /// Bumped by CancelEchoes. Coroutines capture it at start and exit once it differs.
        /// </summary>
        private int _combatGeneration;
        /// <summary>
        /// Non-null while a step dash runs. It blocks CanAttack and every art in Availability.
        /// </summary>
        private IMovementToken _stepToken;
        private Coroutine _projectile;
        private long _projectileId;
        /// <summary>
        /// Bastion bonuses captured at swing start and added only to the first qualifying native
        /// hit.
        /// </summary>
        private float _bastionStrike, _bastionForce;
        internal FistRuntime(SwordPlayerSession session, IMovementService movement){_session=session;_movement=movement;Bastion=new FistBastionRuntime(this);}

        /// <summary>
        /// Cancels each active entry whose window has run out, which starts cooldowns through
        /// CancelEntry, and refreshes the visual once if anything expired.
        /// </summary>
        internal void ExpirePreparation()
        {
            bool expired=false;
            for(int i=0;i<_preparations.Entries.Length;i++){FistPreparationSet.Entry e=_preparations.Entries[i];if(e.Active&&e.Charges.Expired(Time.timeAsDouble)){CancelEntry(e);expired=true;}}
            if(expired)_session.RefreshPreparationVisual();
        }

        /// <summary>
        /// An art with no cooldown record reports 0.
        /// </summary>
        internal float Remaining(FistDefinition definition)
        {
            double until;
            if(!_cooldowns.TryGetValue(definition.Id,out until)) return 0f;
            return Mathf.Max(0f,(float)(until-Time.timeAsDouble));
        }

        internal bool Active(string id){return IsPrepared(id) || id=="fist_flurry" && Time.timeAsDouble<_flurryUntil;}
        /// <summary>
        /// Expiring first keeps an elapsed preparation from counting. An art can be used only while
        /// Valid, with no step running, and, for fist_air, with no projectile in flight. A missing
        /// cooldown leaves until at 0, which means no cooldown.
        /// </summary>
        internal FistAvailability Availability(FistDefinition definition)
        {
            ExpirePreparation();
            double until;
            _cooldowns.TryGetValue(definition.Id,out until);
            return FistRules.Evaluate(definition,Equipped(Player),Valid&&_stepToken==null&&(definition.Id!="fist_air"||_projectile==null),Rank,Player==null?0f:WeaponTalents.Available(Player),Time.timeAsDouble,until,Charges);
        }

        /// <summary>
        /// Works as a toggle: activating an art that is already prepared cancels it and reports
        /// success. Preparing pays nothing here. Stamina is charged in BeginSwing when a swing uses
        /// the art, and the cooldown starts in CancelEntry once a charge has been used.
        /// </summary>
        internal bool Execute(FistDefinition definition,out FistAvailability availability)
        {
            FistPreparationSet.Entry current=_preparations.Find(definition.Id);
            if(current!=null&&current.Active)
            {
                CancelEntry(current);
                _session.RefreshPreparationVisual();
                availability=FistAvailability.Ready;
                return true;
            }
            availability=Availability(definition);
            if(availability!=FistAvailability.Ready)return false;
            if(definition.Cast==FistCast.Flurry)return Flurry(definition);
            _session.KeepOnlyPreparedAttack(definition.Id);
            // Talent charges feed into the prepared-attack count through
            // FistRules.PreparedAttacks.
            int talent=WeaponTalentProvider.Instance.For(Player,WeaponTalents.Index(Skills.SkillType.Unarmed)).Charges;
            int preparedAttacks=FistRules.PreparedAttacks(definition.Id,Rank,talent);
            // Loads the charge count, the talent-adjusted window length, and whether the art is
            // window-timed only.
            current.Charges.Load(preparedAttacks,WeaponTalents.Equipped(Player,Skills.SkillType.Unarmed,FistRules.EquippedSeconds(Rank)),TimedOnly(definition.Id));
            MTSwordPlugin.Current?.RefreshActionUsage(definition.Id);
            FistVfxRpc.Send(Player,FistVisualKind.Prepare,Player.GetCenterPoint(),Player.transform.forward,0f);
            _session.RefreshPreparationVisual();
            return true;
        }


        /// <summary>
        /// The cooldown starts only if a charge was used, so preparing and cancelling unused costs
        /// no cooldown. "shown" is read before Clear so the usage display still refreshes for an
        /// entry that was loaded.
        /// </summary>
        private void CancelEntry(FistPreparationSet.Entry entry)
        {
            bool shown=entry.Charges.Maximum>0;
            if(entry.Charges.Used)_cooldowns[entry.Definition.Id]=Time.timeAsDouble+WeaponTalents.Cooldown(Player,Skills.SkillType.Unarmed,FistRules.Cooldown(entry.Definition,Rank));
            entry.Charges.Clear();
            // Cancelling cadence drops every target's stacks, not only stacks gained under this
            // preparation.
            if(entry.Definition.Id=="fist_cadence")_cadenceStacks.Clear();
            if(shown)MTSwordPlugin.Current?.RefreshActionUsage(entry.Definition.Id);
        }

        /// <summary>
        /// Runs on every entry, active or not.
        /// </summary>
        internal void CancelPreparation()
        {
            for(int i=0;i<_preparations.Entries.Length;i++)CancelEntry(_preparations.Entries[i]);
        }

        /// <summary>
        /// Spending the last charge ends the preparation and starts its cooldown.
        /// </summary>
        private void SpendPrepared(FistPreparationSet.Entry entry)
        {
            entry.Charges.Spend(Time.timeAsDouble);
            if(entry.Charges.Left==0)CancelEntry(entry);
        }
        /// <summary>
        /// Stamina cost goes through talent modifiers. Prepared arts get their cooldown from
        /// CancelEntry instead, so it waits until the charges are done.
        /// </summary>
        private void Pay(FistDefinition definition)
        {
            Player.UseStamina(WeaponTalents.Cost(Player,definition.Cost));
            if(definition.Cast!=FistCast.Prepared)_cooldowns[definition.Id]=Time.timeAsDouble+WeaponTalents.Cooldown(Player,Skills.SkillType.Unarmed,FistRules.Cooldown(definition,Rank));
        }
        /// <summary>
        /// Starts the flurry window and resets fervor, so the first hit in the new flurry counts as
        /// stack 1.
        /// </summary>
        private bool Flurry(FistDefinition d){Pay(d);_flurryUntil=Time.timeAsDouble+WeaponTalents.Duration(Player,FistRules.FlurryDuration(Rank));_fervorStacks=0;_fervorTarget=0;FistVfxRpc.Send(Player,FistVisualKind.Prepare,Player.GetCenterPoint(),Player.transform.forward,0f);_session.RefreshPreparationVisual();return true;}
        /// <summary>
        /// A perfect block with Bastion active opens a 1.5 s counter window; BeginSwing turns it
        /// into +0.8 damage multiplier for the next swing.
        /// </summary>
        internal void OnBlock(bool perfect){if(Valid&&perfect&&Bastion.Active)_counterUntil=Time.timeAsDouble+1.5d;}
        /// <summary>
        /// Returns true when the runtime is not Valid, so it only holds back attacks while fists
        /// are in use.
        /// </summary>
        internal bool CanAttack{get{return !Valid||(_stepToken==null&&Time.timeAsDouble>=_recoveryUntil);}}
        /// <summary>
        /// CancelEchoes bumps the generation, so cadence phantom coroutines also stop on their next
        /// check. Disposing the step token and nulling the field ends the dash.
        /// </summary>
        internal void CancelCombat(){Bastion.Cancel();CancelPreparation();_combo.Clear();_attack=0;Array.Clear(_swingArts,0,_swingArts.Length);CancelEchoes();CancelProjectile();_cadenceStacks.Clear();_flurryUntil=_counterUntil=_recoveryUntil=0;_stepToken?.Dispose();_stepToken=null;BowFocusAnimationSpeed.End(Player);ClearPending();
            if(Player!=null)
            {
                ZNetView view=Player.GetComponent<ZNetView>();
                if(view!=null&&view.IsValid())FistVisualPool.Hide(view.GetZDO().m_uid);
                Player.GetComponent<FistPhantomView>()?.Stop();
            }
            _session.RefreshPreparationVisual();}
        /// <summary>
        /// Guarded so it cancels only once; CancelCombat runs before the flag is set.
        /// </summary>
        public void Dispose(){if(_disposed)return;CancelCombat();_disposed=true;}
        internal void OnAttackStarted(){}

        /// <summary>
        /// Needs a cadence preparation that applies to this attack and at least 6 stamina. The
        /// first hit of a swing spends one charge, and later hits of the same swing reuse it. Hits
        /// on one target within 4 s stack up to CadenceMaxStacks: hits at t=0, 2 and 7 give 1, 2,
        /// then 1, since 7-2 is over 4. Each hit costs 6 stamina and queues as many phantom hits as
        /// the stack count.
        /// </summary>
        private void CadenceHit(Character target)
        {
            FistPreparationSet.Entry entry=_preparations.Find("fist_cadence");
            if(entry==null||!entry.Charges.AppliesTo(_cadenceSpentAttack,_attack)||!Valid||target==null)return;
            if(WeaponTalents.Available(Player)<6f)return;
            double now=Time.timeAsDouble;
            if(_cadenceSpentAttack!=_attack)
            {
                if(!entry.Charges.Spend(now))return;
                _cadenceSpentAttack=_attack;
            }
            int id=target.GetInstanceID();
            CadenceStack stack;
            _cadenceStacks.TryGetValue(id,out stack);
            int count=now-stack.Last<=4d?Mathf.Min(FistRules.CadenceMaxStacks(Rank),stack.Count+1):1;
            _cadenceStacks[id]=new CadenceStack{Count=count,Last=now};
            // Pruning runs only when more than 24 targets are tracked.
            if(_cadenceStacks.Count>24)PruneCadence(now);
            Player.UseStamina(WeaponTalents.Cost(Player,6f));
            Vector3 direction=target.GetCenterPoint()-Player.GetCenterPoint();
            FistVfxRpc.Send(Player,FistVisualKind.CadenceAround,target.GetCenterPoint(),direction,count);
            if(MTSwordPlugin.Current!=null)MTSwordPlugin.Current.StartCoroutine(CadencePhantoms(target,count,_combatGeneration));
            _session.RefreshPreparationVisual();
        }

        /// <summary>
        /// Phantoms land 0.1 s apart at 0.12 damage scale, flagged as echo. The sequence ends early
        /// if combat was cancelled, the runtime became invalid, or the target stopped being
        /// hostile, for example by dying.
        /// </summary>
        private IEnumerator CadencePhantoms(Character target,int count,int generation)
        {
            WaitForSeconds gap=new WaitForSeconds(0.1f);
            for(int i=0;i<count;i++)
            {
                yield return gap;
                if(generation!=_combatGeneration||!Valid||!Hostile(target))yield break;
                Vector3 direction=target.GetCenterPoint()-Player.GetCenterPoint();
                HitSpecial(target,target.GetCenterPoint(),direction.sqrMagnitude>0.01f?direction.normalized:Player.transform.forward,0.12f,4f,0.4f,true);
            }
        }

        /// <summary>
        /// Keys are collected first because removing from a Dictionary during foreach throws.
        /// </summary>
        private void PruneCadence(double now)
        {
            _cadenceExpired.Clear();
            foreach(KeyValuePair<int,CadenceStack> pair in _cadenceStacks)if(now-pair.Value.Last>4d)_cadenceExpired.Add(pair.Key);
            for(int i=0;i<_cadenceExpired.Count;i++)_cadenceStacks.Remove(_cadenceExpired[i]);
        }

        /// <summary>
        /// Stacks older than 4 s read as 0 even before pruning removes them.
        /// </summary>
        internal int CadenceStacksOn(Character target)
        {
            CadenceStack stack;
            return target!=null&&_cadenceStacks.TryGetValue(target.GetInstanceID(),out stack)&&Time.timeAsDouble-stack.Last<=4d?stack.Count:0;
        }

        /// <summary>
        /// Takes the first free slot. Future echoes use one blow; otherwise CadenceBlows decides,
        /// depending on whether the flurry is running. The visual value adds 0.5 when there are
        /// several blows, e.g. count 3 with 2 blows sends 3.5.
        /// </summary>
        private void StartEchoes(int count,float damage,bool future)
        {
            int slot=-1;
            for(int i=0;i<_echoes.Length;i++)if(_echoes[i]==null){slot=i;break;}
            if(slot<0||MTSwordPlugin.Current==null)return;
            Vector3 origin=Player.GetCenterPoint();
            Vector3 forward=Player.GetLookDir().normalized;
            int blows=future?1:FistRules.CadenceBlows(Time.timeAsDouble<_flurryUntil);
            FistVfxRpc.Send(Player,future?FistVisualKind.FutureEcho:FistVisualKind.CadenceEcho,origin,forward,count+(blows>1?.5f:0f));
            _echoes[slot]=MTSwordPlugin.Current.StartCoroutine(EchoSequence(slot,count,blows,damage,origin,forward,_combatGeneration,future));
        }

        /// <summary>
        /// Waits 0.06 s for future echoes and 0.2 s otherwise. Non-future strikes step forward 0.8
        /// each: centers at 1.25, 2.05, 2.85. Extra blows come 0.15 s later at half damage. The
        /// finally frees the slot, and CancelEchoes also clears slots itself.
        /// </summary>
        private IEnumerator EchoSequence(int slot,int count,int blows,float damage,Vector3 origin,Vector3 forward,int generation,bool future)
        {
            yield return future?FutureLead:EchoBeat;
            try
            {
                for(int strike=0;strike<count&&generation==_combatGeneration&&Valid;strike++)
                {
                    Vector3 center=origin+forward*(1.25f+(future?0f:strike*0.8f));
                    for(int blow=0;blow<blows&&generation==_combatGeneration&&Valid;blow++)
                    {
                        if(blow>0)yield return CadenceHalfBeat;
                        EchoStrike(center,origin,forward,blow==0?damage:damage*0.5f);
                    }
                    if(strike+1<count)yield return future?EchoBeat:blows>1?CadenceHalfBeat:CadenceBeat;
                }
            }
            finally {_echoes[slot]=null;}
        }

        /// <summary>
        /// Hit sphere radius is 1.3 plus the target's radius. The dot test uses the unnormalized
        /// offset, so it skips only targets more than 0.1 units behind the origin along forward. A
        /// wall between origin and target blocks the hit.
        /// </summary>
        private void EchoStrike(Vector3 center,Vector3 origin,Vector3 forward,float damage)
        {
            List<Character> candidates=SwordQuery.All;
            for(int i=candidates.Count-1;i>=0;i--)
            {
                Character candidate=candidates[i];
                if(!Hostile(candidate))continue;
                float radius=1.3f+candidate.GetRadius();
                if((candidate.GetCenterPoint()-center).sqrMagnitude>radius*radius)continue;
                Vector3 toward=candidate.GetCenterPoint()-origin;
                if(Vector3.Dot(toward,forward)<-.1f)continue;
                if(Physics.Linecast(origin,candidate.GetCenterPoint(),Walls,QueryTriggerInteraction.Ignore))continue;
                HitSpecial(candidate,candidate.GetCenterPoint(),forward,damage,8f,.6f,true);
            }
        }

        /// <summary>
        /// The generation bumps first, so a coroutine that keeps running still exits at its next
        /// generation check.
        /// </summary>
        private void CancelEchoes()
        {
            _combatGeneration++;
            for(int i=0;i<_echoes.Length;i++)
            {
                if(_echoes[i]!=null)MTSwordPlugin.Current?.StopCoroutine(_echoes[i]);
                _echoes[i]=null;
            }
        }

        /// <summary>
        /// Needs the player's rigidbody and collider. If the movement service refuses, or returns a
        /// token that is inactive or arrives after the runtime became invalid, the token is
        /// disposed and nothing is paid. Stamina and cooldown are charged only after the dash
        /// starts.
        /// </summary>
        private bool StartStep(FistDefinition definition)
        {
            if(!Valid||Player.IsSwimming()||_movement==null)return false;
            if(SwordFields.Body.Invoke(Player)==null||SwordFields.Collider.Invoke(Player)==null)return false;
            FistStep operation=new FistStep(this);
            IMovementToken token;
            if(!_movement.TryStart(new MovementRequest(operation,20),out token))return false;
            if(token==null||!token.IsActive||!Valid){if(token!=null)token.Dispose();return false;}
            _stepToken=token;Pay(definition);
            FistVfxRpc.Send(Player,FistVisualKind.Step,Player.transform.position+Vector3.up*.2f,operation.Direction,FistRules.StepDistance(Rank));return true;
        }

        /// <summary>
        /// One projectile at a time. It copies the swing's natively hit targets so those targets
        /// are not damaged twice.
        /// </summary>
        private void LaunchAir()
        {
            if(_projectile!=null)return;
            _projectileExcluded.Clear();
            foreach(int id in _nativeTargets)_projectileExcluded.Add(id);
            Vector3 position=Player.GetCenterPoint();
            Vector3 direction=Player.GetLookDir().normalized;
            float range=FistRules.AirRange(Rank);
            _projectileId=FistVfxRpc.Send(Player,FistVisualKind.Projectile,position,direction,range);
            _projectile=MTSwordPlugin.Current.StartCoroutine(Fly(position,direction,range));
        }

        /// <summary>
        /// Waits one physics step, then moves 24 units per second each fixed step, clamped to the
        /// remaining range. At 0.02 s per step that is 0.48 per step, about 21 steps for range 10.
        /// The cast radius scales with the fraction travelled. Any nearest non-player hit stops the
        /// flight, including walls, where hit is null and Hostile rejects it, so there is no
        /// damage. The finally releases _projectile however the flight ends.
        /// </summary>
        private IEnumerator Fly(Vector3 position,Vector3 direction,float range)
        {
            float travelled=0f;
            yield return ProjectileStep;
            try
            {
                while(Valid&&travelled<range)
                {
                    float distance=Mathf.Min(24f*Time.fixedDeltaTime,range-travelled);
                    int count=Physics.SphereCastNonAlloc(position,0.45f*FistRules.AirScale(travelled/range),direction,_rayHits,distance,ProjectileMask,QueryTriggerInteraction.Ignore);
                    if(count>=_rayHits.Length)yield break;
                    float best=float.MaxValue;Character hit=null;bool found=false;Vector3 point=position;
                    for(int i=0;i<count;i++){RaycastHit candidate=_rayHits[i];Character victim=candidate.collider==null?null:candidate.collider.GetComponentInParent<Character>();if(victim==Player||candidate.distance>=best)continue;best=candidate.distance;hit=victim;found=true;point=candidate.point;}
                    if(found){if(Hostile(hit)&&!_projectileExcluded.Contains(hit.GetInstanceID()))HitSpecial(hit,point,direction,1.25f,10f,1.5f,false);FistVfxRpc.Send(Player,FistVisualKind.StopProjectile,point,direction,_projectileId);FistVfxRpc.Send(Player,FistVisualKind.Impact,point,direction,.6f);yield break;}
                    position+=direction*distance;travelled+=distance;yield return ProjectileStep;
                }
            }
            finally
            {
                _projectile=null;
            }
        }

        /// <summary>
        /// Sends StopProjectile with the stored id so the visual for this projectile ends.
        /// </summary>
        private void CancelProjectile()
        {
            if(_projectile==null)return;
            MTSwordPlugin.Current?.StopCoroutine(_projectile);
            _projectile=null;
            if(Player!=null)FistVfxRpc.Send(Player,FistVisualKind.StopProjectile,Player.GetCenterPoint(),Vector3.forward,_projectileId);
        }

        /// <summary>
        /// Step dash driven by the movement service. Start point, distance and direction are fixed
        /// when it is built, and the direction falls back to facing if the look vector is near
        /// zero.
        /// </summary>
        private sealed class FistStep : IMovementOperation
        {
            private readonly FistRuntime _owner;
            private readonly Rigidbody _body;
            private readonly CapsuleCollider _capsule;
            private readonly Vector3 _start;
            private float _elapsed;
            private readonly float _distance;
            private bool _stopped;
            internal readonly Vector3 Direction;
            internal FistStep(FistRuntime owner){_owner=owner;_body=SwordFields.Body.Invoke(owner.Player);_capsule=SwordFields.Collider.Invoke(owner.Player);_start=_body.position;_distance=FistRules.StepDistance(owner.Rank);Vector3 look=owner.Player.GetLookDir();Direction=look.sqrMagnitude<.01f?owner.Player.transform.forward:look.normalized;}
            /// <summary>
            /// Position follows a line over 0.3 s from the fixed start. With distance 4 and 0.1 s
            /// elapsed, the target point is 1.33 m out. Returning false ends the dash: when
            /// stopped, when the runtime is invalid or swimming, on a wall within 0.15, on any
            /// character within 0.45, or once 0.3 s have passed.
            /// </summary>
            public bool Step(float dt)
            {
                if(_stopped||!_owner.Valid||_owner.Player.IsSwimming())return false;
                _elapsed=Mathf.Min(.3f,_elapsed+dt);
                Vector3 next=_start+Direction*(_distance*_elapsed/.3f),delta=next-_body.position;
                float length=delta.magnitude;
                if(length>.0001f)
                {
                    Vector3 scale=_capsule.transform.lossyScale;
                    // Converts capsule radius and half height to world scale; the half height is
                    // at least the radius, so the segment between sphere centers never inverts.
                    float radius=_capsule.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z));
                    float half=Mathf.Max(radius,_capsule.height*Mathf.Abs(scale.y)*.5f);
                    Vector3 center=_capsule.transform.TransformPoint(_capsule.center),direction=_capsule.transform.up*(half-radius);
                    RaycastHit wall;
                    if(Physics.CapsuleCast(center+direction,center-direction,radius*.9f,delta/length,out wall,length+.15f,PRIRONOR.Weapons.Fists.FistRuntime.Walls,QueryTriggerInteraction.Ignore))return false;
                    int count=Physics.SphereCastNonAlloc(center,radius,delta/length,_owner._stepHits,length+.45f,PRIRONOR.Weapons.Fists.FistRuntime.Characters,QueryTriggerInteraction.Ignore);
                    if(count>=_owner._stepHits.Length)return false;
                    Character victim=null;float best=float.MaxValue;Vector3 point=center;
                    for(int i=0;i<count;i++)
                    {
                        RaycastHit hit=_owner._stepHits[i];
                        Character candidate=hit.collider==null?null:hit.collider.GetComponentInParent<Character>();
                        if(candidate==null||candidate==_owner.Player||hit.distance>=best)continue;
                        victim=candidate;best=hit.distance;point=hit.point;
                    }
                    // The first character met ends the dash. It is struck once, if hostile and not
                    // already handled this swing, since Add marks it.
                    if(victim!=null)
                    {
                        if(_owner.Hostile(victim)&&_owner._nativeTargets.Add(victim.GetInstanceID()))_owner.HitSpecial(victim,point,Direction,1.2f,18f,2f,false);
                        return false;
                    }
                    // The body and transform are moved directly, and velocity is zeroed so physics
                    // does not carry extra motion.
                    _body.position=next;
                    _body.linearVelocity=Vector3.zero;
                    _owner.Player.transform.position=next;
                }
                return _elapsed<.3f;
            }
            /// <summary>
            /// Clearing _stepToken re-enables attacks and arts; _stopped makes any later Step call
            /// return false.
            /// </summary>
            public void Stop(MovementStopReason reason){if(_stopped)return;_stopped=true;_owner._stepToken=null;}
        }

        /// <summary>
        /// Refuses to overlap swings and assigns a new attack id. A pending counter window is
        /// consumed into the damage bonus. Each active, ready prepared art except cadence is marked
        /// for this swing, and finale also needs combo charges. Step is not paid here: StartStep
        /// pays, and its charge is spent only if enough stamina remains and the dash actually
        /// starts.
        /// </summary>
        internal void BeginSwing()
        {
            ExpirePreparation();
            if(!Valid||_attack!=0)return;
            _attack=++_sequence;
            _swingCharges=0;
            _counterBonus=0f;
            _nativeTargets.Clear();
            Array.Clear(_swingArts,0,_swingArts.Length);
            if(Time.timeAsDouble<_counterUntil){_counterBonus=0.8f;_counterUntil=0;}
            for(int i=0;i<_preparations.Entries.Length;i++)
            {
                FistPreparationSet.Entry entry=_preparations.Entries[i];
                FistDefinition d=entry.Definition;
                if(!entry.Active||d.Id=="fist_cadence"||Availability(d)!=FistAvailability.Ready)continue;
                if(d.Id=="fist_finale"&&Charges==0)continue;
                _swingArts[i]=true;
                if(d.Id=="fist_finale")
                {
                    // Finale consumes every combo charge into _swingCharges and drops the combo
                    // credit still pending in the ledger.
                    _swingCharges=_combo.Consume(Time.timeAsDouble);
                    _contacts.ConsumeCombo();
                }
                if(d.Id!="fist_step")
                {
                    Pay(d);
                    SpendPrepared(entry);
                }
            }
            if(SwingArt("fist_step"))
            {
                FistPreparationSet.Entry step=_preparations.Find("fist_step");
                if(WeaponTalents.Available(Player)>=step.Definition.Cost&&StartStep(step.Definition))SpendPrepared(step);
            }
            // Finale adds a 0.4 s recovery, which CanAttack enforces.
            if(SwingArt("fist_finale"))_recoveryUntil=Time.timeAsDouble+0.4d;
            _bastionStrike=Bastion.BeginPunch();
            _bastionForce=Bastion.PunchForce;
            // Flattened look direction, falling back to facing when looking straight up or down.
            Vector3 direction=Vector3.ProjectOnPlane(Player.GetLookDir(),Vector3.up);
            direction=direction.sqrMagnitude>.0001f?direction.normalized:Player.transform.forward;
            Vector3 origin=Player.GetCenterPoint()+direction*.45f;
            // The plain punch visual alternates with attack parity: attack 6 sends 1, attack 7
            // sends 0.
            if(!SwingArt("fist_finale")&&!SwingArt("fist_step"))FistVfxRpc.Send(Player,FistVisualKind.Punch,origin,direction,(_attack&1)==0?1f:0f);
            // Finale visual size is 3.5 plus one per consumed charge: 3 charges give 6.5.
            if(SwingArt("fist_finale"))FistVfxRpc.Send(Player,FistVisualKind.Finale,origin,direction,3.5f+1f*_swingCharges);
        }

        /// <summary>
        /// Handles only the player's own unarmed swing hits on hostiles. Derived hits from
        /// HitSpecial are marked and skipped, so specials never feed fervor or cadence. Bonuses add
        /// to one multiplier: a counter (0.8) with a finale multiplier of 2.0 gives 1+0.8+1.0 =
        /// 2.8. The Bastion bonus goes to the first processed hit, then is zeroed.
        /// </summary>
        internal void ModifyContact(Character target,HitData hit)
        {
            if(!Valid||_attack==0||hit==null||BasicAttackClassification.IsDerived(hit)||!Hostile(target)||hit.m_skill!=Skills.SkillType.Unarmed||hit.GetAttacker()!=Player||hit.GetTotalDamage()<=0f)return;
            if(!_nativeTargets.Add(target.GetInstanceID()))return;
            Fervor(target);
            CadenceHit(target);
            ExpectContact(target,_attack,!SwingArt("fist_finale"));
            float multiplier=1f+_counterBonus;
            if(SwingArt("fist_plexus"))
            {
                multiplier+=FistRules.PlexusDamage(Rank);
                hit.m_staggerMultiplier*=3f;
                // Sets the status effect only when the hit carries none.
                if(hit.m_statusEffectHash==0)hit.m_statusEffectHash="PRIRONOR.Weapons.HuntingPin".GetStableHashCode();
            }
            if(SwingArt("fist_finale"))
            {
                multiplier+=FistRules.FinaleMultiplier(_swingCharges,Rank)-1f;
                hit.m_staggerMultiplier*=4f;
            }
            hit.m_damage.Modify(multiplier);
            if(SwingArt("fist_plexus")||SwingArt("fist_finale"))WeaponTalents.Hit(Player,target,hit);
            if(_bastionStrike>0f||_bastionForce>0f){hit.m_damage.m_blunt+=_bastionStrike;hit.m_pushForce+=_bastionForce;_bastionStrike=_bastionForce=0f;}
            if(!SwingArt("fist_step"))FistVfxRpc.Send(Player,FistVisualKind.Impact,hit.m_point,Player.GetLookDir(),.5f);
        }
        /// <summary>
        /// Plexus adds 1.2 on top of the rank-based reach.
        /// </summary>
        internal float ReachBonus{get{return FistRules.CompressedReach(Rank)+(SwingArt("fist_plexus")?1.2f:0f);}}
        /// <summary>
        /// Linear search by id; an unknown id reads false.
        /// </summary>
        private bool SwingArt(string id)
        {
            for(int i=0;i<FistRules.All.Length;i++)
                if(FistRules.All[i].Id==id)return _swingArts[i];
            return false;
        }

        /// <summary>
        /// Finishing effects fire only for a successful swing while Valid. The finally resets swing
        /// state even on the early return. Cadence is cancelled here once exhausted, so its
        /// cooldown starts after every hit of the swing has landed.
        /// </summary>
        internal void EndSwing(bool success)
        {
            if(_attack==0)return;
            try
            {
                if(!success||!Valid)return;
                if(SwingArt("fist_air"))LaunchAir();
                if(SwingArt("fist_palm"))Palm();
                if(SwingArt("fist_expansion"))Expansion();
            }
            finally
            {
                Array.Clear(_swingArts,0,_swingArts.Length);
                FistPreparationSet.Entry cadence=_preparations.Find("fist_cadence");
                if(cadence!=null&&cadence.Charges.Exhausted)CancelEntry(cadence);
                _attack=0;
                _counterBonus=_bastionStrike=_bastionForce=0f;
                _session.RefreshPreparationVisual();
            }
        }

        /// <summary>
        /// Cone hit: within range, not at the origin, within 60 degrees of the look direction (dot
        /// 0.5), with clear line of sight. Low damage, heavy push.
        /// </summary>
        private void Palm()
        {
            Vector3 origin=Player.GetCenterPoint(),direction=Player.GetLookDir().normalized;
            float range=FistRules.PalmRange(Rank);
            FistVfxRpc.Send(Player,FistVisualKind.Palm,origin,direction,range);
            List<Character> candidates=SwordQuery.All;
            for(int i=candidates.Count-1;i>=0;i--)
            {
                Character victim=candidates[i];
                if(!Hostile(victim))continue;
                Vector3 toward=victim.GetCenterPoint()-origin;
                if(toward.sqrMagnitude>range*range||toward.sqrMagnitude<.001f||Vector3.Dot(toward.normalized,direction)<.5f)continue;
                if(Physics.Linecast(origin,victim.GetCenterPoint(),Walls,QueryTriggerInteraction.Ignore))continue;
                HitSpecial(victim,victim.GetCenterPoint(),direction,0.2f,35f,1f);
            }
        }

        /// <summary>
        /// Sphere around the player with line of sight; each target is pushed away from the player.
        /// </summary>
        private void Expansion()
        {
            Vector3 origin=Player.GetCenterPoint();float radius=FistRules.ExpansionRadius(Rank);
            FistVfxRpc.Send(Player,FistVisualKind.Expansion,origin,Player.GetLookDir(),radius);
            List<Character> candidates=SwordQuery.All;
            for(int i=candidates.Count-1;i>=0;i--)
            {
                Character victim=candidates[i];
                if(!Hostile(victim)||(victim.GetCenterPoint()-origin).sqrMagnitude>radius*radius)continue;
                if(Physics.Linecast(origin,victim.GetCenterPoint(),Walls,QueryTriggerInteraction.Ignore))continue;
                HitSpecial(victim,victim.GetCenterPoint(),(victim.GetCenterPoint()-origin).normalized,0.8f,25f,2f);
            }
        }

        /// <summary>
        /// Excludes the player, the dead, other players and tamed creatures, then defers to
        /// BaseAI.IsEnemy.
        /// </summary>
        private bool Hostile(Character target){return target!=null&&target!=Player&&!target.IsDead()&&!target.IsPlayer()&&!target.IsTamed()&&BaseAI.IsEnemy(Player,target);}
        /// <summary>
        /// Damage comes from the current weapon, scaled by rank and unarmed skill, and by 1.25 more
        /// while empowerment is active. It is tagged with _sequence, not _attack, so hits landing
        /// after EndSwing (phantoms, echoes, projectile) still carry the latest swing's id. It is
        /// expected without combo credit.
        /// </summary>
        private void HitSpecial(Character target,Vector3 point,Vector3 direction,float multiplier,float push,float stagger,bool echo=false)
        {
            if(!Valid||!Hostile(target))return;
            HitData.DamageTypes damage=Player.GetCurrentWeapon().GetDamage();
            damage.Modify(multiplier*FistRules.DamageScale(Rank)*FistRules.SkillScale(Player.GetSkillFactor(Skills.SkillType.Unarmed)));
            if(MTSwordPlugin.Current?.Empowerment?.IsActive(Player.GetPlayerID()) ?? false)damage.Modify(1.25f);
            HitData hit=new HitData {m_damage=damage,m_point=point,m_dir=direction,m_skill=Skills.SkillType.Unarmed,m_pushForce=push,m_staggerMultiplier=stagger};
            hit.SetAttacker(Player);
            BasicAttackClassification.MarkDerived(hit,_sequence);
            ExpectContact(target,_sequence,false);
            WeaponTalents.Hit(Player,target,hit,echo);
            target.Damage(hit);
        }
    }
}
