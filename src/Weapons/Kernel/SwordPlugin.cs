/*
 * Runs the weapon module as a BepInEx plugin and keeps action usage in step with player progress.
 * Awake loads translations, audio, config and console commands and, outside headless runs, builds
 * one child GameObject per visual. OnEnable registers services with the foundation module, applies
 * Harmony patches and publishes the instance as Current. OnDisable undoes those registrations, and
 * OnDestroy also releases static resources. Bind creates a SwordPlayerSession for a player and
 * hands it to SwordActionUsageRefresh, which caches weapon and style ranks and recomputes each
 * action descriptor's usage when ranks or talent choices change.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Loot;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Foundation.Public.Talents;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Clubs.Thunder;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Npc;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Techniques.Runtime;
using PRIRONOR.Weapons.UI;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.WeaponArts;
using HarmonyLib;

namespace PRIRONOR.Weapons.Kernel
{
    /// <summary>
    /// Consolidated weapon-mastery module. Provides the sword, knife, spear, fist, bow, axe, and club
    /// weapon techniques and the per-weapon mastery progression.
    /// </summary>
    [BepInDependency("com.jotunn.jotunn","2.30.2")]
    [BepInDependency("elriren.mt.foundation","0.2.176")]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,Jotunn.Utils.VersionStrictness.Patch)]
    [BepInPlugin(Guid,"MT Weapons",Version)]
    public sealed class MTSwordPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in OnEnable, so UnpatchSelf removes
        /// only the patches made under this ID.
        /// </summary>
        public const string Guid="elriren.mt.weapons";
        public const string Version="0.5.374";

        /// <summary>
        /// Set late in OnEnable and cleared in OnDisable only while it still points to this
        /// instance; a failed patch step also resets it before rethrowing.
        /// </summary>
        internal static MTSwordPlugin Current { get; private set; }
        /// <summary>
        /// These visual components are created only when a GUI exists; on a headless run they stay
        /// null, which is why Clear checks each one before hiding it.
        /// </summary>
        internal AxeWhirlVisual AxeWhirlVisual { get; private set; }
        internal AxeCleaveVisual AxeCleaveVisual { get; private set; }
        internal AxeThirstVisual AxeThirstVisual { get; private set; }
        internal AxeBoomerangVisual AxeBoomerangVisual { get; private set; }
        internal ClubQuakeVisual ClubQuakeVisual { get; private set; }
        internal ClubCrushVisual ClubCrushVisual { get; private set; }
        internal ClubSpinVisual ClubSpinVisual { get; private set; }
        internal ClubStandVisual ClubStandVisual { get; private set; }
        internal SpearLungeVisual SpearLungeVisual { get; private set; }
        internal KnifeDanceVisual KnifeDanceVisual { get; private set; }
        internal BowGodVisual BowGodVisual { get; private set; }
        internal BowBindVisual BowBindVisual { get; private set; }
        internal BowRainVisual BowRainVisual { get; private set; }
        internal PreparedWeaponVisual PreparedWeaponVisual { get; private set; }
        /// <summary>
        /// Null when the foundation module offers no empowerment service.
        /// </summary>
        internal IWeaponEmpowermentService Empowerment { get; private set; }
        internal SwordPlayerSession Session { get; private set; }

        /// <summary>
        /// Each registration handle is disposed and set to null in OnDisable, so a later OnEnable
        /// can register again from a clean state.
        /// </summary>
        private IDisposable _encounterPowerRegistration;
        private IDisposable _concealment;
        private IMovementService _movement;
        private IActionRegistration _actionRegistration;
        private SwordActionUsageRefresh _usageRefresh;
        private IJournalPageRegistration _journalRegistration;
        private IDisposable _talentRegistration;
        private IDisposable _weaponLoot;
        private Harmony _harmony;
        private IDisposable[] _perceptionRules;

        /// <summary>
        /// Disposes each perception rule handle, skipping null entries, then drops the array; a
        /// second call returns at once because of the null check.
        /// </summary>
        private void DisposePerceptionRules()
        {
            if(_perceptionRules==null)return;
            for(int i=0;i<_perceptionRules.Length;i++)_perceptionRules[i]?.Dispose();
            _perceptionRules=null;
        }
        private IDisposable _combatPresentation;
        private IDisposable _basicAttackClassification;

        /// <summary>
        /// Runs every frame even before a player is bound; the null-conditional call makes the rank
        /// feedback flush a no-op until Bind has created a session.
        /// </summary>
        private void Update()
        {
            Session?.FlushRankFeedback(false);
            SwordWarmup.Step();
            SwordProfiler.EndFrame();
        }

        /// <summary>
        /// Shaders, materials, the visual bundle, icon preloads and visual GameObjects are set up
        /// only when a GUI exists; audio, config binding, status registrations and console commands
        /// happen in every run.
        /// </summary>
        private void Awake()
        {
            Tr.Load();
            if(!GUIManager.IsHeadless())
            {
                // Falls back to the Sprites/Default shader when the additive particle shader
                // cannot be found.
                ArcaneRuneResources.Load(SwordVisualResources.FindShader("Legacy Shaders/Particles/Additive") ?? SwordVisualResources.FindShader("Sprites/Default"));
                SwordVisualResources.Counted(ArcaneRuneResources.Material);
                SwordVisualResources.Counted(ArcaneRuneResources.SparkMaterial);
            }
            PhantomVeilVisual.Preload();
            SwordPresentationConfig.Bind(Config);
            SwordSonicAudio.Initialize(transform);
            SwordBowAudio.Initialize(transform);
            SwordWaterAudio.Initialize(transform);
            ClubGuardAudio.Initialize(transform);
            AxeArtAudio.Initialize(transform);
            SwordProfiler.Bind(Config);
            if(!GUIManager.IsHeadless())SwordVisualBundle.Load();
            // Registration comes before the GetIcon calls that follow, which fetch icons by ID
            // ahead of their first use.
            IconService.RegisterAssembly(typeof(MTSwordPlugin).Assembly);
            if(!GUIManager.IsHeadless())
            {
                foreach(FistDefinition definition in FistRules.All)IconService.GetIcon(definition.Id);
                SwordJournalPageProvider.PreloadIcons();
                IconService.GetIcon("espada");
                IconService.GetIcon("agua");
                IconService.GetIcon("norte");
            }
            UtilityStatusRegistration.Register();
            ThunderStun.Register();
            LegendaryWeapons.Init(Config);
            CommandManager.Instance.AddConsoleCommand(new SwordRankCommand());
            CommandManager.Instance.AddConsoleCommand(new SwordTestCommand());
            CommandManager.Instance.AddConsoleCommand(new WeaponRankCommand());
            if(!GUIManager.IsHeadless())
            {
                // Each visual lives on its own child of the plugin object, parented with
                // worldPositionStays false so it takes the plugin's transform; the rod-charge
                // visual is added without keeping a reference.
                PreparedWeaponVisual=gameObject.AddComponent<PreparedWeaponVisual>();
                var axeWhirlGameObject=new GameObject("MT_Sword_AxeWhirlVisual");
                axeWhirlGameObject.transform.SetParent(transform,false);
                AxeWhirlVisual=axeWhirlGameObject.AddComponent<AxeWhirlVisual>();
                var axeCleaveGameObject=new GameObject("MT_Sword_AxeCleaveVisual");
                axeCleaveGameObject.transform.SetParent(transform,false);
                AxeCleaveVisual=axeCleaveGameObject.AddComponent<AxeCleaveVisual>();
                var axeThirstGameObject=new GameObject("MT_Sword_AxeThirstVisual");
                axeThirstGameObject.transform.SetParent(transform,false);
                AxeThirstVisual=axeThirstGameObject.AddComponent<AxeThirstVisual>();
                var axeBoomerangGameObject=new GameObject("MT_Sword_AxeBoomerangVisual");
                axeBoomerangGameObject.transform.SetParent(transform,false);
                AxeBoomerangVisual=axeBoomerangGameObject.AddComponent<AxeBoomerangVisual>();
                var clubQuakeGameObject=new GameObject("MT_Sword_ClubQuakeVisual");
                clubQuakeGameObject.transform.SetParent(transform,false);
                ClubQuakeVisual=clubQuakeGameObject.AddComponent<ClubQuakeVisual>();
                var clubCrushGameObject=new GameObject("MT_Sword_ClubCrushVisual");
                clubCrushGameObject.transform.SetParent(transform,false);
                ClubCrushVisual=clubCrushGameObject.AddComponent<ClubCrushVisual>();
                var clubSpinGameObject=new GameObject("MT_Sword_ClubSpinVisual");
                clubSpinGameObject.transform.SetParent(transform,false);
                ClubSpinVisual=clubSpinGameObject.AddComponent<ClubSpinVisual>();
                var clubStandGameObject=new GameObject("MT_Sword_ClubStandVisual");
                clubStandGameObject.transform.SetParent(transform,false);
                ClubStandVisual=clubStandGameObject.AddComponent<ClubStandVisual>();
                var rodChargeGameObject=new GameObject("MT_Sword_RodChargeVisual");
                rodChargeGameObject.transform.SetParent(transform,false);
                rodChargeGameObject.AddComponent<RodChargeVisual>();
                var spearLungeGameObject=new GameObject("MT_Sword_SpearLungeVisual");
                spearLungeGameObject.transform.SetParent(transform,false);
                SpearLungeVisual=spearLungeGameObject.AddComponent<SpearLungeVisual>();
                var knifeDanceGameObject=new GameObject("MT_Sword_KnifeDanceVisual");
                knifeDanceGameObject.transform.SetParent(transform,false);
                KnifeDanceVisual=knifeDanceGameObject.AddComponent<KnifeDanceVisual>();
                var bowGodGameObject=new GameObject("MT_Sword_BowGodVisual");
                bowGodGameObject.transform.SetParent(transform,false);
                BowGodVisual=bowGodGameObject.AddComponent<BowGodVisual>();
                var bowBindGameObject=new GameObject("MT_Sword_BowBindVisual");
                bowBindGameObject.transform.SetParent(transform,false);
                BowBindVisual=bowBindGameObject.AddComponent<BowBindVisual>();
                var bowRainGameObject=new GameObject("MT_Sword_BowRainVisual");
                bowRainGameObject.transform.SetParent(transform,false);
                BowRainVisual=bowRainGameObject.AddComponent<BowRainVisual>();
            }
        }

        private void OnEnable()
        {
            _encounterPowerRegistration=WeaponEncounterPower.Register();
            _talentRegistration=TalentRegistry.Register(WeaponTalentProvider.Instance);
            _concealment=ActorConcealment.Register(new KnifeVeilConcealment());
            // Attaches the veil actor to every combatant SwordQuery already lists at the time the
            // plugin is enabled.
            var combatants=SwordQuery.All;
            for(int i=0;i<combatants.Count;i++)KnifeVeilActor.Attach(combatants[i]);
            _weaponLoot=CreatureLoot.Register(LegendaryWeaponsDropPatch.Contribute);
            if(!GUIManager.IsHeadless())
            {
                // If the vanilla Club prefab already exists the models are prepared at once;
                // otherwise PrepareWeaponModels waits for OnVanillaPrefabsAvailable and
                // unsubscribes itself when it runs.
                if(PrefabManager.Instance.GetPrefab("Club")!=null)PrepareWeaponModels();
                else PrefabManager.OnVanillaPrefabsAvailable+=PrepareWeaponModels;
            }
            SwordEffectBadges.Enable();
            NpcTechniqueRuntime.Register();
            Current=this;
            EchoVisualPool.Initialize(transform);
            AttackBladePool.Initialize(transform);
            ArtStrokePool.Initialize(transform);
            AxeArtFx.Initialize(transform);
            ReflectionBlinkFx.Initialize(transform);
            SwordCutWaveVisual.Preload(transform);
            _basicAttackClassification=BasicAttackClassification.RegisterVeto(SwordBasicAttackClassification.IsEnhanced);
            _combatPresentation=HumanoidCombatPresentationRegistry.Register(new SwordHumanoidPresentation());
            // Movement may be null here; Start checks again and throws if it is still missing, and
            // Bind does nothing while it is null.
            MTFoundationPlugin.TryGetMovement(out _movement);
            MTFoundationPlugin.TryGetWeaponEmpowerment(out IWeaponEmpowermentService empowerment);
            Empowerment=empowerment;
            // The usage refresh and the talent ChoiceChanged subscription exist only when the
            // foundation exposes an action registry; without one, RefreshActionUsage and
            // RefreshTalentUsage do nothing.
            if(MTFoundationPlugin.TryGetActions(out IActionRegistry actions))
            {
                var provider=new SwordActionProvider();
                // WeaponTalentUsage.Project is passed in as the final step applied to each usage
                // the catalog computes.
                _usageRefresh=new SwordActionUsageRefresh(provider.GetDescriptors(),WeaponTalentUsage.Project);
                WeaponTalentProvider.Instance.ChoiceChanged+=RefreshTalentUsage;
                IconService.PreloadActionIcons(provider.GetDescriptors());
                _actionRegistration=actions.Register(provider);
            }
            if(MTFoundationPlugin.TryGetJournal(out IJournalPageRegistry journal))
                _journalRegistration=journal.Register(new SwordJournalPageProvider());
            ManaDrain.Drained+=FlowGuard.ShowDrain;
            BossDefeatWitness.Witnessed+=OnBossWitnessed;
            _harmony=new Harmony(Guid);
            // If applying patches throws, all patches under this GUID are removed and Current is
            // reset before the exception propagates, so the perception rule below is never
            // registered.
            try
            {
                ModulePatches.Apply(_harmony,typeof(MTSwordPlugin).Assembly,"MT.Weapons");
            }
            catch
            {
                _harmony.UnpatchSelf();
                Current=null;
                throw;
            }
            _perceptionRules=new IDisposable[]{
                NpcPerceptionRules.Register(new KnifeVeilTargetRule(),20)
            };
        }

        private void PrepareWeaponModels()
        {
            // Unsubscribes first so a later prefab event cannot run the setup again; when called
            // directly from OnEnable the removal has no effect because removing an absent handler
            // is a no-op.
            PrefabManager.OnVanillaPrefabsAvailable-=PrepareWeaponModels;
            ClubRockPool.PreloadGravityRocks();
            FistVisualPool.Initialize(transform);
            FistBastionModel.Preload();
            SpearDragonImpactView.Initialize(transform);
            FistAudio.Initialize(transform);
            WeaponGlyphPool.Initialize(transform);
            RavenStepFx.Preload();
            SpearProjectionAudio.Preload();
            SwordPowershotEagle.Initialize(transform);
        }

        private void Start()
        {
            // Start runs after OnEnable, so a movement service that is still missing by then is
            // reported as a hard error.
            if(!MTFoundationPlugin.TryGetMovement(out _movement))throw new InvalidOperationException("Foundation movement service is unavailable.");
        }

        /// <summary>
        /// Rebinding to the same player returns early; a different player disposes the old session
        /// before the new one is created. The removed-technique purge runs last, and any exception
        /// from it is logged as a warning instead of aborting the bind.
        /// </summary>
        internal void Bind(Player player)
        {
            if(_movement==null)return;
            if(Session!=null&&Session.Player==player)return;
            Session?.Dispose();
            Session=new SwordPlayerSession(player,_movement);
            WeaponTalentProvider.Instance.For(player,0);
            _usageRefresh?.Bind(Session);
            SwordWarmup.Queue();
            if(!GUIManager.IsHeadless())
            {
                FistPhantomView view=player.GetComponent<FistPhantomView>();
                if(view==null)view=player.gameObject.AddComponent<FistPhantomView>();
                view.Prepare(player);
            }
            MeleeArtEcho.Prepare(player);
            Session.RefreshPreparationVisual();
            try{SwordRemovedActions.Purge();}catch(Exception ex){Logger.LogWarning("Removed-technique cleanup skipped: "+ex.Message);}
        }

        /// <summary>
        /// Drops the session, rebinds the usage refresh to null so every descriptor is recomputed
        /// without a session, and hides each visual that was created.
        /// </summary>
        internal void Clear()
        {
            SwordPowershotEagle.ClearAll();
            SpearDragonImpactView.Clear();
            Session?.Dispose();Session=null;
            _usageRefresh?.Bind(null);
            if(PreparedWeaponVisual!=null)PreparedWeaponVisual.Hide();
            if(AxeWhirlVisual!=null)AxeWhirlVisual.Hide();
            if(AxeCleaveVisual!=null)AxeCleaveVisual.Hide();
            if(AxeThirstVisual!=null)AxeThirstVisual.Hide();
            if(AxeBoomerangVisual!=null)AxeBoomerangVisual.Hide();
            if(ClubQuakeVisual!=null)ClubQuakeVisual.Hide();
            if(ClubCrushVisual!=null)ClubCrushVisual.Hide();
            if(ClubSpinVisual!=null)ClubSpinVisual.Hide();
            if(ClubStandVisual!=null)ClubStandVisual.Hide();
            if(SpearLungeVisual!=null)SpearLungeVisual.Hide();
            if(KnifeDanceVisual!=null)KnifeDanceVisual.Hide();
            if(BowGodVisual!=null)BowGodVisual.Hide();
            if(BowBindVisual!=null)BowBindVisual.Hide();
            if(BowRainVisual!=null)BowRainVisual.Hide();
        }

        internal void RefreshActionUsage(string id)
        {
            _usageRefresh?.RefreshAction(id);
        }

        internal void RefreshTalentUsage()
        {
            _usageRefresh?.Refresh();
        }

        /// <summary>
        /// Tears down the OnEnable registrations; Current is cleared only if this instance still
        /// owns it, and Clear runs after the usage refresh is already disposed and null, so its
        /// unbind call there does nothing.
        /// </summary>
        private void OnDisable()
        {
            _encounterPowerRegistration?.Dispose();
            _encounterPowerRegistration=null;
            ThunderController.ClearAll();
            ArcaneAuraParticles.ClearAll();
            KnifeVeilActor.Shutdown();
            _concealment?.Dispose();
            _concealment=null;
            _weaponLoot?.Dispose();
            _weaponLoot=null;
            // Unsubscribed before the usage refresh is disposed, so a talent change can no longer
            // reach it.
            WeaponTalentProvider.Instance.ChoiceChanged-=RefreshTalentUsage;
            _usageRefresh?.Dispose();
            _usageRefresh=null;
            PhantomVeilVisual.ClearAll();
            AtgeirBladeWake.ClearAll();
            EchoVisualPool.Dispose();
            AttackBladePool.Dispose();
            MeleeArtEchoView.ClearAll();
            KnifeTrailTint.ClearAll();
            KnifeFanVolley.CancelAll();
            ThrownDaggerVisual.ClearAll();
            ThrownAxeVisual.ClearAll();
            SpearProjectionVisual.ClearAll();
            ArtStrokePool.Dispose();
            AxeArtFx.Dispose();
            ReflectionBlinkFx.Dispose();
            WeaponGlyphPool.Clear();
            SwordCutWaveVisual.DisposePool();
            PrefabManager.OnVanillaPrefabsAvailable-=PrepareWeaponModels;
            _basicAttackClassification?.Dispose();
            _basicAttackClassification=null;
            SwordEffectBadges.Disable();
            NpcTechniqueRuntime.Unregister();
            ManaDrain.Drained-=FlowGuard.ShowDrain;
            BossDefeatWitness.Witnessed-=OnBossWitnessed;
            _combatPresentation?.Dispose();
            _combatPresentation=null;
            SwordWaveRemoteVisual.ClearAll();
            MartialAuraVisual.ClearAll();
            if(Current==this)Current=null;
            _actionRegistration?.Dispose();_actionRegistration=null;
            _talentRegistration?.Dispose();_talentRegistration=null;
            _journalRegistration?.Dispose();_journalRegistration=null;
            Clear();
            _movement=null;
            Empowerment=null;
            DisposePerceptionRules();
            _harmony?.UnpatchSelf();
            _harmony=null;
        }

        /// <summary>
        /// Only witnessed boss kills for the bound player reach the session; events for any other
        /// player are ignored.
        /// </summary>
        private void OnBossWitnessed(Player player,string prefab)
        {
            if(Session!=null&&Session.Player==player)Session.WitnessBoss();
        }

        /// <summary>
        /// Reuses OnDisable for teardown, whose handles are null-checked, then releases the static
        /// materials, audio and rock field that outlive a single enable cycle.
        /// </summary>
        private void OnDestroy()
        {
            OnDisable();
            ArcaneRuneResources.Release();
            PhantomVeilVisual.ClearMaterials();
            FistBastionVisual.ClearMaterial();
            SwordSonicAudio.Dispose();SwordBowAudio.Dispose();SwordWaterAudio.Dispose();
            GravityRockField.Cleanup();
            ClubGuardAudio.Dispose();
            AxeArtAudio.Dispose();
        }
    }

    /// <summary>
    /// Keeps each action descriptor's usage in step with the bound session: the catalog computes a
    /// usage from the descriptor's original usage and the session, an optional projection adjusts
    /// it, and Changed fires once per pass when any descriptor reports an update.
    /// </summary>
    internal sealed class SwordActionUsageRefresh : IDisposable
    {
        /// <summary>
        /// Ranks for every mastery kind fill the front of _ranks, followed by the three sword
        /// styles; for instance with 7 kinds, Water's rank sits at index 8.
        /// </summary>
        private static readonly WeaponMasteryKind[] Kinds=(WeaponMasteryKind[])Enum.GetValues(typeof(WeaponMasteryKind));
        private static readonly SwordStyle[] Styles={SwordStyle.Sword,SwordStyle.Water,SwordStyle.North};
        private readonly IReadOnlyList<ActionDescriptor> _descriptors;
        /// <summary>
        /// Maps an action ID to its first index; a duplicate ID keeps the first position, so
        /// RefreshAction updates only that descriptor while Refresh updates all of them.
        /// </summary>
        private readonly Dictionary<string,int> _indices=new Dictionary<string,int>(StringComparer.Ordinal);
        /// <summary>
        /// Usage each descriptor had at construction, or ActionUsage.None for a null entry; the
        /// catalog always starts from these rather than from previously projected values.
        /// </summary>
        private readonly ActionUsage[] _fallbacks;
        private readonly int[] _ranks=new int[Kinds.Length+Styles.Length];
        private readonly Func<ActionDescriptor,ActionUsage,SwordPlayerSession,ActionUsage> _project;
        private SwordPlayerSession _session;
        private bool _disposed;

        internal event Action Changed;

        /// <summary>
        /// Throws on a null list; null entries are kept in place so indices stay aligned with
        /// _fallbacks. Ends with a Refresh that runs with no session bound.
        /// </summary>
        internal SwordActionUsageRefresh(IReadOnlyList<ActionDescriptor> descriptors,Func<ActionDescriptor,ActionUsage,SwordPlayerSession,ActionUsage> project=null)
        {
            _project=project;_descriptors=descriptors??throw new ArgumentNullException("descriptors");
            _fallbacks=new ActionUsage[descriptors.Count];
            for(int i=0;i<descriptors.Count;i++)
            {
                ActionDescriptor descriptor=descriptors[i];
                _fallbacks[i]=descriptor?.Usage??ActionUsage.None;
                if(descriptor!=null&&!_indices.ContainsKey(descriptor.ActionId))_indices.Add(descriptor.ActionId,i);
            }
            Refresh();
        }

        /// <summary>
        /// Ignored after disposal or when the same session is passed again; otherwise moves the
        /// ProgressChanged subscription, recaptures ranks and refreshes. Passing null unbinds.
        /// </summary>
        internal void Bind(SwordPlayerSession session)
        {
            if(_disposed||ReferenceEquals(_session,session))return;
            if(_session!=null)_session.ProgressChanged-=OnProgressChanged;
            _session=session;
            if(_session!=null)_session.ProgressChanged+=OnProgressChanged;
            CaptureRanks();
            Refresh();
        }

        private void CaptureRanks()
        {
            // With no session bound, every rank is stored as 0.
            for(int i=0;i<Kinds.Length;i++)_ranks[i]=_session?.WeaponMastery.Rank(Kinds[i])??0;
            for(int i=0;i<Styles.Length;i++)_ranks[Kinds.Length+i]=_session?.Progress.RankFor(Styles[i])??0;
        }

        /// <summary>
        /// Skips the full refresh unless some mastery or style rank actually moved, so progress
        /// events that leave every rank unchanged cost only one comparison pass.
        /// </summary>
        private void OnProgressChanged()
        {
            if(_disposed||_session==null)return;
            bool changed=false;
            for(int i=0;i<Kinds.Length;i++)changed|=_ranks[i]!=_session.WeaponMastery.Rank(Kinds[i]);
            for(int i=0;i<Styles.Length;i++)changed|=_ranks[Kinds.Length+i]!=_session.Progress.RankFor(Styles[i]);
            if(!changed)return;
            CaptureRanks();
            Refresh();
        }

        internal void Refresh()
        {
            if(_disposed)return;
            bool changed=false;
            for(int i=0;i<_descriptors.Count;i++)
            {
                ActionDescriptor descriptor=_descriptors[i];
                if(descriptor==null)continue;
                // changed accumulates with |= so every descriptor is still updated after an
                // earlier one has reported a change.
                changed|=descriptor.UpdateUsage(Project(descriptor,SwordActionUsageCatalog.For(descriptor.ActionId,_fallbacks[i],_session)));
            }
            if(changed)Changed?.Invoke();
        }

        internal void RefreshAction(string id)
        {
            int index;
            // Null IDs, IDs not in the map, and calls after disposal are ignored.
            if(_disposed||id==null||!_indices.TryGetValue(id,out index))return;
            ActionDescriptor descriptor=_descriptors[index];
            if(descriptor.UpdateUsage(Project(descriptor,SwordActionUsageCatalog.For(id,_fallbacks[index],_session))))Changed?.Invoke();
        }

        private ActionUsage Project(ActionDescriptor descriptor,ActionUsage usage)
        {
            // Without a projection delegate the catalog usage passes through unchanged.
            return _project==null?usage:_project(descriptor,usage,_session);
        }

        /// <summary>
        /// Unsubscribes from the session and clears Changed so listeners are released; every later
        /// Bind, Refresh or RefreshAction call returns early.
        /// </summary>
        public void Dispose()
        {
            if(_disposed)return;
            if(_session!=null)_session.ProgressChanged-=OnProgressChanged;
            _session=null;
            Changed=null;
            _disposed=true;
        }
    }
}
