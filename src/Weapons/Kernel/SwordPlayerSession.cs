/*
 * Holds one player's combat state: it builds every weapon runtime with itself as the shared host,
 * keeps timed windows as absolute Time.timeAsDouble deadlines, and turns swings, blocks and kills
 * into experience for sword styles and weapon mastery kinds. Rank-ups are not shown right away.
 * They queue rank notices and chronicle entries and set a dirty flag, and FlushRankFeedback later
 * raises ProgressChanged, shows the notices and records the chronicles. CheckWeapon cancels
 * pending preparations when the equipped item changes. Dispose drains all queued feedback, tears
 * down the runtimes and, for the owning player, removes the session's status effects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Foundation.Public.Diagnostics;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Persistence;
using PRIRONOR.Weapons.Polearms;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Techniques.Adapters;
using PRIRONOR.Weapons.Techniques.Application;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Techniques.Runtime;
using PRIRONOR.Weapons.Tactical;
using PRIRONOR.Weapons.UI;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Clubs.Thunder;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using PRIRONOR.Weapons.MasteryArts;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed class SwordPlayerSession : IDisposable
    {
        /// <summary>
        /// Hash of the "Rested" status effect; Award and AwardWeapon scale experience by 1.25 while
        /// the player has it.
        /// </summary>
        private static readonly int RestedHash="Rested".GetStableHashCode();
        /// <summary>
        /// Perf probe sections around the three stages of Award: the store update, the rank
        /// recording and the progress-changed marking.
        /// </summary>
        private static readonly int AwardStoreSection=PerfProbe.Register("SwordSwing.Award.Store");
        private static readonly int AwardRanksSection=PerfProbe.Register("SwordSwing.Award.RankNotice");
        private static readonly int AwardChangedSection=PerfProbe.Register("SwordSwing.Award.ProgressChanged");
        /// <summary>
        /// Fixed style order used by RecordSchoolTrial; each index lines up with the same slot in
        /// _styleRanksBefore.
        /// </summary>
        private static readonly SwordStyle[] AllStyles={SwordStyle.Sword,SwordStyle.Water,SwordStyle.North};
        /// <summary>
        /// A queued rank-up toast, shown later by FlushRankFeedback.
        /// </summary>
        private struct PendingNotice{internal string NameKey;internal string IconFamily;internal int Rank;}
        private readonly ExecuteAssault _assault;
        /// <summary>
        /// Absolute time until which a counter is open; a value of 0 or any past time means closed.
        /// </summary>
        private double _counterUntil;
        /// <summary>
        /// Last weapon seen by CheckWeapon, compared by reference to detect an equipment change.
        /// </summary>
        private ItemDrop.ItemData _weapon;
        /// <summary>
        /// Set by MarkProgressChanged so that FlushRankFeedback raises ProgressChanged once for any
        /// number of changes between flushes.
        /// </summary>
        private bool _progressDirty;
        private readonly SwordTrainingSession _training=new SwordTrainingSession();
        private readonly AssaultSessionState _assaultState=new AssaultSessionState();
        /// <summary>
        /// Set to null in Dispose, after the final flush, so subscribers are released with the
        /// session.
        /// </summary>
        internal event System.Action ProgressChanged;
        internal bool HasActiveSwing{get{return _training.HasActiveAttack;}}
        internal Player Player{get;}
        internal SwordProgressStore Progress{get;}
        internal WeaponMasteryStore WeaponMastery{get;}
        internal FistRuntime Fists{get;}
        internal RavenStepRuntime RavenStep{get;}
        internal AirSlashRuntime AirSlash{get;}
        internal BowRetreatRuntime BowRetreat{get;}
        internal BowPiercingRuntime BowPiercing{get;}
        internal BowGodRuntime BowGod{get;}
        internal BowBindRuntime BowBind{get;}
        internal BowFocusRuntime BowFocus{get;}
        internal BowEagleRuntime BowEagle{get;}
        internal BowFletchingRuntime BowFletching{get;}
        internal MasterRepairRuntime RepairChannel{get;}
        internal BowRainRuntime BowRain{get;}
        internal BowVolleyRuntime BowVolley{get;}
        internal AxeCleaveRuntime AxeCleave{get;}
        internal AxeWhirlRuntime AxeWhirl{get;}
        internal AxeBoomerangRuntime AxeBoomerang{get;}
        internal AxeThirstRuntime AxeThirst{get;}
        internal ClubQuakeRuntime ClubQuake{get;}
        internal ClubSpinRuntime ClubSpin{get;}
        internal ClubStandRuntime ClubStand{get;}
        internal ClubReinforceRuntime ClubReinforce{get;}
        internal TacticalArtRuntime TacticalArts{get;}
        internal ClubCrushRuntime ClubCrush{get;}
        internal SpearLungeRuntime SpearLunge{get;}
        internal SpearProjectionRuntime SpearProjection{get;}
        internal SpearTeleportRuntime SpearTeleport{get;}
        internal SpearVaultRuntime SpearVault{get;}
        internal SpearGuardRuntime SpearGuard{get;}
        internal SpearDragonRuntime SpearDragon{get;}
        internal AtgeirSweepRuntime AtgeirSweep{get;}
        internal AtgeirGaleRuntime AtgeirGale{get;}
        internal AtgeirMillRuntime AtgeirMill{get;}
        internal AtgeirReapRuntime AtgeirReap{get;}
        internal WeaponArtRuntime WeaponArts{get;}
        internal MasteryArtState MasteryArts{get;}
        internal DeferredWeaponAttacks PreparedWeaponAttacks{get;}
        /// <summary>
        /// Seconds until the next assault may run, clamped to 0 once AvailableAt has passed.
        /// </summary>
        internal float AssaultCooldownRemaining{get{return UnityEngine.Mathf.Max(0f,(float)(_assaultState.AvailableAt-UnityEngine.Time.timeAsDouble));}}
        /// <summary>
        /// One last-training time per weapon mastery kind; -999 puts the first hit far outside any
        /// throttle window, so it always counts.
        /// </summary>
        private static double[] InitialTrainingTimes()
        {
            var times = new double[WeaponMasteryData.Count];
            for (int index = 0; index < times.Length; index++) times[index] = -999;
            return times;
        }
        /// <summary>
        /// Animation speed factor taken from the fist runtime. Berserker raises it to at least
        /// 1.35. With knives, Knife Dance also lifts it to at least 1.35 and a prepared knife_echo
        /// to at least 1.2. Example: a factor of 1.0 with only knife_echo prepared returns 1.2, and
        /// with Berserker as well it returns 1.35.
        /// </summary>
        internal float AttackSpeedFactor
        {
            get
            {
                // A null player or status manager makes the ?? fall back to false, so only the
                // fist factor is used.
                float value = Player?.GetSEMan()?.HaveStatusEffect(BerserkerEffect.Hash) ?? false
                    ? UnityEngine.Mathf.Max(Fists.AnimationFactor, 1.35f)
                    : Fists.AnimationFactor;
                // Any other skill type, or no weapon at all, returns here, so the knife boosts
                // below apply only while knives are equipped.
                if (Player?.GetCurrentWeapon()?.m_shared?.m_skillType != global::Skills.SkillType.Knives)
                    return value;
                if (KnifeDance.IsActive) value = UnityEngine.Mathf.Max(value, 1.35f);
                if (PreparedWeaponAttacks.IsPrepared("knife_echo")) value = UnityEngine.Mathf.Max(value, 1.2f);
                return value;
            }
        }
        internal float CounterRemaining{get{return UnityEngine.Mathf.Max(0f,(float)(_counterUntil-UnityEngine.Time.timeAsDouble));}}
        internal double GuardBreakUntil{get;set;}
        internal FlowGuard Flow{get;private set;}
        internal int EquipmentChangeDepth{get;set;}
        /// <summary>
        /// Deadline of the first-hit bonus window; OpenFirstHit sets it and ConsumeFirstHit reads
        /// it and clears it.
        /// </summary>
        internal double FirstHitUntil{get;private set;}
        internal SwordTechniqueManager Techniques{get;}
        internal IMovementService Movement{get;}
        internal SpearEmberStacks SpearEmbers{get;}=new SpearEmberStacks();
        /// <summary>
        /// Three slots indexed by (int)SwordStyle for Train's 0.65 second throttle; -999 lets the
        /// first call through.
        /// </summary>
        private readonly double[] _lastTraining=new[]{-999d,-999d,-999d};
        private readonly double[] _lastWeaponTraining=InitialTrainingTimes();
        internal readonly UtilityRuntime[] Utilities=new[]{
            new UtilityRuntime(new CombatBreath()),new UtilityRuntime(new Berserker()),new UtilityRuntime(new GuardBreak()),
            new UtilityRuntime(new SmokeBomb()),new UtilityRuntime(new LastBreath())};
        internal KnifeCriticalRuntime KnifeCritical{get;}=new KnifeCriticalRuntime();
        internal KnifePressureRuntime KnifePressure{get;}=new KnifePressureRuntime();
        /// <summary>
        /// Reused by RecordSchoolTrial to hold each style's rank before a trial is recorded.
        /// </summary>
        private readonly int[] _styleRanksBefore=new int[3];
        /// <summary>
        /// Starting at -100 keeps SwitchedWeaponRecently false until the first real weapon change.
        /// </summary>
        private double _switchedAt=-100;
        private readonly Queue<PendingNotice> _pendingNotices=new Queue<PendingNotice>(4);
        /// <summary>
        /// A queued journal entry; FlushRankFeedback may drain only one of these per call.
        /// </summary>
        private struct PendingChronicle{internal string EventId;internal string TextKey;internal string[] Arguments;}
        private readonly Queue<PendingChronicle> _pendingChronicles=new Queue<PendingChronicle>(8);
        /// <summary>
        /// The visuals are preloaded and PreparedWeaponAttacks and Flow are created before the
        /// runtimes. Legacy mastery data is migrated before SwordProgressStore and
        /// WeaponMasteryStore are built from the same player.
        /// </summary>
        internal SwordPlayerSession(Player player,IMovementService movement)
        {
            Player=player;Movement=movement;BreathVisual.Preload(player);SwordMoonArcVisual.Preload(player);PreparedWeaponAttacks=new DeferredWeaponAttacks(this);Flow=new FlowGuard(this);
            // Snapshot of the current weapon, so the first CheckWeapon does not treat the weapon
            // equipped at start as a change.
            _weapon=player!=null?player.GetCurrentWeapon():null;
            if(player!=null)MasteryLadderData.MigrateLegacy(player.m_customData);
            Progress=new SwordProgressStore(player);
            WeaponMastery=new WeaponMasteryStore(player);
            Fists=new FistRuntime(this,movement);
            AirSlash=new AirSlashRuntime(this);
            BowRetreat=new BowRetreatRuntime(this);BowPiercing=new BowPiercingRuntime(this);BowGod=new BowGodRuntime(this);BowBind=new BowBindRuntime(this);BowFocus=new BowFocusRuntime(this);BowEagle=new BowEagleRuntime(this);BowFletching=new BowFletchingRuntime(this);RepairChannel=new MasterRepairRuntime(this);BowRain=new BowRainRuntime(this);BowVolley=new BowVolleyRuntime(this);
            AxeCleave=new AxeCleaveRuntime(this);AxeWhirl=new AxeWhirlRuntime(this);AxeBoomerang=new AxeBoomerangRuntime(this);AxeThirst=new AxeThirstRuntime(this);
            ClubQuake=new ClubQuakeRuntime(this);ClubSpin=new ClubSpinRuntime(this);ClubStand=new ClubStandRuntime(this);ClubReinforce=new ClubReinforceRuntime(this);TacticalArts=new TacticalArtRuntime(this);
            ClubCrush=new ClubCrushRuntime(this);
            SpearProjection=new SpearProjectionRuntime(this);SpearTeleport=new SpearTeleportRuntime(this,movement,new SpearTeleportSettings(3,20f,20f,60f,20));SpearLunge=new SpearLungeRuntime(this,movement);SpearVault=new SpearVaultRuntime(this,movement);SpearGuard=new SpearGuardRuntime(this);SpearDragon=new SpearDragonRuntime(this,movement);
            KnifeDance=new KnifeDanceRuntime(this);KnifeFan=new KnifeFanRuntime(this);KnifeParry=new KnifeParryRuntime(this);KnifeVeil=new KnifeVeilRuntime(this);RavenStep=new RavenStepRuntime(this,movement);
            AtgeirSweep=new AtgeirSweepRuntime(this);AtgeirGale=new AtgeirGaleRuntime(this);
            AtgeirMill=new AtgeirMillRuntime(this);AtgeirReap=new AtgeirReapRuntime(this,movement);
            WeaponArts=new WeaponArtRuntime(this,movement);
            MasteryArts=new MasteryArtState(this);
            Techniques=new SwordTechniqueManager(this,movement);
            _assault=new ExecuteAssault(_assaultState,movement);
        }
        /// <summary>
        /// Runs the assault at the current time with an actor that wraps the player and the current
        /// sword rank. CompleteAssault is passed as the callback, which opens a 1 second first-hit
        /// window.
        /// </summary>
        internal AssaultExecutionResult Assault()
        {
            return _assault.Execute(
                new ValheimAssaultActor(Player,Progress.Rank,CompleteAssault),
                UnityEngine.Time.timeAsDouble);
        }
        /// <summary>
        /// Detects a weapon change by reference. On a change it stores the switch time, cancels
        /// thunder effects, cancels or clears every weapon-specific preparation and channel,
        /// removes the club stand effect, and refreshes talent usage. Technique state is told of
        /// the change only when a weapon was held before, so equipping from empty hands skips
        /// OnWeaponChanged.
        /// </summary>
        internal void CheckWeapon()
        {
            ItemDrop.ItemData current=Player!=null?Player.GetCurrentWeapon():null;
            if(current==_weapon)return;
            bool hadWeapon=_weapon!=null;
            _weapon=current;
            ThunderController.Find(Player)?.CancelEffects();
            // SwitchedWeaponRecently reads this time for the following 3 seconds.
            _switchedAt=UnityEngine.Time.timeAsDouble;
            KnifeVeil.Cancel();RavenStep.Cancel();TacticalArts.Cancel();
            SpearVault.Cancel();SpearDragon.Cancel();SpearGuard.Cancel();SpearProjection.Clear();SpearTeleport.Clear();
            AtgeirMill.Cancel();AtgeirReap.Cancel();ClubSpin.Cancel();ClubCrush.Cancel();AxeCleave.CancelPreparation();
            Player.GetSEMan()?.RemoveStatusEffect(ClubStandEffect.Hash,false);
            WeaponArts.EquipmentChanged();
            BowVolley.Cancel();BowFletching.Dispose();
            Fists.CancelCombat();WeaponArts.CancelEcho();PreparedWeaponAttacks.Clear();
            if(hadWeapon)Techniques?.OnWeaponChanged(Player);
            MTSwordPlugin.Current?.RefreshTalentUsage();
        }
        internal void RefreshPreparationVisual()
        {
            MTSwordPlugin.Current?.PreparedWeaponVisual?.Refresh(this);
            MartialAuraVisual.RefreshEquipment(Player);
        }
        /// <summary>
        /// Teardown happens in a fixed order. Thunder effects and talents are released first.
        /// Queued feedback is then flushed in full while ProgressChanged subscribers are still
        /// attached. Only after that are the events, the flow guard and every runtime disposed.
        /// </summary>
        public void Dispose()
        {
            ThunderController.Find(Player)?.CancelEffects();
            WeaponTalents.Clear(Player);
            WeaponTalentProvider.Instance.Release(Player);
            // Passing true drains every pending chronicle, not just one, so nothing queued is lost
            // at teardown.
            FlushRankFeedback(true);
            ProgressChanged=null;
            Flow?.Unequip();
            Fists.Dispose();PreparedWeaponAttacks.Clear();_assault.Dispose();AirSlash.Dispose();
            BowRetreat.Dispose();BowPiercing.Dispose();BowGod.Dispose();BowBind.Dispose();BowFocus.Dispose();BowVolley.Cancel();BowFletching.Dispose();RepairChannel.Dispose();BowEagle.Dispose();BowRain.Dispose();
            AxeCleave.Dispose();AxeWhirl.Dispose();AxeBoomerang.Dispose();
            ClubSpin.Dispose();ClubCrush.Dispose();
            SpearProjection.Clear();SpearTeleport.Dispose();SpearLunge.Dispose();SpearVault.Dispose();SpearGuard.Dispose();SpearDragon.Dispose();
            KnifeDance.Dispose();KnifeCritical.Clear();KnifeVeil.Dispose();RavenStep.Dispose();TacticalArts.Dispose();
            AtgeirMill.Dispose();AtgeirReap.Dispose();
            WeaponArts?.Dispose();
            MasteryArts?.Dispose();
            Techniques.Dispose();
            GuardBreakUntil=0;
            // Only the owning player's instance removes the posture, breath, berserker and wind
            // status effects.
            if(Player!=null&&Player.IsOwner())
            {
                foreach(MartialPostureRule rule in MartialPostureRules.All)
                    Player.GetSEMan().RemoveStatusEffect(MartialPostureEffect.HashFor(rule.Id),false);
                Player.GetSEMan().RemoveStatusEffect(LastBreathEffect.Hash,false);
                Player.GetSEMan().RemoveStatusEffect(BreathEffect.Hash,false);
                Player.GetSEMan().RemoveStatusEffect(BerserkerEffect.Hash,false);
                Player.GetSEMan().RemoveStatusEffect(WindrunEffect.Hash,false);
                Player.GetSEMan().RemoveStatusEffect(WindStanceEffect.Hash,false);
            }
        }
        /// <summary>
        /// Callback passed to the assault actor; a finished assault grants a 1 second first-hit
        /// window.
        /// </summary>
        private void CompleteAssault(){OpenFirstHit(1f);}
        internal void OpenFirstHit(float duration){FirstHitUntil=UnityEngine.Time.timeAsDouble+duration;}
        /// <summary>
        /// Overwrites the counter deadline with now plus 1.5 s even if it shortens a longer window,
        /// unlike OpenCounterWindow, which only extends it.
        /// </summary>
        internal void OpenCounter(bool perfect){_counterUntil=UnityEngine.Time.timeAsDouble+1.5;if(perfect)MartialPostureEffect.OnPerfectBlock(Player);}
        /// <summary>
        /// Returns 0 when the training session refuses a new attack. Otherwise it awards the
        /// upgrade experience, plus 8 more when the fatigue check passes at the current stamina,
        /// and returns the token that the caller later hands to FinishSwing. If an award throws,
        /// the attack is finished before rethrowing, so the token is not left open.
        /// </summary>
        internal int Swing()
        {
            int token=_training.StartAttack(UnityEngine.Time.timeAsDouble);
            if(token==0)return 0;
            try
            {
                Award(_training.Upgrade(UnityEngine.Time.timeAsDouble,1));
                if(_training.Fatigue(UnityEngine.Time.timeAsDouble,((Character)Player).GetStaminaPercentage()))Award(8);
                return token;
            }
            catch{_training.FinishAttack(token);throw;}
        }
        /// <summary>
        /// Reports whether the first-hit window was still open and closes it in every case, so each
        /// window pays out at most once.
        /// </summary>
        internal bool ConsumeFirstHit()
        {
            bool value=FirstHitUntil>UnityEngine.Time.timeAsDouble;FirstHitUntil=0;return value;
        }
        /// <summary>
        /// Perfect parries trigger the parry talent. Fist blocks are handled entirely by the fist
        /// runtime. Other blocks feed tactical and mastery arts and train Water by 3 or 8, which
        /// Train doubles to 6 or 16 subject to its throttle. A perfect block then opens a 1.5 s
        /// counter, and the flow guard may open one as well.
        /// </summary>
        internal void Block(bool perfect,HitData hit=null,Character attacker=null,HitData.DamageTypes original=default(HitData.DamageTypes))
        {
            if(perfect)WeaponTalents.Parry(Player);
            if(FistRuntime.Equipped(Player)){Fists.OnBlock(perfect);return;}
            TacticalArts.OnBlock(attacker);
            MasteryArts.OnBlock(perfect,attacker,original);
            Train(SwordStyle.Water,perfect?8:3);
            // At Water Saint rank a perfect block against a living attacker reflects part of the
            // blocked damage.
            if(perfect&&attacker!=null&&!attacker.IsDead()&&WeaponSchoolRules.WaterSaint(Progress.RankFor(SwordStyle.Water)))
            {
                // The reflected hit copies the original damage and is scaled to 20% below.
                // Example: 100 slash blocked returns 20 slash, with 1.5 times the usual stagger.
                var dealt=new HitData
                {
                    m_damage=original.Clone(),
                    m_point=attacker.GetCenterPoint(),
                    m_dir=(attacker.transform.position-Player.transform.position).normalized,
                    m_staggerMultiplier=1.5f
                };
                dealt.m_damage.Modify(0.2f);dealt.SetAttacker(Player);attacker.Damage(dealt);
            }
            if(perfect){_counterUntil=UnityEngine.Time.timeAsDouble+1.5;MartialPostureEffect.OnPerfectBlock(Player);}
            if(Flow!=null && Flow.OnBlock(Player,perfect,hit,attacker,original))
            {
                // When the flow guard handles the block, every active flow except spell_cut
                // reopens the 1.5 s counter.
                if(Flow.ActiveId!="spell_cut")_counterUntil=UnityEngine.Time.timeAsDouble+1.5;
                // The technique cooldown starts only once the flow it belongs to is no longer
                // active.
                if(!Flow.IsActive(Flow.ActiveId))Techniques?.StartCooldown(Flow.ActiveId);
            }
        }
        /// <summary>
        /// Reports whether the counter was open, then closes both the counter and the SpearHorizon
        /// mastery window regardless of the result.
        /// </summary>
        internal bool ConsumeCounter()
        {
            bool value=_counterUntil>UnityEngine.Time.timeAsDouble;MasteryArts.Close(MasteryWindow.SpearHorizon);_counterUntil=0;return value;
        }
        /// <summary>
        /// Ignores non-positive amounts and out-of-range kinds. Each kind has its own throttle from
        /// WeaponMasteryRules, and the timestamp moves only when experience is actually awarded.
        /// </summary>
        internal void TrainWeapon(WeaponMasteryKind kind,int amount)
        {
            int bucket=(int)kind;
            if(amount<=0||bucket<0||bucket>=_lastWeaponTraining.Length)return;
            double now=UnityEngine.Time.timeAsDouble;
            if(now-_lastWeaponTraining[bucket]<WeaponMasteryRules.HitThrottleSeconds(kind))return;
            _lastWeaponTraining[bucket]=now;AwardWeapon(kind,amount);
        }
        /// <summary>
        /// Throttles each style to one award per 0.65 s. Styles other than Sword earn double.
        /// Example: Train(Water,3) becomes Award(Water,6), which is 8 while Rested (6 times 1.25 is
        /// 7.5, rounded up).
        /// </summary>
        internal void Train(SwordStyle style,int amount)
        {
            int bucket=(int)style;double now=UnityEngine.Time.timeAsDouble;
            if(now-_lastTraining[bucket]<0.65)return;
            _lastTraining[bucket]=now;
            Award(style,style==SwordStyle.Sword?amount:amount*2);
        }
        internal void FinishSwing(int token){_training.FinishAttack(token);}
        /// <summary>
        /// Awards whatever contact experience the training session returns; a zero or negative
        /// amount is ignored by Award.
        /// </summary>
        internal void Contact(){Award(_training.Contact(UnityEngine.Time.timeAsDouble));}
        private void Award(int amount){Award(SwordStyle.Sword,amount);}
        /// <summary>
        /// Applies the Rested bonus with rounding up, so 5 becomes 7. It stores the experience and
        /// queues rank feedback for any rank gained. When Sword progress changes, Water and North
        /// each receive 20–50% of the adjusted amount, at least 1. Example: 10 Sword experience
        /// gives each of them 2 to 5.
        /// </summary>
        private void Award(SwordStyle style,int amount)
        {
            if(amount<=0)return;
            if(((Character)Player).GetSEMan().HaveStatusEffect(RestedHash))amount=UnityEngine.Mathf.CeilToInt(amount*1.25f);
            var storeProbe=PerfProbe.Begin(AwardStoreSection);
            int previous=Progress.RankFor(style);
            int changed=Progress.Award(style,amount);
            PerfProbe.End(storeProbe);
            var rankProbe=PerfProbe.Begin(AwardRanksSection);
            RecordStyleRanks(style,previous,Progress.RankFor(style));
            PerfProbe.End(rankProbe);
            if(style==SwordStyle.Sword&&changed>0)
            {
                int waterBefore=Progress.RankFor(SwordStyle.Water);
                Progress.Award(SwordStyle.Water,UnityEngine.Mathf.Max(1,UnityEngine.Mathf.RoundToInt(amount*UnityEngine.Random.Range(.2f,.5f))));
                RecordStyleRanks(SwordStyle.Water,waterBefore,Progress.RankFor(SwordStyle.Water));
                int northBefore=Progress.RankFor(SwordStyle.North);
                Progress.Award(SwordStyle.North,UnityEngine.Mathf.Max(1,UnityEngine.Mathf.RoundToInt(amount*UnityEngine.Random.Range(.2f,.5f))));
                RecordStyleRanks(SwordStyle.North,northBefore,Progress.RankFor(SwordStyle.North));
            }
            var changedProbe=PerfProbe.Begin(AwardChangedSection);
            // Only the main award sets the dirty flag, but the spill to Water and North happens
            // only when it is set, so their changes are covered too.
            if(changed>0)MarkProgressChanged();
            PerfProbe.End(changedProbe);
        }
        /// <summary>
        /// Applies the Rested bonus and records any weapon rank-up. Any progress change passes a
        /// share of the changed amount, computed by MasteryLadderRules.SchoolShare, to the sword
        /// style that WeaponSchoolRules maps this kind to.
        /// </summary>
        private void AwardWeapon(WeaponMasteryKind kind,int amount)
        {
            if(((Character)Player).GetSEMan().HaveStatusEffect(RestedHash))amount=UnityEngine.Mathf.CeilToInt(amount*1.25f);
            int previous=WeaponMastery.Rank(kind);
            int changed=WeaponMastery.Award(kind,amount);
            RecordWeaponRanks(kind,previous,WeaponMastery.Rank(kind));
            if(changed>0)AwardSchool(WeaponSchoolRules.SchoolFor(kind),MasteryLadderRules.SchoolShare(changed));
            if(changed>0)MarkProgressChanged();
        }
        internal KnifeDanceRuntime KnifeDance{get;}
        internal KnifeFanRuntime KnifeFan{get;}
        internal KnifeParryRuntime KnifeParry{get;}
        internal KnifeVeilRuntime KnifeVeil{get;}
        /// <summary>
        /// Handles a kill. Boss kills invalidate the world gates. Sword kills and kills with mapped
        /// weapon skills can record a school trial and earn a first-kill bonus. Sword kills then
        /// award Sword style experience and return before mastery arts see the kill. Other skills
        /// notify mastery arts, and only mapped weapon kinds go on to record a kind trial and earn
        /// weapon experience.
        /// </summary>
        internal void Kill(Character target,global::Skills.SkillType skill)
        {
            if(target==null)return;
            bool boss=target.IsBoss();if(boss)MasteryWorldGates.Invalidate();
            string prefabName=Utils.GetPrefabName(target.gameObject);
            MasteryTrial trial=MasteryLadderRules.TrialFor(prefabName,boss);
            // Short-circuiting means RecordFirstKill, which stores the prefab as killed, runs only
            // for a qualifying skill on the owning player. Only a true result grants the 25 bonus.
            int firstKillBonus=(skill==global::Skills.SkillType.Swords||
                WeaponMasterySkillMap.TryGetKind(skill,out _)) &&
                Player.IsOwner()&&
                MasteryLadderData.RecordFirstKill(Player.m_customData,prefabName)?25:0;
            if((skill==global::Skills.SkillType.Swords||
                WeaponMasterySkillMap.TryGetKind(skill,out _)) &&
                trial!=MasteryTrial.None)RecordSchoolTrial(trial);
            if(skill==global::Skills.SkillType.Swords)
            {
                Award(SwordStyle.Sword,KillExperienceTable.MeleeExperience(prefabName,boss,target.GetMaxHealth())+firstKillBonus);
                return;
            }
            MasteryArts.OnKill(skill);
            if(!WeaponMasterySkillMap.TryGetKind(skill,out WeaponMasteryKind kind))return;
            if(trial!=MasteryTrial.None)
            {
                int before=WeaponMastery.Rank(kind);
                // A trial that raises the kind's rank queues feedback and marks progress even when
                // the experience award below changes nothing.
                if(WeaponMastery.RecordTrial(kind,trial))
                {
                    RecordWeaponRanks(kind,before,WeaponMastery.Rank(kind));
                    MarkProgressChanged();
                }
            }
            AwardWeapon(
                kind,
                WeaponMasteryRules.KillExperience(kind,prefabName,boss,target.GetMaxHealth())+firstKillBonus);
        }
        /// <summary>
        /// Runs for the owning player only. It records a Boss trial for the sword styles and for
        /// every weapon mastery kind, queueing feedback for each kind whose trial was accepted.
        /// </summary>
        internal void WitnessBoss()
        {
            if(Player==null||!Player.IsOwner())return;
            MasteryWorldGates.Invalidate();
            RecordSchoolTrial(MasteryTrial.Boss);
            for(int index=0;index<WeaponMasteryData.Count;index++)
            {
                var kind=(WeaponMasteryKind)index;
                int before=WeaponMastery.Rank(kind);
                if(WeaponMastery.RecordTrial(kind,MasteryTrial.Boss))
                {
                    RecordWeaponRanks(kind,before,WeaponMastery.Rank(kind));
                    MarkProgressChanged();
                }
            }
        }
        /// <summary>
        /// Only extends the counter deadline and never shortens it; negative durations clamp to 0.
        /// Example: with 1 s left, a call with 0.5 leaves the deadline unchanged.
        /// </summary>
        internal void OpenCounterWindow(float seconds)
        {
            double until=UnityEngine.Time.timeAsDouble+Math.Max(0f,seconds);
            if(until>_counterUntil)_counterUntil=until;
        }
        /// <summary>
        /// Snapshots all three style ranks, records the trial, and compares each style before and
        /// after. A rejected trial returns early with no feedback and no dirty flag.
        /// </summary>
        private void RecordSchoolTrial(MasteryTrial trial)
        {
            for(int index=0;index<AllStyles.Length;index++)
                _styleRanksBefore[index]=Progress.RankFor(AllStyles[index]);
            if(!Progress.RecordTrial(trial))return;
            for(int index=0;index<AllStyles.Length;index++)
                RecordStyleRanks(AllStyles[index],_styleRanksBefore[index],Progress.RankFor(AllStyles[index]));
            MarkProgressChanged();
        }
        /// <summary>
        /// Queues rank feedback only when the award changed progress. The dirty flag is left to the
        /// caller, AwardWeapon, which sets it in that case.
        /// </summary>
        private void AwardSchool(SwordStyle school,int amount)
        {
            if(amount<=0)return;int before=Progress.RankFor(school);
            if(Progress.Award(school,amount)>0)RecordStyleRanks(school,before,Progress.RankFor(school));
        }
        /// <summary>
        /// Counts living, untamed, non-player enemies other than the victim within range of the
        /// player. When WeaponSchoolRules judges that number outnumbered, a mapped weapon earns 6
        /// mastery experience without throttling, and North trains by 5, which Train doubles and
        /// throttles.
        /// </summary>
        internal void OutnumberedKill(Character victim,global::Skills.SkillType skill)
        {
            if(victim==null||Player==null)return;
            int nearby=0;
            // Compared against sqrMagnitude, so 64 is a radius of 8 units.
            float max=64;
            var characters=SwordQuery.All;
            for(int index=0;index<characters.Count;index++)
            {
                Character candidate=characters[index];
                if(candidate==null||candidate==victim||candidate.IsDead()||
                    candidate.IsPlayer()||candidate.IsTamed()||!BaseAI.IsEnemy(Player,candidate))continue;
                if((candidate.transform.position-Player.transform.position).sqrMagnitude>max)continue;
                nearby++;
            }
            if(!WeaponSchoolRules.Outnumbered(nearby))return;
            WeaponMasteryKind kind;
            if(WeaponMasterySkillMap.TryGetKind(skill,out kind))AwardWeapon(kind,6);
            Train(SwordStyle.North,5);
        }
        /// <summary>
        /// True for 3 seconds after CheckWeapon last saw a weapon change.
        /// </summary>
        internal bool SwitchedWeaponRecently{get{return UnityEngine.Time.timeAsDouble-_switchedAt<3.0;}}
        /// <summary>
        /// Shown only for the local player; the title comes from the rank's localization key and
        /// the subtitle from nameKey.
        /// </summary>
        private void RankUpNotice(string nameKey,string iconFamily,int rank)
        {
            if(Player==null||Player!=global::Player.m_localPlayer)return;
            PRIRONOR.Foundation.Public.Presentation.RankUpNotice.Show(WeaponRankIcons.Icon(iconFamily,rank),Tr.Get("sword_rank_"+rank.ToString(System.Globalization.CultureInfo.InvariantCulture)),Tr.Get(nameKey));
        }
        /// <summary>
        /// For knives, and for clubs when PreparedAttackSelection.Club accepts the id, only the
        /// visual is refreshed and other preparations stay. Otherwise every prepared attack whose
        /// id is not keep is cancelled or cleared, and the visual is refreshed at the end.
        /// </summary>
        internal void KeepOnlyPreparedAttack(string keep)
        {
        global::Skills.SkillType? current=((Humanoid)Player).GetCurrentWeapon()?.m_shared?.m_skillType;
        if(current==global::Skills.SkillType.Knives){RefreshPreparationVisual();return;}
        if(current==global::Skills.SkillType.Clubs && PreparedAttackSelection.Club(keep)){RefreshPreparationVisual();return;}
        if(keep!=SpearProjection.PreparedId)SpearProjection.Clear();
        if(keep!="spear_teleport")SpearTeleport.Clear();
        if(keep!="bow_volley")BowVolley.Cancel();
            if(!FistRules.TryGet(keep,out FistDefinition _)) Fists.CancelPreparation();
            if(!PreparedWeaponAttacks.IsPrepared(keep))PreparedWeaponAttacks.Clear();
            // The pending technique is unloaded only when the technique manager does not hold keep
            // as prepared.
            if(!Techniques.IsPrepared(keep))Techniques.UnloadPending(true);
        if(keep!="air_slash")AirSlash.Cancel();
        if(keep!= "axe_cleave")AxeCleave.CancelPreparation();
        if(keep!="spear_lunge")SpearLunge.CancelPreparation();
        if(keep!="bow_piercing")BowPiercing.CancelPreparation();
        if(keep!="bow_god")BowGod.CancelPreparation();
        if(keep!="bow_bind")BowBind.CancelPreparation();
        if(keep!="bow_rain")BowRain.CancelPreparation();
        if(keep!=WeaponArts.PreparedId)WeaponArts.CancelPreparation();
            RefreshPreparationVisual();
        }
        /// <summary>
        /// Removes the club stand effect through the default removal overload and cancels the
        /// gravity pulse around the player.
        /// </summary>
        internal void CancelGravityCapture()
        {
            Player.GetSEMan()?.RemoveStatusEffect(ClubStandEffect.Hash);
            ClubGravityPulse.Cancel(Player);
        }
        /// <summary>
        /// True when any runtime reports this id as prepared. spear_teleport counts while the
        /// teleport is active, and bow_volley uses its own Prepared flag.
        /// </summary>
        internal bool IsPreparedAttack(string id)
        {
        return id=="spear_teleport"&&SpearTeleport.Active
            || id=="bow_volley"&&BowVolley.Prepared
            || id!=null&&id==SpearProjection.PreparedId
            || id!=null&&id==WeaponArts.PreparedId
            || Fists.IsPrepared(id)
            || PreparedWeaponAttacks.IsPrepared(id)
            || Techniques.IsPrepared(id)
            || id=="air_slash"&&AirSlash.Prepared
            || id=="axe_cleave"&&AxeCleave.IsPrepared
            || id=="spear_lunge"&&SpearLunge.IsPrepared
            || id=="bow_piercing"&&BowPiercing.IsPrepared
            || id=="bow_god"&&BowGod.IsPrepared
            || id=="bow_bind"&&BowBind.IsPrepared
            || id=="bow_rain"&&BowRain.IsPrepared;
        }
        /// <summary>
        /// Queues one notice for the final rank, however many ranks were gained, and one chronicle
        /// entry per rank gained. Example: 2 to 4 gives a rank 4 notice and chronicles for ranks 3
        /// and 4. An equal or lower rank queues nothing.
        /// </summary>
        internal void RecordStyleRanks(SwordStyle style,int previous,int current)
        {
            if(current>previous)QueueRankNotice("style_"+style.ToString().ToLowerInvariant(),"sword",current);
            for(int rank=previous+1;rank<=current;rank++)
            {
                string styleName="$mtsword_style_"+style.ToString().ToLowerInvariant();
                string rankName="$mtsword_sword_rank_"+rank.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The event id uses the enum name without lowercasing, for example
                // sword.style.Water.3, while the localization keys are lowercased.
                QueueChronicle("sword.style."+style+"."+rank,"chronicle_style_rank",styleName,rankName);
            }
        }
        /// <summary>
        /// Same pattern as RecordStyleRanks for weapon mastery kinds, with the icon family chosen
        /// by WeaponRankIcons.Family.
        /// </summary>
        internal void RecordWeaponRanks(WeaponMasteryKind kind,int previous,int current)
        {
            if(current>previous)QueueRankNotice("weapon_mastery_"+kind.ToString().ToLowerInvariant(),
                WeaponRankIcons.Family(kind),current);
            for(int rank=previous+1;rank<=current;rank++)
            {
                string kindName="$mtsword_weapon_mastery_"+kind.ToString().ToLowerInvariant();
                string rankName="$mtsword_sword_rank_"+rank.ToString(System.Globalization.CultureInfo.InvariantCulture);
                QueueChronicle("sword.weapon."+kind+"."+rank,"chronicle_weapon_rank",kindName,rankName);
            }
        }
        /// <summary>
        /// Defers ProgressChanged to FlushRankFeedback, so several awards between flushes raise it
        /// only once.
        /// </summary>
        private void MarkProgressChanged()
        {
            _progressDirty=true;
        }
        private void QueueRankNotice(string nameKey,string iconFamily,int rank)
        {
            _pendingNotices.Enqueue(new PendingNotice
            {
                NameKey=nameKey,
                IconFamily=iconFamily,
                Rank=rank
            });
        }
        private void QueueChronicle(string eventId,string textKey,params string[] arguments)
        {
            _pendingChronicles.Enqueue(new PendingChronicle
            {
                EventId=eventId,
                TextKey=textKey,
                Arguments=arguments
            });
        }
        /// <summary>
        /// Raises ProgressChanged once if progress changed, then shows every queued notice.
        /// Chronicle entries are drained completely when all is true, otherwise one per call. With
        /// remaining at 1, the post-decrement passes the first check (1 &gt; 0) and fails the
        /// second (0 &gt; 0).
        /// </summary>
        internal void FlushRankFeedback(bool all)
        {
            if(_progressDirty)
            {
                _progressDirty=false;
                ProgressChanged?.Invoke();
            }
            while(_pendingNotices.Count>0)
            {
                PendingNotice notice=_pendingNotices.Dequeue();
                RankUpNotice(notice.NameKey,notice.IconFamily,notice.Rank);
            }
            int remaining=all?int.MaxValue:1;
            while(_pendingChronicles.Count>0&&remaining-->0)
            {
                var chronicle=_pendingChronicles.Dequeue();
                RecordChronicle(chronicle.EventId,chronicle.TextKey,chronicle.Arguments);
            }
        }
        /// <summary>
        /// Records the entry only when the foundation plugin exposes a journal registry that yields
        /// a chronicle service; otherwise nothing is recorded.
        /// </summary>
        private void RecordChronicle(string eventId,string textKey,string[] arguments)
        {
            IJournalChronicleRegistry registry;
            IJournalChronicleService service;
            if(MTFoundationPlugin.TryGetJournalChronicle(out registry)&&registry.TryGet(out service))
                service.Record(Player.GetPlayerID(),eventId,textKey,arguments);
        }
        /// <summary>
        /// wind_thrust on a non-sword weapon ranks by that weapon's mastery kind, when the wind
        /// thrust family rules support its loadout and the skill maps to a kind. Every other case,
        /// including no weapon, ranks by the sword style named in the definition.
        /// </summary>
        internal int TechniqueRank(SwordTechniqueDefinition definition)
        {
            var skill=((Humanoid)Player)?.GetCurrentWeapon()?.m_shared?.m_skillType;
            WeaponMasteryKind kind;
            if(definition.Id=="wind_thrust"&&skill.HasValue&&skill.Value!=global::Skills.SkillType.Swords&&
                WindThrustFamilyRules.Supports(WeaponMasterySkillMap.GetLoadoutId(skill.Value))&&
                WeaponMasterySkillMap.TryGetKind(skill.Value,out kind))
                return WeaponMastery.Rank(kind);
            return Progress.RankFor(definition.Style);
        }
    }
}
