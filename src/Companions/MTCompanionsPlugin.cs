/*
 * Boots the companions module under BepInEx. Awake loads translations, binds three config entries
 * into static fields of other classes, applies Harmony patches through the foundation module and
 * registers a target-selection rule. It then waits for vanilla prefabs, and RegisterPrefabs adds
 * the module's MonoBehaviours to this GameObject once, keeping handles to most of them. OnEnable
 * and OnDisable register and dispose the runtime integrations and toggle the held components, so
 * the module survives repeated disable and enable cycles. Patches and perception rules last for
 * the whole plugin lifetime and are undone only in OnDestroy.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Companions.World;
using UnityEngine;

namespace PRIRONOR.Companions
{
    /// <summary>
    /// EveryoneMustHaveMod with patch-level strictness makes Jotunn treat a peer whose copy is
    /// missing or differs in version as incompatible.
    /// </summary>
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInPlugin(Guid, "MT Companions", Version)]
    [BepInDependency("elriren.mt.foundation", "0.2.132")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    public sealed class MTCompanionsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also names the Harmony instance created in Awake, so UnpatchSelf in OnDestroy
        /// removes only patches made under this id.
        /// </summary>
        public const string Guid = "elriren.mt.companions";
        public const string Version = "0.3.94";
        // Furtividade dos seguidores, registrada apenas enquanto o módulo está habilitado.
        private IDisposable _followerStealth;
        private Harmony _harmony;
        // Regras de percepção de inimigo entregues ao serviço genérico.
        private IDisposable[] _perceptionRules;
        // Liderança opcional: só é obtida quando um módulo dedicado carrega antes.
        private IDisposable _partyLease;
        // Prompt tradicional do Conversation Queue, usado somente quando disponível.
        private IDisposable _conversationLease;
        /// <summary>
        /// Guards RegisterPrefabs so that prefab registration and component creation happen at most
        /// once per plugin instance, even if the event is raised again.
        /// </summary>
        private bool _prefabsRegistered;
        /// <summary>
        /// These component handles stay null until RegisterPrefabs runs, which is why SetComponents
        /// null-checks each one.
        /// </summary>
        private Runtime.CompanionDriver _driver;
        private AdventurerRestSpawner _spawner;
        private UI.CompanionWindow _window;
        private UI.GiftWindow _gift;
        private UI.PartyWindow _party;
        private UI.PartyPanel _panel;
        private Travel.CompanionDungeonTransition _transition;
        private IDisposable _externalRecruitment;
        private IDisposable _alwaysShow;

        /// <summary>
        /// Tolerates null entries and nulls the array afterwards, so a second call returns at once.
        /// </summary>
        private void DisposePerceptionRules()
        {
            if (this._perceptionRules == null)
                return;
            for (var i = 0; i < this._perceptionRules.Length; i++)
                this._perceptionRules[i]?.Dispose();
            this._perceptionRules = null;
        }

        // No Awake, antes do Harmony: patches capturam config na aplicação.
        private void Awake()
        {
            Localization.Tr.Load();
            // Config entries are stored in static fields of the classes that use them, so those
            // classes read them without holding a reference to the plugin.
            UI.PartyWindow.Key = this.Config.Bind("0. Keys", "PartyManagement", new KeyboardShortcut(KeyCode.N),
                "Opens party management (your companions, their orders and slots).");
            UI.PartyPanel.Visible = this.Config.Bind("Interface", "PartyPanel", true,
                "Small panel on the left with the companions following you: name, rank, health and party slots used.");
            // The default of 1 is a certain drop. IsAdminOnly tells the configuration manager that
            // only admins may edit the entry.
            Backpack.CompanionBackpack.EquipmentDropChanceConfig = this.Config.Bind("Gameplay",
                "EquipmentDropChance", 1f,
                new ConfigDescription("Ground-drop chance for non-human companions. Human NPCs keep their equipment in lootable corpses (up to three pieces plus gold).", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            this._harmony = new Harmony(Guid);
            // Patches go onto the Harmony instance created above, so UnpatchSelf in OnDestroy can
            // remove them.
            Foundation.Public.Kernel.ModulePatches.Apply(this._harmony, typeof(MTCompanionsPlugin).Assembly, "MT.Companions");
            // Perception rule handles are kept in an array for DisposePerceptionRules. OnDisable
            // leaves them registered.
            this._perceptionRules = new IDisposable[]
            {
                Foundation.Public.Npc.NpcPerceptionRules.Register(
                    new Runtime.CompanionTargetSelectionRule(), 30)
            };
            // Component creation waits until vanilla prefabs exist. OnDestroy removes this
            // subscription.
            PrefabManager.OnVanillaPrefabsAvailable += this.RegisterPrefabs;
        }

        // Tolera ciclo disable/enable: handlers estáticos de integração ficam nos estados habilitado/desabilitado do componente.
        // Monta a integração quando o módulo passa a constar como habilitado.
        private void OnEnable()
        {
            // Each registration returns a handle kept in a field, so OnDisable undoes exactly this
            // registration.
            this._followerStealth = Foundation.Public.Npc.FollowerStealth.Register(Runtime.CompanionFollowerStealth.Instance);
            Loot.HumanCorpseLoot.Enable();
            // Vitais sempre visíveis para quem segue o jogador local.
            this._alwaysShow = Foundation.Public.Npc.NpcVitals.RegisterAlwaysShow(
                c => Player.m_localPlayer != null &&
                     Companions.Public.NpcTravelApi.IsFollowing(c, Player.m_localPlayer.GetPlayerID()));
            UI.GroupNameplate.SetEnabled(true);
            UI.CompanionBadges.Enable();
            this._externalRecruitment =
                Foundation.Public.Npc.CompanionRecruitment.Register(new Runtime.ExternalCompanionRecruitment());
            // The party and conversation leases are optional. Each is taken only when the
            // foundation exposes the service and no lease is held yet.
            if (this._partyLease == null && Foundation.Kernel.MTFoundationPlugin.TryGetCompanionParty(out var party))
                this._partyLease = party.Register(Party.PartyRoster.Instance);
            if (this._conversationLease == null &&
                Foundation.Kernel.MTFoundationPlugin.TryGetConversation(out var conversation))
                this._conversationLease =
                    conversation.Register(UI.CompanionConversation.Instance, 0);
            // Before RegisterPrefabs has run, every component field is null and this call does
            // nothing.
            this.SetComponents(true);
        }

        // Desmonta quando o módulo é desabilitado.
        private void OnDisable()
        {
            // Each handle is disposed and then nulled. The next OnEnable then registers afresh,
            // and a repeated OnDisable, as from OnDestroy, skips handles already released.
            this._followerStealth?.Dispose();
            this._followerStealth = null;
            Loot.HumanCorpseLoot.Disable();
            UI.GroupNameplate.SetEnabled(false);
            UI.CompanionBadges.Disable();
            this._externalRecruitment?.Dispose();
            this._externalRecruitment = null;
            this._alwaysShow?.Dispose();
            this._alwaysShow = null;
            this._partyLease?.Dispose();
            this._partyLease = null;
            this._conversationLease?.Dispose();
            this._conversationLease = null;
            this.SetComponents(false);
        }

        // Adeus limpo ao módulo.
        private void OnDestroy()
        {
            // Unsubscribing first stops RegisterPrefabs from running after teardown.
            PrefabManager.OnVanillaPrefabsAvailable -= this.RegisterPrefabs;
            // Reuses OnDisable's teardown. The null-conditional calls skip handles that an earlier
            // OnDisable already nulled.
            this.OnDisable();
            // Perception rules and Harmony patches are created in Awake, so only destruction
            // releases them.
            this.DisposePerceptionRules(); this._harmony?.UnpatchSelf();
        }

        // Liga ou desliga os componentes do módulo.
        private void SetComponents(bool enabled)
        {
            if (this._driver != null) this._driver.enabled = enabled;
            if (this._window != null) this._window.enabled = enabled;
            if (this._gift != null) this._gift.enabled = enabled;
            if (this._party != null) this._party.enabled = enabled;
            if (this._panel != null) this._panel.enabled = enabled;
            if (this._transition != null) this._transition.enabled = enabled;
            if (this._spawner != null)
            {
                this._spawner.enabled = enabled;
                // Re-enabling initializes the spawner again with the plugin logger, matching the
                // call in RegisterPrefabs.
                if (enabled) this._spawner.Initialize(this.Logger);
            }
        }

        // Prefab assets finished preload: register once per life, add the module components.
        private void RegisterPrefabs()
        {
            if (this._prefabsRegistered) return;
            this._prefabsRegistered = true;
            Backpack.EquipmentModCatalog.Initialize();
            World.AdventurerPrefabRegistrar.Register(this.Logger);
            if (this._driver == null)
                this._driver = this.gameObject.AddComponent<Runtime.CompanionDriver>();
            if (this._window == null)
                this._window = this.gameObject.AddComponent<UI.CompanionWindow>();
            if (this._gift == null)
                this._gift = this.gameObject.AddComponent<UI.GiftWindow>();
            // TradeWindow and AdventurerMissionGroups are not kept in fields. Their presence is
            // checked with GetComponent, and SetComponents never toggles them.
            if (this.GetComponent<UI.TradeWindow>() == null)
                this.gameObject.AddComponent<UI.TradeWindow>();
            if (this._party == null)
                this._party = this.gameObject.AddComponent<UI.PartyWindow>();
            if (this._panel == null)
                this._panel = this.gameObject.AddComponent<UI.PartyPanel>();
            if (this._transition == null)
                this._transition = this.gameObject.AddComponent<Travel.CompanionDungeonTransition>();
            if (this._spawner == null)
                this._spawner = this.gameObject.AddComponent<AdventurerRestSpawner>();
            if (this.GetComponent<AdventurerMissionGroups>() == null)
                this.gameObject.AddComponent<AdventurerMissionGroups>();
            // Initialization happens here because a SetComponents(true) from an earlier OnEnable
            // found no spawner yet.
            this._spawner.Initialize(this.Logger);
            // Retries the party lease in case the foundation party service was unavailable when
            // OnEnable ran.
            if (this._partyLease == null && Foundation.Kernel.MTFoundationPlugin.TryGetCompanionParty(out var party))
                this._partyLease = party.Register(Party.PartyRoster.Instance);
        }
    }
}
