/*
 * Boots the Armor Mk module under BepInEx and keeps one ArmorMkSession bound to the local player.
 * Awake loads translations, config and icons, adds the HUD, hooks prefab registration and applies
 * Harmony patches. OnEnable adds a personal hit-defense resolver. Start pulls the movement, focus,
 * action and journal services from the foundation plugin and registers the providers. Each Update
 * rebinds the session if the local player changed, ticks it with the current input gate and reads
 * the step and eject keys, and OnDisable releases the registrations. MkActionProvider sends
 * foundation action calls for step, eject and auto-eject to that same session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Defense;
using PRIRONOR.ArmorMk.Equipment;
using PRIRONOR.ArmorMk.Kernel;
using PRIRONOR.ArmorMk.Localization;
using PRIRONOR.ArmorMk.Patches;
using PRIRONOR.ArmorMk.Runtime;
using PRIRONOR.ArmorMk.Visual;
using PRIRONOR.ArmorMk.Weapons;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Armor;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Diagnostics;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Input;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Public.Movement;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Kernel
{
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInDependency("elriren.mt.foundation", "0.2.134")]
    [BepInPlugin(Guid, "MT Armor Mk", Version)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class ArmorMkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id and as ProviderId for both the action provider and
        /// the journal provider.
        /// </summary>
        public const string Guid = "elriren.mt.armormk";
        public const string Version = "0.1.24";

        /// <summary>
        /// Set in Awake and cleared in OnDisable only while it still points at this instance; the
        /// action and journal providers reach the session through it.
        /// </summary>
        internal static ArmorMkPlugin Current { get; private set; }
        internal static string AssetDirectory { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal ArmorMkSession Session { get; private set; }
        /// <summary>
        /// Time.time when the eject key went down, or -1 when no hold is being timed.
        /// </summary>
        private float _ejectHeldAt = -1f;
        private IMovementService _movement;
        private IFocusService _focus;
        private IActionRegistration _actions;
        private IJournalPageRegistration _journal;
        private Harmony _harmony;
        /// <summary>
        /// Disposed before it is recreated in Start, so running Start again does not leave two
        /// claims registered.
        /// </summary>
        private IDisposable _stepClaim;
        private IDisposable _defenseRegistration;

        /// <summary>
        /// Null focus counts as unfocused, because the check is "!= true". Both Update and
        /// MkActionProvider.Invoke use this gate, so keys and actions are blocked together.
        /// </summary>
        internal bool InputAllowed => Session != null && !Session.Player.IsDead() &&
            _focus?.HasFocus != true && (Chat.instance == null || !Chat.instance.HasFocus()) &&
            !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() &&
            !Minimap.IsOpen();

        private void Awake()
        {
            Current = this;
            Log = base.Logger;
            // Folder holding the plugin DLL.
            AssetDirectory = Path.GetDirectoryName(Info.Location);
            Tr.Load();
            ArmorMkConfig.Bind(Config);
            IconService.RegisterAssembly(GetType().Assembly);
            // In a headless process nothing is drawn, so the sketch preload and HUD are skipped.
            if (!GUIManager.IsHeadless())
            {
                MkJournalProvider.PreloadSketches();
                gameObject.AddComponent<MkStatusHud>();
            }
            // Item and projectile prefabs register only once vanilla prefabs exist; OnDisable
            // unsubscribes.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
            _harmony = new Harmony(Guid);
            ModulePatches.Apply(_harmony, GetType().Assembly, "MT.ArmorMk");
        }

        private void OnEnable()
        {
            // The handle is kept so OnDisable can remove the resolver. A later OnEnable registers
            // it again.
            _defenseRegistration = IncomingHitDefense.RegisterPersonal(
                200,
                MkArmorDefensePatch.ResolveDefense);
        }

        private void Start()
        {
            // Movement is required: without it Start throws, and actions, journal, RPCs, registry
            // and step claim are never set up. Focus is optional because InputAllowed tolerates a
            // null focus service.
            MTFoundationPlugin.TryGetMovement(out _movement);
            MTFoundationPlugin.TryGetFocus(out _focus);
            if (_movement == null)
                throw new InvalidOperationException("Foundation movement unavailable.");
            if (MTFoundationPlugin.TryGetActions(out IActionRegistry actions))
            {
                MkActionProvider provider = new MkActionProvider();
                IconService.PreloadActionIcons(provider.GetDescriptors());
                _actions = actions.Register(provider);
            }
            if (MTFoundationPlugin.TryGetJournal(out IJournalPageRegistry journal))
                _journal = journal.Register(new MkJournalProvider());
            // Binds at once if the player already exists; otherwise Update binds once one appears.
            if (Player.m_localPlayer != null) Bind(Player.m_localPlayer);
            MkWeaponVfx.Register();
            MkPropulsionRpc.Register();
            MkRegistry.Current = new MkResourceAdapter();
            _stepClaim?.Dispose();
            // The predicate is re-read by the foundation and holds only while a variant is
            // equipped and powered.
            _stepClaim = StepKeyClaims.Register(() => Session != null && Session.Variant != null &&
                Session.Powered);
        }
        private static void RegisterPrefabs()
        {
            MkItemRegistration.Register();
            MkCannonProjectile.Register();
        }
        internal void Bind(Player player)
        {
            // These guards turn the per-frame call from Update into a no-op once the session
            // already belongs to this local, owned player. Binding also needs movement, because
            // the session is built on it.
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() ||
                _movement == null || Session?.Player == player) return;
            // Any previous session is disposed before the new one is created.
            Clear();
            Session = new ArmorMkSession(player, _movement);
        }
        internal void Clear()
        {
            // Session is nulled before the old one is disposed, so code reading Session during
            // disposal sees none; shield disruption state is then reset as well.
            ArmorMkSession previous = Session;
            Session = null;
            previous?.Dispose();
            MkShieldDisruptionPatch.Clear();
        }
        private void Update()
        {
            // Follows a changed local player, for example after respawn or relog; Bind skips
            // redundant calls.
            if (Player.m_localPlayer != null && Session?.Player != Player.m_localPlayer) Bind(Player.m_localPlayer);
            bool allowed = InputAllowed;
            Session?.Tick(allowed);
            // Blocked input or no equipped variant resets the hold timer, so a hold begun before a
            // menu opened cannot finish afterwards.
            if (!allowed || Session?.Variant == null)
            {
                _ejectHeldAt = -1f;
                return;
            }

            KeyCode step = ArmorMkConfig.StepKey.Value;
            KeyCode eject = ArmorMkConfig.EjectKey.Value;
            // A key bound to KeyCode.None is disabled.
            if (step != KeyCode.None && Input.GetKeyDown(step)) Session.Step();
            if (eject == KeyCode.None) return;
            // A press toggles automatic ejection and starts the hold timer. If the key is still
            // down 0.65 s later, for example pressed at 10.00 and checked at 10.65, a forced Eject
            // runs. Because the toggle already happened on press, a long hold both toggles and
            // ejects.
            if (Input.GetKeyDown(eject))
            {
                Session.ToggleEjection();
                _ejectHeldAt = Time.time;
            }
            else if (Input.GetKey(eject) && _ejectHeldAt >= 0f &&
                Time.time - _ejectHeldAt >= 0.65f)
            {
                // Resetting to -1 makes the forced eject fire once per press.
                _ejectHeldAt = -1f;
                Session.Eject(true);
            }
            if (Input.GetKeyUp(eject)) _ejectHeldAt = -1f;
        }
        private void OnDisable()
        {
            // Teardown runs in this order: defense, visuals, resource registry, session, action,
            // step and journal handles, prefab hook, Harmony patches. Each handle is nulled after
            // disposal.
            _defenseRegistration?.Dispose();
            _defenseRegistration = null;
            MkArmorVisual.ReleaseAll();
            MkRegistry.Current = null;
            Clear();
            _actions?.Dispose();
            _actions = null;
            _stepClaim?.Dispose();
            _stepClaim = null;
            _journal?.Dispose();
            _journal = null;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            _harmony?.UnpatchSelf();
            if (Current == this) Current = null;
        }
        private void OnDestroy()
        {
            // Repeats OnDisable; the nulled handles are not disposed twice. Model and particle
            // caches are then dropped.
            OnDisable();
            MkModelAssets.Clear();
            MkParticles.Clear();
        }
    }

    internal sealed class MkActionProvider : IActionProvider
    {
        /// <summary>
        /// Index 0 is step, 1 is eject and 2 is auto-eject; TryGetActionState and Invoke compare
        /// against these.
        /// </summary>
        private static readonly string[] Ids = { "mk_step", "mk_eject", "mk_auto_eject" };
        private static readonly ActionDescriptor[] Actions =
        {
            new ActionDescriptor(Ids[0], "$mtarmormk_step", "$mtarmormk_step_desc", "mk_step", null),
            new ActionDescriptor(Ids[1], "$mtarmormk_eject", "$mtarmormk_eject_desc", "mk_expulsion", null),
            new ActionDescriptor(Ids[2], "$mtarmormk_auto_eject",
                "$mtarmormk_auto_eject_desc", "mk_expulsion", null)
        };

        public string ProviderId => ArmorMkPlugin.Guid;
        public int Priority => 25;
        public IReadOnlyList<ActionDescriptor> GetDescriptors() => Array.Empty<ActionDescriptor>();
        public IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts() => Array.Empty<ActionLoadoutDescriptor>();
        public string GetActiveLoadoutId() => null;
        /// <summary>
        /// The provider defines no slots, so every slot query reports an empty slot and false.
        /// </summary>
        public bool TryGetSlotState(int index, out ActionSlotState state)
        { state = ActionSlotState.Empty(index); return false; }
        public bool TryGetActionState(string id, out ActionSlotState state)
        {
            // Unknown ids still receive an unusable state, but the method returns false for them.
            ArmorMkSession session = ArmorMkPlugin.Current?.Session;
            bool found = id == Ids[0] || id == Ids[1] || id == Ids[2];
            // Only step has a cooldown: StepAvailableAt minus now, clamped at zero. For example,
            // 112 minus 100 gives 12 s left with a 30 s maximum, so step is unusable until the
            // cooldown reaches 0.
            float cooldown = session == null || id != Ids[0]
                ? 0f : Mathf.Max(0f, session.StepAvailableAt - Time.time);
            // Every action needs an equipped variant; step also needs power and no cooldown left.
            // Slot index -1 marks a state that is not tied to a slot.
            state = new ActionSlotState(-1, id,
                found && session?.Variant != null && (id != Ids[0] || session.Powered && cooldown == 0f),
                cooldown, id == Ids[0] ? 30f : 0f, 1, 1);
            return found;
        }
        public ActionInvocationResult Invoke(ActionInvocation invocation)
        {
            ArmorMkSession session = ArmorMkPlugin.Current?.Session;
            // Calls without a session, or from a player other than the session's player, pass
            // through so other providers can handle them.
            if (invocation == null || session == null ||
                invocation.PlayerId != session.Player.GetPlayerID())
                return ActionInvocationResult.PassThrough();
            // Known and unknown ids alike fail here while input is blocked or no variant is
            // equipped.
            if (!ArmorMkPlugin.Current.InputAllowed || session.Variant == null)
                return ActionInvocationResult.Failed("$mtarmormk_need_armor");
            bool ok;
            // Step reports the session's result, eject is forced, and auto-eject only toggles, so
            // it always succeeds.
            if (invocation.ActionId == Ids[0]) ok = session.Step();
            else if (invocation.ActionId == Ids[1]) ok = session.Eject(true);
            else if (invocation.ActionId == Ids[2])
            { session.ToggleEjection(); ok = true; }
            else return ActionInvocationResult.PassThrough();
            return ok ? ActionInvocationResult.Succeeded()
                : ActionInvocationResult.Failed("$mtarmormk_unavailable");
        }
    }
}
