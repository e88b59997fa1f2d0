/*
 * Advertises catalog spells to the shared action system. It builds their descriptors once into a
 * static cache, and RefreshTalentUsage can rebind the usage cards on that cache later. The wheel
 * and HUD keys read per-spell knowledge, availability and cast modes from the local player, plus
 * rank, mana, cooldown and cast progress from the plugin's cast controller. Invoke turns a wheel
 * pick into a selection and a key press into a second cast, a toggle, a hold or an instant start,
 * depending on the spell's resolved cast mode. Translated mode labels are cached lazily, and
 * changing a mode clears a wheel selection that no longer fits it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Learning;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Persistence;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Talents;
using PRIRONOR.Magic.UI;
using UnityEngine;

namespace PRIRONOR.Magic.Kernel
{
    /// <summary>
    /// Exposes the castable spells to the shared action system: descriptors,
    /// per-spell state, cast modes and invocation from the wheel or HUD keys.
    /// </summary>
    internal sealed class MagicActionProvider : IActionProvider, IActionKnowledge, IActionCastModes, IActionCastModeChoices, IActionSelection
    {
        public const string Id = "elriren.mt.magic";
        public const int DefaultPriority = 10;

        /// <summary>
        /// The single loadout's id "magic.focus" is the same id stamped on every descriptor and
        /// returned by GetActiveLoadoutId, which ties the spells to a held focus.
        /// </summary>
        private static readonly ActionLoadoutDescriptor[] Loadouts =
            { new ActionLoadoutDescriptor("magic.focus", "action_loadout_magic") };

        /// <summary>
        /// Static and shared by every provider instance. It is null until the first GetDescriptors
        /// call, which fills it; RefreshTalentUsage then updates its entries in place.
        /// </summary>
        private static List<ActionDescriptor> _cachedDescriptors;

        public string ProviderId => Id;

        public int Priority => DefaultPriority;

        public IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts() => Loadouts;

        public string GetActiveLoadoutId()
        {
            // The loadout counts as active only while the local player holds a focus; null reports
            // no active loadout.
            return HasMagicFocus(Player.m_localPlayer) ? "magic.focus" : null;
        }

        /// <summary>
        /// The binding card of one spell: kind, duration and the resource its
        /// cost draws from, in the shape the card's labels are worded after.
        /// </summary>
        internal static ActionUsage CurrentUsage(
            Player player, MagicSpellDefinition spell, float duration = -1f)
        {
            // For the flash spell the caller's duration is replaced by a rank-based value from the
            // spell's school, so any argument passed in is ignored.
            bool flash = spell.Id == "destello";
            if (flash)
            {
                duration = SupportParityRules.FlashSlowSeconds(
                    MagicProgressionRuntime.GetRank(player, spell.School));
            }
            // The earth pillar is forced to zero duration, so talent scaling below starts from 0
            // and not from the catalog duration.
            if (spell.Id == "pilar_tierra")
            {
                duration = 0f;
            }

            // The default duration of -1 means the catalog duration is used; any value of 0 or
            // more is used as given. Flash, fireball, projectile and fire-area spells take the
            // recite duration as cast time; every other spell takes its channel duration plus the
            // capstone preparation time.
            return new ActionUsage(
                CastKindOf(MagicProjectileRules.EffectiveCastType(spell)),
                "mana",
                CastFocus.ManaCost(player, spell),
                CastTiming.Cooldown(player, spell),
                flash || spell.Id == "bola_fuego"
                      || ProjectileSpellRules.Contains(spell.Id)
                      || FireAreaSpellRules.Contains(spell.Id)
                    ? CastTiming.ReciteDuration(player, spell)
                    : MagicProjectileRules.ChannelDuration(spell, spell.CastTime)
                      + MagicTalentCapstone.Preparation(player, spell),
                MagicTalentEffects.DurationSeconds(player, spell,
                    duration >= 0f ? duration : spell.Duration),
                0f,
                0,
                0,
                MagicPeriodicRules.Interval(spell.Id));
        }

        /// <summary>
        /// A learned talent moves a spell between the prompt's duration
        /// labels, so the already-advertised descriptors are rebound.
        /// </summary>
        internal static void RefreshTalentUsage()
        {
            // Nothing has been advertised yet, and the first GetDescriptors call builds fresh
            // usage anyway.
            if (_cachedDescriptors == null)
            {
                return;
            }

            for (int index = 0; index < _cachedDescriptors.Count; index++)
            {
                MagicSpellDefinition spell;
                // Cached entries whose id no longer resolves in the catalog keep their old usage.
                if (MagicSpellCatalog.TryGet(_cachedDescriptors[index].ActionId, out spell))
                {
                    // UpdateUsage changes the descriptor object in place, so callers that already
                    // hold the cached list see the new usage without fetching it again.
                    _cachedDescriptors[index].UpdateUsage(
                        CurrentUsage(Player.m_localPlayer, spell));
                }
            }
        }

        public IReadOnlyList<ActionDescriptor> GetDescriptors()
        {
            // After the first build the list is returned as is: catalog changes or a different
            // local player do not rebuild it, and usage changes only through RefreshTalentUsage.
            if (_cachedDescriptors != null)
            {
                return _cachedDescriptors;
            }

            List<ActionDescriptor> descriptors = new List<ActionDescriptor>();
            foreach (MagicSpellDefinition spell in MagicSpellCatalog.All)
            {
                // A spell without an executor stays hidden.
                if (!MagicExecutionRules.HasExecutor(spell))
                {
                    continue;
                }

                // The category carries a school label key, a rank label key and the rank's integer
                // value for ordering. For example, a spell of a school named Fire with required
                // rank 2 gets "$mtmagic_school_fire_short", "$mtmagic_magic_rank_2" and 2.
                descriptors.Add(new ActionDescriptor(
                        spell.Id,
                        spell.DisplayNameKey,
                        spell.DescriptionKey,
                        spell.IconAssetId,
                        "magic.focus")
                    .WithWheelSelection(true)
                    .WithUsage(CurrentUsage(Player.m_localPlayer, spell))
                    .WithCategory(
                        "$mtmagic_school_" + spell.School.ToString().ToLowerInvariant() + "_short",
                        "$mtmagic_magic_rank_" + ((int)spell.RequiredRank).ToString(CultureInfo.InvariantCulture),
                        (int)spell.RequiredRank));
            }

            // WithLocalizationPrefix yields the descriptor to keep, so each entry is written back
            // into the list.
            for (int index = 0; index < descriptors.Count; index++)
            {
                descriptors[index] = descriptors[index].WithLocalizationPrefix("$mtmagic_");
            }

            // The landing action is not a catalog spell and never gets a descriptor.
            // TryGetActionState still presents its name and icon while levitation is in flight, so
            // only its icon is preloaded here.
            IconService.PreloadActionIcons(new[]
            {
                new ActionDescriptor(
                    "hechizo_aterrizar",
                    "spell_aterrizar_name",
                    null,
                    "hechizo_aterrizar",
                    null)
            });

            // The cache is stored only after the whole list is built and prefixed.
            _cachedDescriptors = descriptors;
            return descriptors;
        }

        /// <summary>
        /// Only Channeled and Sustained are matched by name; every other cast type is reported as
        /// Instant.
        /// </summary>
        internal static PRIRONOR.Foundation.Public.Actions.ActionCastKind CastKindOf(SpellCastType type)
        {
            switch (type)
            {
                case SpellCastType.Channeled: return ActionCastKind.Channeled;
                case SpellCastType.Sustained: return ActionCastKind.Sustained;
                default: return ActionCastKind.Instant;
            }
        }

        /// <summary>
        /// The spell currently selected on the wheel, while a magic focus is held.
        /// </summary>
        public string SelectedActionId =>
            MTMagicPlugin.Current?.CastCtrl?.SelectedSpell is MagicSpellDefinition selected
            && HasMagicFocus(Player.m_localPlayer)
                ? selected.Id
                : null;

        // Labels are cached once resolved.
        private static readonly string[] ModeLabels = new string[4];
        /// <summary>
        /// Both arrays are indexed by a cast mode's integer value, so every mode must cast to 0 to
        /// 3. They are shared by TryGetCastMode and TryGetCastModeOption. A label and its
        /// description are filled together, which is why a null label alone decides whether to
        /// translate.
        /// </summary>
        private static readonly string[] ModeDescriptions = new string[4];

        public bool TryGetCastMode(string actionId, out string label, out string description)
        {
            label = null;
            description = null;

            MagicSpellDefinition spell;
            if (!MagicSpellCatalog.TryGet(actionId, out spell))
            {
                return false;
            }

            // The stored mode is used unsanitized, so the label names the mode the player saved
            // even when Sanitize would map it to another.
            int index = (int)ModeOf(spell);
            if (ModeLabels[index] == null)
            {
                ModeLabels[index] = Tr.Get(MagicCastModeRules.LabelKey((MagicCastMode)index));
                ModeDescriptions[index] = Tr.Get(MagicCastModeRules.DescriptionKey((MagicCastMode)index));
            }

            label = ModeLabels[index];
            description = ModeDescriptions[index];
            return true;
        }

        public bool CycleCastMode(string actionId)
        {
            Player player = Player.m_localPlayer;
            MagicSpellDefinition spell;
            // Modes are kept in the player's custom data, so without a player or that data there
            // is nowhere to write one.
            if (player == null || player.m_customData == null || !MagicSpellCatalog.TryGet(actionId, out spell))
            {
                return false;
            }

            MagicCastModeStore.Cycle(player.m_customData, spell);
            // Cycling can move the spell away from a selection-based activation, which would leave
            // the wheel holding a spell its keys no longer select.
            DropStaleSelection(spell);
            return true;
        }

        public int GetCastModeCount(string actionId)
        {
            MagicSpellDefinition spell;
            // Unknown ids report zero modes, so the UI offers no options for them.
            return MagicSpellCatalog.TryGet(actionId, out spell)
                ? MagicCastModeRules.Allowed(spell).Length
                : 0;
        }

        public bool TryGetCastModeOption(
            string actionId, int index, out string label, out string iconId, out bool active)
        {
            label = iconId = null;
            active = false;

            MagicSpellDefinition spell;
            if (!MagicSpellCatalog.TryGet(actionId, out spell))
            {
                return false;
            }

            MagicCastMode[] modes = MagicCastModeRules.Allowed(spell);
            // The index is a position in the spell's allowed-mode list, not a mode value.
            if (index < 0 || index >= modes.Length)
            {
                return false;
            }

            MagicCastMode mode = modes[index];
            // The position is mapped to a mode value before the label cache is used. For example,
            // if the allowed list is Default then Hold, index 1 reads the cache slot of (int)Hold.
            int cacheIndex = (int)mode;
            if (ModeLabels[cacheIndex] == null)
            {
                ModeLabels[cacheIndex] = Tr.Get(MagicCastModeRules.LabelKey(mode));
                ModeDescriptions[cacheIndex] = Tr.Get(MagicCastModeRules.DescriptionKey(mode));
            }

            label = ModeLabels[cacheIndex];
            iconId = ModeIcon(spell, mode);
            // Active compares against the sanitized stored mode, so a saved mode the spell does
            // not allow highlights whichever allowed mode Sanitize maps it to.
            active = MagicCastModeRules.Sanitize(spell, ModeOf(spell)) == mode;
            return true;
        }

        public bool SetCastMode(string actionId, int index)
        {
            Player player = Player.m_localPlayer;
            MagicSpellDefinition spell;
            if (player == null || player.m_customData == null || !MagicSpellCatalog.TryGet(actionId, out spell))
            {
                return false;
            }

            MagicCastMode[] modes = MagicCastModeRules.Allowed(spell);
            if (index < 0 || index >= modes.Length)
            {
                return false;
            }

            // Like TryGetCastModeOption, this maps the index through the allowed list, so the two
            // stay in step as long as Allowed returns the same order.
            MagicCastModeStore.Set(player.m_customData, spell, modes[index]);
            DropStaleSelection(spell);
            return true;
        }

        private static void DropStaleSelection(MagicSpellDefinition spell)
        {
            CastController cast = MTMagicPlugin.Current?.CastCtrl;
            // The selection is cleared only when the controller holds this exact spell instance
            // and the new mode no longer resolves to Selected activation; any other selection is
            // left alone.
            if (cast != null
                && ReferenceEquals(cast.SelectedSpell, spell)
                && MagicCastModeRules.Resolve(spell, ModeOf(spell)) != MagicActivation.Selected)
            {
                cast.SelectedSpell = null;
            }
        }

        private static string ModeIcon(MagicSpellDefinition spell, MagicCastMode mode)
        {
            switch (mode)
            {
                case MagicCastMode.Instant: return "modo_instante";
                case MagicCastMode.Hold: return "modo_mantener";
                case MagicCastMode.OnClick: return "modo_clic";
            }

            // Default and any other unnamed mode take their icon from the spell's default
            // activation. Instant shows the instant icon; anything else shows the hold icon for
            // sustained spells and the click icon for the rest.
            MagicActivation activation = MagicCastModeRules.Resolve(spell, MagicCastMode.Default);
            return activation != MagicActivation.Instant
                ? (spell.Sustained ? "modo_mantener" : "modo_clic")
                : "modo_instante";
        }

        internal static MagicCastMode ModeOf(MagicSpellDefinition spell)
        {
            Player player = Player.m_localPlayer;
            // With no local player the Default mode is reported instead of reading stored data.
            return player != null ? MagicCastModeStore.Get(player.m_customData, spell) : MagicCastMode.Default;
        }

        public bool IsKnown(string actionId)
        {
            MagicSpellDefinition spell;
            if (!MagicSpellCatalog.TryGet(actionId, out spell))
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            // Levitation in flight stays known: its tap lands the flight.
            if (actionId == "levitar"
                && WorldParityMovement.InFlight(player))
            {
                return true;
            }

            // A spell without a secondary school reuses the primary rank as its secondary rank, so
            // the secondary requirement mirrors the primary one.
            bool sessionKnown = MagicSpellKnowledge.Knows(player, spell);
            int primaryRank = MagicProgressionRuntime.GetRank(player, spell.School);
            int secondaryRank = spell.SecondarySchool.HasValue
                ? MagicProgressionRuntime.GetRank(player, spell.SecondarySchool.Value)
                : primaryRank;
            // The blocking reason is discarded here; only Invoke and the aim indicator show it to
            // the player.
            string ignored;
            return MagicLearningRules.CanCast(
                sessionKnown,
                primaryRank,
                secondaryRank,
                spell,
                out ignored);
        }

        /// <summary>
        /// Whether the held weapon is a magic focus: one using the elemental or
        /// blood magic skill, or a staff, wand or stick drop prefab.
        /// </summary>
        public static bool HasMagicFocus(Player player)
        {
            if (player == null)
            {
                return false;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Bare hands or an item without shared data cannot be a focus.
            if (weapon?.m_shared == null)
            {
                return false;
            }

            // A focus broken past its durability is no focus.
            if (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f)
            {
                return false;
            }

            Skills.SkillType skill = weapon.m_shared.m_skillType;
            // Without a drop prefab the name is empty, so none of the prefix checks can match and
            // only the weapon's skill decides.
            string prefab = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : string.Empty;
            // Prefix checks ignore case, so a prefab whose name starts with "staff" in any casing
            // counts as a focus.
            return skill == Skills.SkillType.ElementalMagic
                || skill == Skills.SkillType.BloodMagic
                || prefab.StartsWith("Staff", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("MT_Varita", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("MT_Baston", StringComparison.OrdinalIgnoreCase);
        }

        // The provider fills no slots: the wheel reads each spell's state by its action id.

        public bool TryGetSlotState(int slotIndex, out ActionSlotState state)
        {
            // Slot queries always come back empty and unfilled; state is served per action id
            // instead.
            state = ActionSlotState.Empty(slotIndex);
            return false;
        }

        public bool TryGetActionState(string actionId, out ActionSlotState state)
        {
            // Slot index -1 marks a state that belongs to an action rather than a slot.
            state = ActionSlotState.Empty(-1);
            if (string.IsNullOrEmpty(actionId))
            {
                return false;
            }

            MTMagicPlugin plugin = MTMagicPlugin.Current;
            Player player = Player.m_localPlayer;
            // A dead player, or no plugin or local player, yields no state at all rather than an
            // unavailable one.
            if (plugin == null || player == null || player.IsDead())
            {
                return false;
            }

            MagicSpellDefinition spell;
            if (!MagicSpellCatalog.TryGet(actionId, out spell))
            {
                return false;
            }

            if (actionId == "levitar" && WorldParityMovement.InFlight(player))
            {
                // While in flight, levitation reports as always available with no cooldown, and is
                // shown under the landing name and icon so a tap reads as landing.
                state = new ActionSlotState(
                    -1,
                    actionId,
                    true,
                    0f,
                    0f,
                    1,
                    1).WithPresentation("$mtmagic_spell_aterrizar_name", "hechizo_aterrizar");
                return true;
            }

            bool hasFocus = HasMagicFocus(player);
            bool hasExecutor = MagicExecutionRules.HasExecutor(spell);
            int primaryRank = plugin.GetRank(player, spell.School);
            int secondaryRank = spell.SecondarySchool.HasValue
                ? plugin.GetRank(player, spell.SecondarySchool.Value)
                : primaryRank;
            bool known = MagicSpellKnowledge.Knows(player, spell);
            float mana = plugin.CastCtrl.Mana.CurrentMana;
            bool onCooldown = plugin.CastCtrl.State.IsOnCooldown(actionId, out float elapsed, out float cooldown);

            // Both schools must meet the one required rank. For example, with a required rank of
            // 3, a primary rank of 4 and a secondary rank of 2, the spell is not available.
            bool rankMet = primaryRank >= (int)spell.RequiredRank
                           && (!spell.SecondarySchool.HasValue || secondaryRank >= (int)spell.RequiredRank);

            // A running utility session stays available without mana, so it can be stopped.
            bool renewable = UtilitySpellSession.Has(player, actionId);
            // Every condition must hold. A known, focused, ranked spell with 20 mana against a
            // cost of 30 is unavailable unless its utility session is already running.
            bool available = hasExecutor && hasFocus && known && rankMet
                             && (mana >= CastFocus.ManaCost(player, spell) || renewable)
                             && !onCooldown;
            // The success flag is ignored and the phase and charge outputs are used as given, so
            // progress is reported even for unavailable spells.
            plugin.CastCtrl.TryGetCastProgress(actionId, out ActionCastPhase phase, out float charge);
            // The elapsed and cooldown values come from the cooldown query above and are passed as
            // they came out of it.
            state = new ActionSlotState(-1, actionId, available, elapsed, cooldown, 1, 1, phase, charge);
            return true;
        }

        public ActionInvocationResult Invoke(ActionInvocation invocation)
        {
            // A missing invocation or id, and below a missing plugin, player or a dead player,
            // passes through rather than failing.
            if (invocation == null || string.IsNullOrEmpty(invocation.ActionId))
            {
                return ActionInvocationResult.PassThrough();
            }

            string actionId = invocation.ActionId;
            MTMagicPlugin plugin = MTMagicPlugin.Current;
            Player player = Player.m_localPlayer;
            if (plugin == null || player == null || player.IsDead())
            {
                return ActionInvocationResult.PassThrough();
            }

            // One tap on an active flight lands it.
            if (actionId == "levitar" && WorldParityMovement.InFlight(player))
            {
                // The wheel re-selects the spell so that the aim confirmation lands the flight; a
                // key lands it at once.
                if (invocation.Source == ActionInvocationSource.Wheel)
                {
                    // From the wheel the spell is selected again, so the
                    // confirming click lands the flight.
                    MagicSpellDefinition flown;
                    // The lookup result is ignored; levitation is expected to resolve here because
                    // the same id was checked above.
                    MagicSpellCatalog.TryGet(actionId, out flown);
                    plugin.CastCtrl.SelectFromWheel(flown);
                }
                else
                {
                    WorldParityMovement.StopFlight(player);
                }

                return ActionInvocationResult.Succeeded();
            }

            // A key tap stops a running utility session of this spell.
            if (invocation.Source != ActionInvocationSource.Wheel
                && UtilitySpellSession.TryStop(player, actionId))
            {
                return ActionInvocationResult.Succeeded();
            }

            // The focus check comes before the spell lookup, so even an unknown id produces the
            // need-focus message.
            if (!HasMagicFocus(player))
            {
                string message = Tr.Get("magic_error_need_focus");
                player.Message(MessageHud.MessageType.Center, message);
                return ActionInvocationResult.Failed("magic_error_need_focus");
            }

            bool found = MagicSpellCatalog.TryGet(actionId, out MagicSpellDefinition spell);
            bool isKnown = found && MagicSpellKnowledge.Knows(player, spell);
            // The aim indicator starts tracking the found spell before any knowledge or rank
            // check.
            if (found)
            {
                MagicAimIndicator.Track(spell);
            }

            // An unknown spell gets rank 0 for both schools.
            int primaryRank = found ? plugin.GetRank(player, spell.School) : 0;
            int secondaryRank = found && spell.SecondarySchool.HasValue
                ? plugin.GetRank(player, spell.SecondarySchool.Value)
                : primaryRank;

            // A wheel invocation is a selection (every spell is selectable);
            // the cast materializes once the player confirms an aim point.
            if (invocation.Source == ActionInvocationSource.Wheel)
            {
                if (!found)
                {
                    return ActionInvocationResult.Failed("magic_error_invalid_spell");
                }

                // The wheel path checks knowledge and rank through the learning rules, shows the
                // reason at the aim indicator, and never consults the cast mode.
                if (!MagicLearningRules.CanCast(isKnown, primaryRank, secondaryRank, spell, out string blocked))
                {
                    MagicAimIndicator.Failure(player, spell, blocked);
                    return ActionInvocationResult.Failed(blocked);
                }

                plugin.CastCtrl.SelectFromWheel(spell);
                return ActionInvocationResult.Succeeded();
            }

            // HUD keys: the spell's cast mode decides how the key activates it.
            MagicActivation activation = found
                ? MagicCastModeRules.Resolve(spell, ModeOf(spell))
                : MagicActivation.Instant;
            // Holding needs a number key to release; without one the cast is instant.
            if (activation == MagicActivation.Hold
                && (invocation.SlotIndex < 0 || invocation.SlotIndex > 8))
            {
                activation = MagicActivation.Instant;
            }

            // Slots 0 to 8 map to the number keys 1 to 9; for example, slot 2 gives Alpha3. Any
            // other slot gives no key.
            KeyCode key = invocation.SlotIndex >= 0 && invocation.SlotIndex <= 8
                ? (KeyCode)((int)KeyCode.Alpha1 + invocation.SlotIndex)
                : KeyCode.None;

            string failure;
            // With a cast under way the second-cast path goes first. Success ends here, a
            // non-empty failure ends with that failure, and an empty failure falls through to a
            // normal start.
            if (plugin.CastCtrl.IsActive)
            {
                // A cast under way gets the first say over a second spell.
                if (plugin.CastCtrl.TryCastSecond(player, actionId, primaryRank, secondaryRank, isKnown, key, out failure))
                {
                    return ActionInvocationResult.Succeeded();
                }

                if (!string.IsNullOrEmpty(failure))
                {
                    MagicAimIndicator.Failure(player, spell, failure);
                    return ActionInvocationResult.Failed(failure);
                }
            }

            bool started;
            if (activation == MagicActivation.Selected)
            {
                // The resting flag from the toggle is not used here.
                started = plugin.CastCtrl.ToggleSelected(player, actionId, primaryRank, secondaryRank, isKnown, out failure, out bool resting);
            }
            else if (activation == MagicActivation.Hold)
            {
                // The key is computed again from the slot; Hold survives to this point only for
                // slots 0 to 8, so the cast is always to a real number key.
                started = plugin.CastCtrl.TryBeginHold(player, actionId, primaryRank, secondaryRank, isKnown, (KeyCode)((int)KeyCode.Alpha1 + invocation.SlotIndex), out failure);
            }
            else
            {
                started = plugin.CastCtrl.TryStartCast(player, actionId, primaryRank, secondaryRank, isKnown, out failure);
            }

            if (started)
            {
                return ActionInvocationResult.Succeeded();
            }

            // A reported reason is shown at the aim indicator and returned as the failure key.
            if (!string.IsNullOrEmpty(failure))
            {
                MagicAimIndicator.Failure(player, spell, failure);
                return ActionInvocationResult.Failed(failure);
            }

            // When nothing started and no reason was given, a generic unavailable key is returned.
            return ActionInvocationResult.Failed("magic_unavailable");
        }

    }
}
