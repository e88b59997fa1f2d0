/*
 * Defines the data exchanged with action packs: action descriptors with loadout filtering,
 * invocation requests and results, loadout identities, per-slot runtime state, declared usage
 * costs, and a helper that picks cast-mode icon ids. A descriptor's identity and metadata are
 * fixed after construction; each With method instead builds a new descriptor through the private
 * constructor and CopyMeta. Usage is the exception: UpdateUsage replaces it in place, bumps
 * UsageRevision and raises UsageChanged. ActionSlotState is a value type whose modifier methods
 * return changed copies, and Empty hands out cached blank states for slots 0–15. CastModeIcons
 * picks an icon from a coordinator's selected cast mode, or else from the usage's cast kind and
 * the action id.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Actions
{
    /// <summary>A static action exposed by an action pack.</summary>
    public sealed class ActionDescriptor
    {
        /// <summary>
        /// Deduplicated loadouts this action belongs to. An empty array means the action is not
        /// restricted to any loadout.
        /// </summary>
        private readonly string[] _loadoutIds;
        /// <summary>
        /// First entry of the loadout list, or an empty string when the list is empty.
        /// </summary>
        public string LoadoutId { get; }

        /// <summary>
        /// Only the action id is validated; a null or whitespace id throws. The other strings are
        /// coerced from null to empty, and at most one loadout can be given here.
        /// </summary>
        public ActionDescriptor(
            string actionId,
            string displayNameKey,
            string descriptionKey,
            string iconAssetId,
            string loadoutId = null)
        {
            if (string.IsNullOrWhiteSpace(actionId))
                throw new ArgumentException("Action ID must not be empty.", "actionId");
            ActionId = actionId;
            DisplayNameKey = displayNameKey ?? string.Empty;
            DescriptionKey = descriptionKey ?? string.Empty;
            IconAssetId = iconAssetId ?? string.Empty;
            LoadoutId = loadoutId ?? string.Empty;
            // For example, loadoutId "ranger" gives the list ["ranger"], while null or "" gives an
            // empty list, which SupportsLoadout treats as usable everywhere.
            _loadoutIds = string.IsNullOrEmpty(LoadoutId)
                ? Array.Empty<string>() : new[] { LoadoutId };
        }

        /// <summary>
        /// Chains to the public constructor with a null loadout so the id check and string coercion
        /// still run, then replaces the empty list with the given one.
        /// </summary>
        private ActionDescriptor(
            string actionId,
            string displayNameKey,
            string descriptionKey,
            string iconAssetId,
            string[] loadoutIds)
            : this(actionId, displayNameKey, descriptionKey, iconAssetId, (string)null)
        {
            // A null or empty array leaves the empty list set by the chained constructor, so the
            // descriptor stays unrestricted.
            if (loadoutIds == null || loadoutIds.Length == 0) return;
            var distinct = new List<string>(loadoutIds.Length);
            for (int i = 0; i < loadoutIds.Length; i++)
            {
                string loadout = loadoutIds[i];
                // Blank entries are dropped and repeats are removed using ordinal, case-sensitive
                // comparison, keeping first-seen order. For example, ["a", " ", "a", "b"] becomes
                // ["a", "b"] with LoadoutId "a". Entries that differ only in case are both kept.
                if (!string.IsNullOrWhiteSpace(loadout) && !Contains(distinct, loadout))
                    distinct.Add(loadout);
            }
            _loadoutIds = distinct.ToArray();
            // If every entry was blank, the list is empty, so the descriptor again matches any
            // loadout.
            LoadoutId = _loadoutIds.Length == 0 ? string.Empty : _loadoutIds[0];
        }

        /// <summary>Creates a descriptor assigned to every listed loadout.</summary>
        public static ActionDescriptor ForLoadouts(
            string actionId,
            string displayNameKey,
            string descriptionKey,
            string iconAssetId,
            string[] loadoutIds)
        {
            // This is the only public way to assign more than one loadout. The With methods also
            // use the private constructor, passing the current list through it again.
            return new ActionDescriptor(
                actionId, displayNameKey, descriptionKey, iconAssetId, loadoutIds);
        }

        /// <summary>
        /// Returns true when this descriptor is usable with a loadout.
        /// Loadout IDs are compared case-insensitively; "universal" always matches.
        /// </summary>
        public bool SupportsLoadout(string loadoutId)
        {
            // With no loadout list, any query matches, including a null or empty id.
            if (_loadoutIds.Length == 0) return true;
            for (int i = 0; i < _loadoutIds.Length; i++)
            {
                // A listed "universal" entry matches every query. For example, with ["ranger",
                // "universal"], SupportsLoadout("mage") returns true on the second entry.
                if (string.Equals(_loadoutIds[i], "universal",
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_loadoutIds[i], loadoutId,
                        StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // Reached only when no entry matched. A query for "universal" still matches a
            // descriptor that is restricted to other loadouts.
            return string.Equals(loadoutId, "universal",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a copy that keeps this action's metadata but resolves its
        /// name and description under the given prefix. Existing `$` keys are kept.
        /// </summary>
        public ActionDescriptor WithLocalizationPrefix(string prefix)
        {
            // Example: with prefix "pack." the key "fire" becomes "pack.fire", while "$fire" is
            // left as it is.
            string displayName = DisplayNameKey.StartsWith("$", StringComparison.Ordinal)
                ? DisplayNameKey : prefix + DisplayNameKey;
            // An empty description stays empty instead of becoming the bare prefix.
            string description = string.IsNullOrEmpty(DescriptionKey)
                || DescriptionKey.StartsWith("$", StringComparison.Ordinal)
                ? DescriptionKey : prefix + DescriptionKey;
            // The copy keeps the current Usage and the other metadata through CopyMeta. As a new
            // instance, it starts at UsageRevision 0 with no UsageChanged subscribers.
            return new ActionDescriptor(
                ActionId, displayName, description, IconAssetId, _loadoutIds).CopyMeta(this, Usage);
        }

        /// <summary>
        /// Starts as the shared ActionUsage.None instance, not null.
        /// </summary>
        public ActionUsage Usage { get; private set; } = ActionUsage.None;
        public bool ShowResourceMarker { get; private set; } = true;
        public string CategoryKey { get; private set; } = string.Empty;
        public string RankKey { get; private set; } = string.Empty;
        /// <summary>
        /// -1 means no rank. WithCategory forces this value whenever the rank key is empty.
        /// </summary>
        public int RankOrder { get; private set; } = -1;

        /// <summary>Returns a copy carrying learned-ability grouping metadata.</summary>
        public ActionDescriptor WithCategory(string categoryKey, string rankKey, int rankOrder)
        {
            var copy = new ActionDescriptor(ActionId, DisplayNameKey, DescriptionKey,
                IconAssetId, _loadoutIds).CopyMeta(this, Usage);
            copy.CategoryKey = categoryKey ?? string.Empty;
            copy.RankKey = rankKey ?? string.Empty;
            // Example: WithCategory("combat", "", 3) stores RankOrder -1, because a rank order
            // without a rank key is discarded.
            copy.RankOrder = string.IsNullOrEmpty(copy.RankKey) ? -1 : rankOrder;
            return copy;
        }

        /// <summary>Returns a copy with the resource marker shown or hidden.</summary>
        public ActionDescriptor WithResourceMarker(bool visible)
        {
            var copy = new ActionDescriptor(ActionId, DisplayNameKey, DescriptionKey,
                IconAssetId, _loadoutIds).CopyMeta(this, Usage);
            copy.ShowResourceMarker = visible;
            return copy;
        }

        public bool WheelSelectsOnly { get; private set; }
        /// <summary>
        /// Returns a copy whose WheelSelectsOnly flag is replaced; all other metadata and Usage are
        /// copied unchanged.
        /// </summary>
        public ActionDescriptor WithWheelSelection(bool selectsOnly)
        {
            var copy = new ActionDescriptor(ActionId, DisplayNameKey, DescriptionKey,
                IconAssetId, _loadoutIds).CopyMeta(this, Usage);
            copy.WheelSelectsOnly = selectsOnly;
            return copy;
        }
        /// <summary>
        /// A null usage is stored as ActionUsage.None, so Usage is never set to null through this
        /// path.
        /// </summary>
        public ActionDescriptor WithUsage(ActionUsage usage)
        {
            return new ActionDescriptor(ActionId, DisplayNameKey, DescriptionKey,
                IconAssetId, _loadoutIds).CopyMeta(this, usage ?? ActionUsage.None);
        }

        /// <summary>
        /// Replaces the usage in place. Listeners are notified only when a
        /// value actually changed.
        /// </summary>
        public bool UpdateUsage(ActionUsage usage)
        {
            // Null is normalised to None, so the comparison below and the stored value never
            // involve a null usage.
            usage = usage ?? ActionUsage.None;
            ActionUsage old = Usage;
            // Compares field by field rather than by reference, so a new ActionUsage with
            // identical values counts as unchanged. Floats are compared with exact equality.
            if (old.CastKind == usage.CastKind
                && old.ResourceIconId == usage.ResourceIconId
                && old.ResourceCost == usage.ResourceCost
                && old.CooldownSeconds == usage.CooldownSeconds
                && old.CastSeconds == usage.CastSeconds
                && old.DurationSeconds == usage.DurationSeconds
                && old.PreparationSeconds == usage.PreparationSeconds
                && old.Attacks == usage.Attacks
                && old.Blocks == usage.Blocks
                && old.TickIntervalSeconds == usage.TickIntervalSeconds)
                return false;
            // The revision is incremented before listeners run, so a handler reading UsageRevision
            // sees the new value.
            Usage = usage;
            UsageRevision++;
            // Handlers run synchronously inside this call, and an exception thrown by a handler
            // reaches the caller after the new usage and revision are already stored.
            if (UsageChanged != null) UsageChanged(this);
            return true;
        }

        /// <summary>
        /// Counts only the successful UpdateUsage calls on this instance; copies made by the With
        /// methods restart at zero.
        /// </summary>
        public int UsageRevision { get; private set; }
        public event Action<ActionDescriptor> UsageChanged;
        public string ActionId { get; }
        public string DisplayNameKey { get; }
        public string DescriptionKey { get; }
        public string IconAssetId { get; }

        /// <summary>
        /// Copies presentation and grouping flags from the source, but takes usage as a separate
        /// argument so WithUsage can replace it. Returns this so callers can chain it onto the
        /// constructor.
        /// </summary>
        private ActionDescriptor CopyMeta(ActionDescriptor source, ActionUsage usage)
        {
            WheelSelectsOnly = source.WheelSelectsOnly;
            Usage = usage;
            ShowResourceMarker = source.ShowResourceMarker;
            CategoryKey = source.CategoryKey;
            RankKey = source.RankKey;
            RankOrder = source.RankOrder;
            return this;
        }

        /// <summary>
        /// Uses ordinal, case-sensitive matching, unlike the case-insensitive comparison in
        /// SupportsLoadout.
        /// </summary>
        private static bool Contains(List<string> values, string candidate)
        {
            for (int i = 0; i < values.Count; i++)
                if (string.Equals(values[i], candidate, StringComparison.Ordinal))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// A player activation of an action owned by an action pack.
    /// </summary>
    public sealed class ActionInvocation
    {
        /// <summary>
        /// The four-argument constructor always sets this to Hotbar.
        /// </summary>
        public ActionInvocationSource Source { get; }

        /// <summary>Hotbar activation form.</summary>
        public ActionInvocation(string actionId, int slotIndex, long playerId, bool altHeld)
            : this(actionId, slotIndex, playerId, altHeld, ActionInvocationSource.Hotbar)
        {
        }

        /// <summary>
        /// Form for activations from a given source.
        /// </summary>
        public ActionInvocation(
            string actionId,
            int slotIndex,
            long playerId,
            bool altHeld,
            ActionInvocationSource source)
        {
            // None of the arguments is validated; a null action id or a slot outside 0–15 is
            // stored as given.
            Source = source;
            ActionId = actionId;
            SlotIndex = slotIndex;
            PlayerId = playerId;
            AltHeld = altHeld;
        }

        /// <summary>The stable action ID exposed by the pack.</summary>
        public string ActionId { get; }

        /// <summary>The primary TAB slot, 0–15.</summary>
        public int SlotIndex { get; }

        /// <summary>The Valheim player performing the activation.</summary>
        public long PlayerId { get; }

        /// <summary>True when Alt was held.</summary>
        public bool AltHeld { get; }
    }

    /// <summary>
    /// Result of trying an action invocation.
    /// </summary>
    public struct ActionInvocationResult
    {
        /// <summary>
        /// Handled false means the pack did not claim the invocation. A default-initialised result
        /// equals PassThrough(): not handled, not successful, no reason.
        /// </summary>
        public bool Handled { get; }
        public bool Success { get; }
        public string ReasonKey { get; }

        public ActionInvocationResult(bool handled, bool success, string reasonKey)
        {
            Handled = handled;
            Success = success;
            ReasonKey = reasonKey;
        }

        public static ActionInvocationResult PassThrough()
        {
            return new ActionInvocationResult(false, false, null);
        }

        public static ActionInvocationResult Succeeded()
        {
            return new ActionInvocationResult(true, true, null);
        }

        /// <summary>
        /// Marks the invocation as claimed but unsuccessful. The reason key is stored as given,
        /// including null.
        /// </summary>
        public static ActionInvocationResult Failed(string reasonKey)
        {
            return new ActionInvocationResult(true, false, reasonKey);
        }
    }

    /// <summary>A player's progression identity that can own an action loadout.</summary>
    public sealed class ActionLoadoutDescriptor
    {
        /// <summary>
        /// Rejects a null or whitespace loadout id; a null display key becomes an empty string.
        /// </summary>
        public ActionLoadoutDescriptor(string loadoutId, string displayNameKey)
        {
            if (string.IsNullOrWhiteSpace(loadoutId))
                throw new ArgumentException("Loadout ID must not be empty.", "loadoutId");
            LoadoutId = loadoutId;
            DisplayNameKey = displayNameKey ?? string.Empty;
        }

        public string LoadoutId { get; }
        public string DisplayNameKey { get; }
    }

    /// <summary>
    /// Runtime state for one action in one primary TAB cell.
    /// </summary>
    public struct ActionSlotState
    {
        public int SlotIndex { get; }
        public string ActionId { get; }
        public bool IsAvailable { get; }
        public float CooldownRemaining { get; }
        public float CooldownTotal { get; }
        public int CurrentCharges { get; }
        public int MaxCharges { get; }
        public bool IsCasting { get; }
        public float CastProgress { get; }
        public ActionCastPhase CastPhase { get; }
        /// <summary>
        /// Set only on struct copies made by AsEquipped; the constructors start it at false.
        /// </summary>
        public bool IsEquipped { get; private set; }

        /// <summary>
        /// Returns a copy with the equipped flag set.
        /// </summary>
        public ActionSlotState AsEquipped(bool equipped)
        {
            // Assigning this to a local copies the struct, so the original value is left
            // unchanged.
            var copy = this;
            copy.IsEquipped = equipped;
            return copy;
        }

        /// <summary>
        /// Presentation overrides for the slot.
        /// </summary>
        public string DisplayNameOverride { get; private set; }
        public string IconAssetOverride { get; private set; }
        public ActionSlotState WithPresentation(string displayNameKey, string iconAssetId)
        {
            // Passing null clears an override, since null is the value the constructor uses for
            // "no override".
            var copy = this;
            copy.DisplayNameOverride = displayNameKey;
            copy.IconAssetOverride = iconAssetId;
            return copy;
        }

        /// <summary>
        /// A null, empty or whitespace action id marks the slot as having no action.
        /// </summary>
        public bool IsEmpty { get { return string.IsNullOrWhiteSpace(ActionId); } }

        /// <summary>
        /// Builds a slot that is not casting: phase None and progress 0.
        /// </summary>
        public ActionSlotState(
            int slotIndex,
            string actionId,
            bool isAvailable,
            float cooldownRemaining,
            float cooldownTotal,
            int currentCharges,
            int maxCharges)
            : this(slotIndex, actionId, isAvailable, cooldownRemaining,
                cooldownTotal, currentCharges, maxCharges,
                ActionCastPhase.None, 0f)
        {
        }

        public ActionSlotState(
            int slotIndex,
            string actionId,
            bool isAvailable,
            float cooldownRemaining,
            float cooldownTotal,
            int currentCharges,
            int maxCharges,
            ActionCastPhase castPhase,
            float castProgress)
        {
            DisplayNameOverride = null;
            IconAssetOverride = null;
            SlotIndex = slotIndex;
            IsEquipped = false;
            ActionId = actionId;
            IsAvailable = isAvailable;
            CooldownRemaining = cooldownRemaining;
            CooldownTotal = cooldownTotal;
            CurrentCharges = currentCharges;
            MaxCharges = maxCharges;
            CastPhase = castPhase;
            // IsCasting is derived from the phase and is not passed separately, so any phase other
            // than None counts as casting.
            IsCasting = castPhase != ActionCastPhase.None;
            // Progress is clamped to the 0–1 range. For example, 1.4 becomes 1 and -0.2 becomes 0.
            CastProgress = castProgress < 0f ? 0f : (castProgress > 1f ? 1f : castProgress);
        }

        /// <summary>Cached empty slots so the per-frame loadout query never allocates.</summary>
        private static readonly ActionSlotState[] s_emptySlots = InitEmpty();

        /// <summary>
        /// Builds one blank state for each index 0–15, each holding its own SlotIndex, no action,
        /// and nothing available.
        /// </summary>
        private static ActionSlotState[] InitEmpty()
        {
            var slots = new ActionSlotState[16];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = new ActionSlotState(i, null, false, 0f, 0f, 0, 0);
            return slots;
        }

        /// <summary>Allocation-free empty state for a supported TAB slot index.</summary>
        public static ActionSlotState Empty(int slotIndex)
        {
            // Example: Empty(3) returns the cached state with SlotIndex 3. Because it is a struct,
            // callers receive a copy and cannot change the cache.
            if (slotIndex >= 0 && slotIndex < s_emptySlots.Length)
                return s_emptySlots[slotIndex];
            // An index outside 0–15 gets a freshly built blank state that carries that index.
            return new ActionSlotState(slotIndex, null, false, 0f, 0f, 0, 0);
        }
    }

    /// <summary>
    /// Declared resource and time cost of an action. None means unspecified.
    /// </summary>
    public sealed class ActionUsage
    {
        public ActionCastKind CastKind { get; }
        public string ResourceIconId { get; }
        public float ResourceCost { get; }
        public float CooldownSeconds { get; }
        public float CastSeconds { get; }
        public float DurationSeconds { get; }
        public float PreparationSeconds { get; }
        /// <summary>Attack budget. 0 = not declared.</summary>
        public int Attacks { get; }
        /// <summary>Block budget. 0 = not declared.</summary>
        public int Blocks { get; }
        /// <summary>Resource tick interval; 0 = not declared.</summary>
        public float TickIntervalSeconds { get; }

        /// <summary>
        /// Each shorter constructor passes 0 for the next omitted argument until the full
        /// ten-argument constructor runs, so leaving out a value means "not declared".
        /// </summary>
        public ActionUsage(
            ActionCastKind castKind,
            string resourceIconId,
            float resourceCost,
            float cooldownSeconds,
            float castSeconds = 0f,
            float durationSeconds = 0f)
            : this(castKind, resourceIconId, resourceCost, cooldownSeconds,
                castSeconds, durationSeconds, 0f)
        {
        }

        public ActionUsage(
            ActionCastKind castKind, string resourceIconId, float resourceCost,
            float cooldownSeconds, float castSeconds, float durationSeconds,
            float preparationSeconds)
            : this(castKind, resourceIconId, resourceCost, cooldownSeconds,
                castSeconds, durationSeconds, preparationSeconds, 0) { }

        public ActionUsage(
            ActionCastKind castKind, string resourceIconId, float resourceCost,
            float cooldownSeconds, float castSeconds, float durationSeconds,
            float preparationSeconds, int attacks)
            : this(castKind, resourceIconId, resourceCost, cooldownSeconds,
                castSeconds, durationSeconds, preparationSeconds, attacks, 0) { }

        public ActionUsage(
            ActionCastKind castKind, string resourceIconId, float resourceCost,
            float cooldownSeconds, float castSeconds, float durationSeconds,
            float preparationSeconds, int attacks, int blocks)
            : this(castKind, resourceIconId, resourceCost, cooldownSeconds,
                castSeconds, durationSeconds, preparationSeconds, attacks, blocks, 0f) { }

        public ActionUsage(
            ActionCastKind castKind, string resourceIconId, float resourceCost,
            float cooldownSeconds, float castSeconds, float durationSeconds,
            float preparationSeconds, int attacks, int blocks, float tickIntervalSeconds)
        {
            // Non-positive, infinite and NaN intervals all become 0, because NaN > 0 is false.
            TickIntervalSeconds = tickIntervalSeconds > 0f && !float.IsInfinity(tickIntervalSeconds)
                ? tickIntervalSeconds : 0f;
            // Negative budgets, costs and times are clamped to 0.
            Blocks = blocks < 0 ? 0 : blocks;
            Attacks = attacks < 0 ? 0 : attacks;
            PreparationSeconds = preparationSeconds < 0f ? 0f : preparationSeconds;
            CastKind = castKind;
            ResourceIconId = resourceIconId ?? string.Empty;
            ResourceCost = resourceCost < 0f ? 0f : resourceCost;
            CooldownSeconds = cooldownSeconds < 0f ? 0f : cooldownSeconds;
            CastSeconds = castSeconds < 0f ? 0f : castSeconds;
            DurationSeconds = durationSeconds < 0f ? 0f : durationSeconds;
        }

        /// <summary>
        /// Only cast kind, cost and cooldown are checked. A usage with an Unspecified kind, no cost
        /// and no cooldown counts as empty even if it declares a cast time or duration.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return CastKind == ActionCastKind.Unspecified
                    && ResourceCost <= 0f
                    && CooldownSeconds <= 0f;
            }
        }

        /// <summary>
        /// Shared instance used wherever a null usage is normalised; its IsEmpty is true.
        /// </summary>
        public static readonly ActionUsage None = new ActionUsage(
            ActionCastKind.Unspecified, null, 0f, 0f, 0f, 0f);
    }

    /// <summary>
    /// Shared cast-mode icon ids.
    /// </summary>
    public static class CastModeIcons
    {
        public const string Instant = "modo_instante";
        public const string Hold = "modo_mantener";
        public const string Click = "modo_clic";
        public const string Posture = "modo_postura";
        public const string Strike = "modo_golpe";
        public const string Arrow = "modo_flecha";
        public const string Touki = "modo_toki";
        public const string ToukiMana = "modo_toki_mana";

        /// <summary>
        /// A null descriptor maps to Instant. A null Usage is treated as the Instant cast kind,
        /// which then falls through to the name checks in the string overload.
        /// </summary>
        public static string GetModeIconId(ActionDescriptor descriptor)
        {
            if (descriptor == null) return Instant;
            return GetModeIconId(descriptor.ActionId,
                descriptor.Usage != null ? descriptor.Usage.CastKind : ActionCastKind.Instant);
        }

        /// <summary>
        /// Prefers the cast mode the coordinator reports as selected for this action, and otherwise
        /// falls back to the descriptor-based overload.
        /// </summary>
        public static string GetModeIconId(IActionPackCoordinator packs,
            ActionDescriptor descriptor)
        {
            if (packs != null && descriptor != null)
            {
                // Options are scanned in index order. The first one that is retrieved, selected
                // and has a non-empty icon id wins.
                int count = packs.GetCastModeCount(descriptor.ActionId);
                for (int i = 0; i < count; i++)
                {
                    string displayNameKey;
                    string iconAssetId;
                    bool selected;
                    if (packs.TryGetCastModeOption(descriptor.ActionId, i,
                            out displayNameKey, out iconAssetId, out selected)
                        && selected && !string.IsNullOrEmpty(iconAssetId))
                        return iconAssetId;
                }
            }
            // Also reached when packs or descriptor is null, or when no selected option has an
            // icon.
            return GetModeIconId(descriptor);
        }

        public static string GetModeIconId(string actionId, ActionCastKind castKind)
        {
            // Checks run in a fixed order, and the first match wins. An empty id returns Instant
            // even for a Posture or Channeled kind.
            if (string.IsNullOrEmpty(actionId)) return Instant;
            if (castKind == ActionCastKind.Posture) return Posture;
            // Channeled and Sustained kinds get the Hold icon before any id substring is examined.
            if (castKind == ActionCastKind.Channeled
                || castKind == ActionCastKind.Sustained) return Hold;
            // This check comes before the arrow group, so an id such as "eagle_shot" gets Instant
            // rather than Arrow.
            if (actionId.IndexOf("eagle", StringComparison.OrdinalIgnoreCase) >= 0)
                return Instant;
            // The arrow substrings are tested before the strike substrings, so "bow_strike" maps
            // to Arrow.
            if (actionId.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("flecha", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("shot", StringComparison.OrdinalIgnoreCase) >= 0)
                return Arrow;
            if (actionId.IndexOf("strike", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("slash", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("tajo", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("corte", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("golpe", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("thrust", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0
                || actionId.IndexOf("blade", StringComparison.OrdinalIgnoreCase) >= 0)
                return Strike;
            return Instant;
        }

        /// <summary>
        /// True when the id starts with "touki_" (case-insensitive) or the usage's resource icon id
        /// is "touki". Only a null descriptor returns false without checking.
        /// </summary>
        public static bool RequiresTouki(ActionDescriptor descriptor)
        {
            if (descriptor == null) return false;
            // ActionId cannot be null here, because the constructor rejects blank ids.
            if (descriptor.ActionId.StartsWith("touki_", StringComparison.OrdinalIgnoreCase))
                return true;
            return descriptor.Usage != null
                && string.Equals(descriptor.Usage.ResourceIconId, "touki",
                    StringComparison.OrdinalIgnoreCase);
        }
    }
}
