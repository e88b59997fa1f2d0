/*
 * Connects the weapon arts to the shared action framework: it publishes descriptors and loadouts,
 * answers knowledge, requirement and slot-state queries, and routes invocations. Invoke wraps
 * InvokeAction in a profiler scope. InvokeAction filters out pass-through cases and handles
 * knife_dance cancellation and deferred prepared attacks. ExecuteAction then tries, in order,
 * tactical arts, master repair, weapon arts, the per-weapon partial handlers, utilities and
 * finally techniques. InvokePrepared re-enters ExecuteAction when a prepared attack fires. All
 * refusal paths share the _lastNotice and _lastNoticeAt throttle in Notice, and most queries read
 * the session through MTSwordPlugin.Current.
 */
using PRIRONOR.Foundation.Public.Actions;
using System.Collections.Generic;
using PRIRONOR.Weapons.WeaponArts;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Tactical;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Polearms;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed partial class SwordActionProvider : IActionProvider, IActionKnowledge, IActionRequirements,
        IActionSelection
    {
        /// <summary>
        /// Reported as ProviderId. DefaultPriority is reported as Priority.
        /// </summary>
        public const string Id = "elriren.mt.weapons";
        public const int DefaultPriority = 10;
        /// <summary>
        /// The nine loadouts returned by GetLoadouts. The master_repair list below is built from
        /// every entry except "weapon.fists".
        /// </summary>
        private static readonly ActionLoadoutDescriptor[] Loadouts =
        {
            new("weapon.swords", "action_loadout_swords"), new("weapon.axes", "action_loadout_axes"),
            new("weapon.clubs", "action_loadout_clubs"), new("weapon.knives", "action_loadout_knives"),
            new("weapon.spears", "action_loadout_spears"), new("weapon.polearms", "action_loadout_polearms"),
            new("weapon.bows", "action_loadout_bows"),
            new("weapon.crossbows", "action_loadout_crossbows"), new("weapon.fists", "action_loadout_fists")
        };

        /// <summary>
        /// Static and filled only on the first GetDescriptors call. After that, every instance
        /// returns the same list, and catalog contents read later are not picked up.
        /// </summary>
        private static List<ActionDescriptor> _cachedDescriptors;
        private string _lastNotice;
        /// <summary>
        /// Starting at -10 lets the very first notice through even when unscaledTime is near 0,
        /// since 0 - (-10) = 10 is not below the 3-second window.
        /// </summary>
        private float _lastNoticeAt = -10f;
        private const float NoticeRepeatSeconds = 3f;

        /// <summary>
        /// An id counts as known only if it is non-empty, not removed, a session exists, and
        /// RequirementFor returns a requirement whose Met is true. A null requirement also gives
        /// false.
        /// </summary>
        public bool IsKnown(string actionId)
        {
            if (string.IsNullOrEmpty(actionId) || SwordRemovedActions.IsRemoved(actionId)) return false;
            var session = MTSwordPlugin.Current?.Session;
            if (session == null) return false;
            var requirement = RequirementFor(session, actionId);
            return requirement != null && requirement.Met;
        }

        public IReadOnlyList<ActionDescriptor> GetDescriptors()
        {
            // Returns the cached list as is, so the removal filter, usage overrides and prefix
            // below run only once.
            if (_cachedDescriptors != null) return _cachedDescriptors;
            var result = new List<ActionDescriptor>();
            result.Add(new ActionDescriptor("bow_volley", "bow_volley_name", "bow_volley_desc", "bow_volley",
                    "weapon.bows")
                .WithUsage(new ActionUsage(ActionCastKind.PreparedAttack, "stamina", 18f, 18f, 0f, 0f)));
            result.Add(new ActionDescriptor("spear_teleport", "spear_teleport_name", "spear_teleport_desc",
                    "spear_teleport", "weapon.spears")
                .WithUsage(new ActionUsage(ActionCastKind.PreparedAttack, "stamina", 20f, 20f, 0f, 0f, 20f, 1)));
            // Every spear projection id is instant, has no resource and costs nothing, with an
            // 18-second cooldown.
            foreach (string ProjectionId in SpearProjectionRules.Ids)
                result.Add(new ActionDescriptor(ProjectionId, $"{ProjectionId}_name", $"{ProjectionId}_desc",
                        ProjectionId, "weapon.spears")
                    .WithUsage(new ActionUsage(ActionCastKind.Instant, null, 0f, 18f, 0f, 0f)));
            result.Add(SwordActionDescriptorFactory.ForAnyWeapon("knife_ravenstep", "knife_ravenstep_name",
                    "knife_ravenstep_desc", "knife_ravenstep")
                .WithUsage(new ActionUsage(ActionCastKind.PreparedAttack, "stamina", 25f, 22f, 0.16f, 0f)));
            result.Add(new ActionDescriptor("fist_bastion", "fist_bastion_name", "fist_bastion_desc",
                    "fist_bastion", "weapon.fists")
                .WithUsage(new ActionUsage(ActionCastKind.Instant, "stamina", 18f, 30f, 0f, 12f)));
            foreach (TacticalArt Art in TacticalArtCatalog.All)
                result.Add(new ActionDescriptor(Art.Id, $"{Art.Id}_name", $"{Art.Id}_desc", Art.Id, Art.Loadout)
                    .WithUsage(new ActionUsage(ActionCastKind.Instant, "stamina", Art.Cost, Art.Cooldown,
                        0f, Art.Duration)));
            // The array holds one slot fewer than Loadouts because "weapon.fists" is skipped, and
            // j advances only on kept entries. With the nine loadouts above, it holds the eight
            // weapon loadouts.
            var WeaponLoadouts = new string[Loadouts.Length - 1];
            for (int i = 0, j = 0; i < Loadouts.Length; i++)
                if (Loadouts[i].LoadoutId != "weapon.fists")
                    WeaponLoadouts[j++] = Loadouts[i].LoadoutId;
            result.Add(ActionDescriptor.ForLoadouts("master_repair", "master_repair_name", "master_repair_desc",
                    "master_repair", WeaponLoadouts)
                .WithUsage(new ActionUsage(ActionCastKind.Instant, null, 0f, 0f, 0f, 0f))
                .WithResourceMarker(false));
            foreach (WeaponArtDefinition Definition in EchoArtCatalog.All)
                result.Add(new ActionDescriptor(
                    Definition.Id,
                    $"{Definition.Id}_name",
                    $"{Definition.Id}_desc", Definition.Icon,
                    EchoArtCatalog.Loadout(Definition)));
            foreach (WeaponArtDefinition Definition in MasteryArts.MasteryArtCatalog.All)
                result.Add(Definition.Equipment == WeaponArtEquipment.AnyWeapon
                    ? SwordActionDescriptorFactory.ForAnyWeapon(Definition.Id, $"{Definition.Id}_name",
                        $"{Definition.Id}_desc", Definition.Icon)
                    : new ActionDescriptor(Definition.Id, $"{Definition.Id}_name", $"{Definition.Id}_desc",
                        Definition.Icon, WeaponArtActions.Loadout(Definition)));
            foreach (SwordTechniqueDefinition Technique in SwordTechniqueCatalog.All)
                result.Add(SwordActionDescriptorFactory.ForTechnique(Technique));
            // These core utilities use the id itself as name key and "_description" as the
            // description suffix. util_breath is allowed on any weapon, while the other four use
            // the melee-only descriptor.
            foreach (string CoreArt in new[]
                     {
                         "util_breath", "util_guard_break", "util_berserk",
                         "util_smoke", "util_last_breath"
                     })
                result.Add(CoreArt == "util_breath"
                    ? SwordActionDescriptorFactory.ForAnyWeapon(CoreArt, CoreArt, $"{CoreArt}_description", CoreArt)
                    : SwordActionDescriptorFactory.ForMeleeAction(CoreArt, CoreArt, $"{CoreArt}_description",
                        CoreArt));
            foreach (FistDefinition Technique in FistRules.All)
                result.Add(new ActionDescriptor(Technique.Id, $"{Technique.Id}_name", $"{Technique.Id}_desc",
                    Technique.Id, "weapon.fists"));
            result.Add(new ActionDescriptor("bow_fletching", "bow_fletching_name", "bow_fletching_desc",
                "arco_fletching", "weapon.bows"));
            result.Add(new ActionDescriptor("bow_retreat", "bow_retreat_name", "bow_retreat_desc", "arco_retreat",
                "weapon.bows"));
            result.Add(new ActionDescriptor("bow_piercing", "bow_piercing_name", "bow_piercing_desc",
                "arco_piercing", "weapon.bows"));
            result.Add(new ActionDescriptor("bow_god", "bow_god_name", "bow_god_desc", "arco_god", "weapon.bows"));
            result.Add(new ActionDescriptor("bow_focus", "bow_focus_name", "bow_focus_desc", "arco_focus",
                "weapon.bows"));
            result.Add(new ActionDescriptor("bow_eagle", "bow_eagle_name", "bow_eagle_desc", "arco_eagle",
                "weapon.bows"));
            result.Add(new ActionDescriptor("bow_bind", "bow_bind_name", "bow_bind_desc", "arco_bind",
                "weapon.bows"));
            result.Add(new ActionDescriptor("bow_rain", "bow_rain_name", "bow_rain_desc", "arco_rain",
                "weapon.bows"));
            result.Add(SwordActionDescriptorFactory.ForAxeCleave());
            result.Add(SwordActionDescriptorFactory.ForAxeWhirl());
            result.Add(SwordActionDescriptorFactory.ForAxeThirst());
            result.Add(SwordActionDescriptorFactory.ForAxeBoomerang());
            result.Add(SwordActionDescriptorFactory.ForClubQuake());
            result.Add(SwordActionDescriptorFactory.ForClubStand());
            result.Add(new ActionDescriptor("club_reinforce", "club_reinforce_name", "club_reinforce_desc",
                "club_reinforce", "weapon.clubs"));
            result.Add(SwordActionDescriptorFactory.ForClubCrush());
            result.Add(SwordActionDescriptorFactory.ForSpearVault());
            result.Add(SwordActionDescriptorFactory.ForSpearGuard());
            result.Add(SwordActionDescriptorFactory.ForSpearDragon());
            result.Add(SwordActionDescriptorFactory.ForAnyWeapon("knife_veil", "knife_veil_name", "knife_veil_desc",
                "knife_veil"));
            result.Add(SwordActionDescriptorFactory.ForKnifeDance());
            result.Add(SwordActionDescriptorFactory.ForKnifeFan());
            result.Add(SwordActionDescriptorFactory.ForKnifeParry());
            result.Add(SwordActionDescriptorFactory.ForAtgeirSweep());
            result.Add(SwordActionDescriptorFactory.ForAtgeirGale());
            foreach (AtgeirElementRules.Definition Element in AtgeirElementRules.All)
                result.Add(new ActionDescriptor(Element.Id, $"{Element.Id}_name", $"{Element.Id}_desc", Element.Id,
                        "weapon.polearms")
                    .WithUsage(new(ActionCastKind.Instant, null, 0f, 18f, 0f, 0f)));
            result.Add(SwordActionDescriptorFactory.ForAtgeirMill());
            result.Add(SwordActionDescriptorFactory.ForAtgeirReap());
            // Removed ids are filtered after every catalog has been added, so a removed action
            // never appears even if a catalog still lists it.
            result.RemoveAll(descriptor => SwordRemovedActions.IsRemoved(descriptor.ActionId));
            // Each descriptor's current usage is passed to SwordActionUsageCatalog.For together
            // with its id. The result replaces the usage, and "$mtsword_" is added as the
            // localization prefix on every entry.
            for (int i = 0; i < result.Count; i++)
                result[i] = result[i]
                    .WithUsage(SwordActionUsageCatalog.For(result[i].ActionId, result[i].Usage))
                    .WithLocalizationPrefix("$mtsword_");
            _cachedDescriptors = result;
            return result;
        }

        /// <summary>
        /// Only these six skill types count as melee. Bows, crossbows, unarmed, missing items and
        /// items without shared data all return false.
        /// </summary>
        public static bool IsMeleeWeapon(ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null) return false;
            var t = weapon.m_shared.m_skillType;
            return
                t == Skills.SkillType.Swords ||
                t == Skills.SkillType.Knives ||
                t == Skills.SkillType.Clubs ||
                t == Skills.SkillType.Polearms ||
                t == Skills.SkillType.Axes ||
                t == Skills.SkillType.Spears;
        }

        /// <summary>
        /// Always null: this provider reports no selected action.
        /// </summary>
        public string SelectedActionId => null;
        public string ProviderId => Id;
        public int Priority => DefaultPriority;
        public IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts() => Loadouts;

        /// <summary>
        /// Returns null when there is no player, the player is dead, no weapon is held, or the
        /// weapon is unarmed without fists equipped. Otherwise the weapon's skill type is mapped to
        /// a loadout id.
        /// </summary>
        public string GetActiveLoadoutId()
        {
            var Player = MTSwordPlugin.Current?.Session?.Player;
            var Weapon = Player != null && !Player.IsDead() ? Player.GetCurrentWeapon() : null;
            if (Weapon == null || Weapon.m_shared == null) return null;
            if (Weapon.m_shared.m_skillType == Skills.SkillType.Unarmed && !FistRuntime.Equipped(Player))
                return null;
            return WeaponMasterySkillMap.GetLoadoutId(Weapon.m_shared.m_skillType);
        }

        /// <summary>
        /// Known actions get no requirement text. Otherwise the text comes from
        /// "&lt;id&gt;_locked", and a result equal to that key with underscores turned into spaces
        /// counts as no text. For example, "axe whirl locked" for "axe_whirl_locked" returns null.
        /// </summary>
        public string GetRequirementText(string actionId)
        {
            if (string.IsNullOrEmpty(actionId) || IsKnown(actionId)) return null;
            var key = actionId + "_locked";
            var text = Weapons.Localization.Tr.Get(key);
            return !string.IsNullOrEmpty(text) && text != key.Replace('_', ' ') ? text : null;
        }

        /// <summary>
        /// A reason equal to the last one within three seconds of unscaled time is dropped. The
        /// stored reason and time are updated before the player null check, so a call without a
        /// player still suppresses the next identical notice.
        /// </summary>
        private void Notice(Player player, string reason)
        {
            float now = UnityEngine.Time.unscaledTime;
            if (reason == _lastNotice && now - _lastNoticeAt < NoticeRepeatSeconds) return;
            _lastNotice = reason;
            _lastNoticeAt = now;
            if (player != null)
                player.Message(MessageHud.MessageType.TopLeft, Weapons.Localization.Tr.Get(reason));
        }

        public ActionInvocationResult Invoke(ActionInvocation invocation)
        {
            // The using declaration disposes the measurement after InvokeAction returns, so the
            // timing covers the whole dispatch.
            using var timing = SwordProfiler.Measure("SwordActionProvider.Invoke");
            return InvokeAction(invocation);
        }

        private ActionInvocationResult InvokeAction(ActionInvocation invocation)
        {
            // PassThrough declines the invocation instead of failing it.
            if (invocation == null || string.IsNullOrEmpty(invocation.ActionId))
                return ActionInvocationResult.PassThrough();
            var plugin = MTSwordPlugin.Current;
            var player = Player.m_localPlayer;
            if (plugin == null || player == null || player.IsDead() ||
                !SwordFields.TakesInput(player))
                return ActionInvocationResult.PassThrough();
            // Binding the local player must happen before Session is read below.
            plugin.Bind(player);
            var session = plugin.Session;
            if (session == null) return ActionInvocationResult.PassThrough();
            string actionId = invocation.ActionId;
            if (SwordRemovedActions.IsRemoved(actionId))
                return ActionInvocationResult.PassThrough();
            // An action excluded for the active loadout fails instead of passing through.
            if (SwordActionDescriptorFactory.Excluded(GetActiveLoadoutId(), actionId))
                return ActionInvocationResult.Failed("tech_unavailable");
            // A second press while the knife dance is running cancels it and counts as success.
            if (actionId == "knife_dance" && session.KnifeDance.IsActive)
            {
                session.KnifeDance.Cancel();
                return ActionInvocationResult.Succeeded();
            }

            // Deferred attacks are toggled rather than executed here. An already prepared id is
            // toggled off without any checks, while arming requires an available state and a
            // weapon the attack is compatible with.
            if (DeferredWeaponAttacks.Supports(actionId))
            {
                if (session.PreparedWeaponAttacks.IsPrepared(actionId))
                {
                    session.PreparedWeaponAttacks.Toggle(actionId, this);
                    return ActionInvocationResult.Succeeded();
                }

                if (!TryGetActionState(actionId, out var PreparedAttackState) ||
                    !PreparedAttackState.IsAvailable ||
                    !DeferredWeaponAttacks.Compatible(actionId, player.GetCurrentWeapon()))
                {
                    // If the state lookup failed, its out value still decides the reason: a
                    // positive cooldown gives "tech_cooldown", and anything else gives
                    // "tech_unavailable".
                    var Reason = PreparedAttackState.CooldownRemaining > 0f
                        ? "tech_cooldown"
                        : "tech_unavailable";
                    Notice(player, Reason);
                    return ActionInvocationResult.Failed(Reason);
                }

                session.PreparedWeaponAttacks.Toggle(actionId, this);
                return ActionInvocationResult.Succeeded();
            }

            var executed = ExecuteAction(session, actionId);
            // After a successful prepared-attack id executes, the session keeps that id as its
            // only prepared attack.
            if (executed.Success && session.IsPreparedAttack(actionId))
                session.KeepOnlyPreparedAttack(actionId);
            return executed;
        }

        /// <summary>
        /// Runs when a prepared attack fires. It rejects any player that is not the owned local
        /// player or is dead, teleporting or staggering, repeats the removal and loadout checks,
        /// and cancels KnifeVeil before executing.
        /// </summary>
        internal ActionInvocationResult InvokePrepared(SwordPlayerSession session, string actionId)
        {
            var player = session?.Player;
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() ||
                player.IsTeleporting() || player.IsStaggering())
                return ActionInvocationResult.Failed("tech_unavailable");
            if (SwordRemovedActions.IsRemoved(actionId) ||
                SwordActionDescriptorFactory.Excluded(GetActiveLoadoutId(), actionId))
                return ActionInvocationResult.Failed("tech_unavailable");
            session.KnifeVeil.Cancel();
            return ExecuteAction(session, actionId);
        }

        private ActionInvocationResult ExecuteAction(SwordPlayerSession session, string actionId)
        {
            var player = session.Player;
            var tactical = TacticalArtCatalog.Find(actionId);
            if (tactical != null)
            {
                if (session.TacticalArts.Execute(tactical, out var Reason))
                    return ActionInvocationResult.Succeeded();
                Notice(player, Reason);
                return ActionInvocationResult.Failed(Reason);
            }

            if (actionId == "master_repair")
            {
                if (session.RepairChannel.TryStart(out var Reason))
                    return ActionInvocationResult.Succeeded();
                Notice(player, Reason);
                return ActionInvocationResult.Failed(Reason);
            }

            var weaponArt = WeaponArtActions.Find(actionId);
            if (weaponArt != null)
            {
                var WeaponArtReason = "tech_unavailable";
                // When the art is already prepared it strikes with argument 0, and a refused
                // strike keeps the "tech_unavailable" reason. Otherwise Invoke supplies its own
                // reason.
                bool WeaponArtAccepted = session.PreparedWeaponAttacks.IsPrepared(actionId)
                    ? session.WeaponArts.Strike(weaponArt, 0)
                    : session.WeaponArts.Invoke(weaponArt, out WeaponArtReason);
                if (!WeaponArtAccepted)
                    Notice(player, WeaponArtReason);
                return WeaponArtAccepted
                    ? ActionInvocationResult.Succeeded()
                    : ActionInvocationResult.Failed(WeaponArtReason);
            }

            // The fist result takes precedence through fist ?? bow. The remaining handlers are
            // tried in order until one returns non-null.
            var fist = ExecuteFistArt(session, actionId);
            var bow = ExecuteBowArt(session, actionId) ?? ExecuteAxeArt(session, actionId) ??
                      ExecuteClubArt(session, actionId) ?? ExecuteSpearArt(session, actionId)
                      ?? ExecuteKnifeArt(session, actionId) ?? ExecuteAtgeirArt(session, actionId);
            var arts = fist ?? bow;
            if (arts != null) return arts.Value;
            // Past the per-weapon handlers, a melee weapon is required for everything except
            // util_breath.
            if (actionId != "util_breath" && !IsMeleeWeapon(player.GetCurrentWeapon()))
            {
                Notice(player, "tech_need_weapon");
                return ActionInvocationResult.Failed("tech_need_weapon");
            }

            // The first utility whose ability id matches decides the result, and any later entries
            // are not consulted.
            for (int i = 0; i < session.Utilities.Length; i++)
            {
                var U = session.Utilities[i];
                if (U.Ability.Id != actionId) continue;
                var R = U.Execute(session, Time.timeAsDouble);
                var Reason = R == UtilityResult.InsufficientStamina ? "utility_stamina" :
                    R == UtilityResult.InsufficientMana ? "utility_mana" :
                    R == UtilityResult.Cooldown ? "utility_cooldown" :
                    R == UtilityResult.NotLearned ? "utility_locked" :
                    R == UtilityResult.Started ? null : "utility_unavailable";
                if (R == UtilityResult.Started) return ActionInvocationResult.Succeeded();
                // A stamina shortage flashes the HUD stamina bar instead of showing a message.
                // Every other failure goes through Notice.
                if (R == UtilityResult.InsufficientStamina) global::Hud.instance?.StaminaBarEmptyFlash(); else Notice(player, Reason);
                return ActionInvocationResult.Failed(Reason);
            }

            // Techniques are the last fallback. An empty reason is not shown, and a null reason is
            // returned as "tech_unavailable".
            if (session.Techniques.TryPrepareOrCast(actionId, out var techReason))
                return ActionInvocationResult.Succeeded();
            if (!string.IsNullOrEmpty(techReason)) Notice(player, techReason);
            return ActionInvocationResult.Failed(techReason ?? "tech_unavailable");
        }

        /// <summary>
        /// Returns false with an empty state for any id other than master_repair. Otherwise it
        /// builds a slot -1 state whose availability comes from MasterRepair.Known, with a
        /// channeling phase and the channel's progress while channeling.
        /// </summary>
        private static bool TryGetMasterRepairState(SwordPlayerSession session, string id,
            out ActionSlotState state)
        {
            state = ActionSlotState.Empty(-1);
            if (id != "master_repair") return false;
            var channel = session.RepairChannel;
            state = new ActionSlotState(-1, id, MasterRepair.Known(session), 0f, 0f, 0, 0,
                channel.IsChanneling ? ActionCastPhase.Channeling : ActionCastPhase.None, channel.Progress);
            return true;
        }

        /// <summary>
        /// The slot index is resolved to an action id through the default loadout rules for the
        /// active loadout. An empty id yields an empty state and false.
        /// </summary>
        public bool TryGetSlotState(int slotIndex, out ActionSlotState state)
        {
            var loadoutId = GetActiveLoadoutId();
            var actionId = SwordDefaultLoadoutRules.GetActionId(loadoutId, slotIndex);
            if (string.IsNullOrEmpty(actionId))
            {
                state = ActionSlotState.Empty(slotIndex);
                return false;
            }

            return TryGetActionState(actionId, out state);
        }

        /// <summary>
        /// Builds on the core state. A prepared physical charged art has its cooldown fields zeroed
        /// and shows the prepared charges and maximum. The state is then marked equipped when a
        /// technique is prepared and usable with the held melee weapon, a prepared attack is
        /// compatible with the weapon, or a flow-guard id is active while a melee weapon is held.
        /// </summary>
        public bool TryGetActionState(string actionId, out ActionSlotState state)
        {
            if (!TryGetActionStateCore(actionId, out state)) return false;
            var clientSession = MTSwordPlugin.Current?.Session;
            if (clientSession != null && clientSession.PreparedWeaponAttacks.IsPrepared(actionId) &&
                ChargedArtRules.Physical(actionId))
            {
                state = new ActionSlotState(state.SlotIndex, actionId, state.IsAvailable, 0f, 0f,
                    clientSession.PreparedWeaponAttacks.Charges(actionId),
                    clientSession.PreparedWeaponAttacks.Maximum(actionId));
            }

            var currentWeapon = clientSession?.Player?.GetCurrentWeapon();
            var meleeWeapon = IsMeleeWeapon(currentWeapon);
            if (clientSession != null && ((clientSession.Techniques.IsPrepared(actionId) && meleeWeapon &&
                                           clientSession.Techniques.UsableWith(actionId, currentWeapon))
                                          || (clientSession.PreparedWeaponAttacks.IsPrepared(actionId) &&
                                              DeferredWeaponAttacks.Compatible(actionId, currentWeapon))
                                          || (meleeWeapon && FlowGuard.Is(actionId) &&
                                              clientSession.Flow != null &&
                                              clientSession.Flow.IsActive(actionId))))
                state = state.AsEquipped(true);
            return true;
        }
    }
}
