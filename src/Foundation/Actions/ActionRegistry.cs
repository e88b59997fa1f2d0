/*
 * Routes hotbar action slots to registered action providers and keeps, for each loadout, a grid of
 * up to ten packs of eight slot assignments. That grid is written through to a string dictionary
 * supplied by the host. Providers live in a list sorted by priority and then by registration
 * order. Most queries walk that list, so the first active provider that answers has the final say,
 * and provider exceptions go to the optional report callback instead of being thrown. The slot,
 * pack, loadout and descriptor entry points call EnsurePlayerLoaded first, which rebuilds the
 * in-memory packs whenever the supplied dictionary instance changes. Loadout and descriptor lists
 * are cached until a registration is added or released, or the registry is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Public.Actions;
using System.Linq;

namespace PRIRONOR.Foundation.Actions
{
    public sealed class ActionRegistry : IActionRegistry, IActionPackCoordinator, IDisposable
    {
        /// <summary>
        /// Fixed upper bound of packs per loadout. A loadout's stored Count ranges from 1 to this
        /// value, and the Assignments grid is always allocated at this full size.
        /// </summary>
        public const int PackCount = 10;
        /// <summary>
        /// Slots in each pack. Slot indices outside 0 to 7 are ignored by setters and give empty or
        /// null results from getters.
        /// </summary>
        public const int SlotsPerPack = 8;

        /// <summary>
        /// Every persisted key starts with this prefix, followed by the loadout id and a suffix:
        /// .Active for the active pack index, .Count for the pack count, or .P{pack}.S{slot} for
        /// one assignment, as in prefix + universal.P2.S5. Keys without the prefix are left
        /// untouched when loading.
        /// </summary>
        private const string PersistencePrefix = "PRIRONOR.Foundation.Actions.v2.";

        /// <summary>
        /// Active registrations, kept sorted by SortRegistrations so that the lowest Priority value
        /// is consulted first and ties go to the earlier registration.
        /// </summary>
        private readonly List<Registration> _registrations = new List<Registration>();
        /// <summary>
        /// Per-loadout descriptor lists built by GetAllDescriptors, keyed by normalized loadout id
        /// and cleared by InvalidateSnapshots.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<ActionDescriptor>> _descriptorSnapshots =
            new Dictionary<string, IReadOnlyList<ActionDescriptor>>(StringComparer.Ordinal);
        /// <summary>
        /// In-memory pack state per normalized loadout id. Entries are created lazily by GetPacks
        /// and discarded whenever EnsurePlayerLoaded sees a different or missing data dictionary.
        /// </summary>
        private readonly Dictionary<string, LoadoutPacks> _packs = new Dictionary<string, LoadoutPacks>(StringComparer.Ordinal);
        /// <summary>
        /// Optional sink for exceptions thrown by providers; when it is null, those exceptions are
        /// swallowed.
        /// </summary>
        private readonly Action<Exception> _report;
        /// <summary>
        /// Optional source of the per-player string dictionary. It is invoked on every
        /// EnsurePlayerLoaded call, and returning a different instance triggers a full reload of
        /// the packs.
        /// </summary>
        private readonly Func<IDictionary<string, string>> _customDataProvider;
        private bool _disposed;
        /// <summary>
        /// Incremented before each registration, so the first provider gets sequence 1. It is used
        /// only as the tie-breaker when priorities are equal.
        /// </summary>
        private long _nextSequence;
        /// <summary>
        /// The dictionary the packs were last loaded from. It is kept by reference both to detect a
        /// change and as the write target for every Save and Remove helper.
        /// </summary>
        private IDictionary<string, string> _loadedData;
        /// <summary>
        /// Cached result of GetLoadouts; null means the list must be rebuilt.
        /// </summary>
        private IReadOnlyList<ActionLoadoutDescriptor> _loadoutSnapshot;

        /// <summary>
        /// Pack management is exposed through this same instance under the coordinator interface.
        /// </summary>
        public IActionPackCoordinator Packs => this;
        /// <summary>
        /// Resolved on every read by asking providers in priority order, falling back to universal.
        /// </summary>
        public string ActiveLoadoutId { get { EnsurePlayerLoaded(); return ResolveActiveLoadoutId(); } }
        /// <summary>
        /// Reads and writes the active pack of whichever loadout is active at the moment of the
        /// call; the setter clamps through SetActivePackIndex.
        /// </summary>
        public int ActivePackIndex
        {
            get
            {
                EnsurePlayerLoaded();
                return GetPacks(ResolveActiveLoadoutId()).ActivePackIndex;
            }
            set
            {
                EnsurePlayerLoaded();
                SetActivePackIndex(ResolveActiveLoadoutId(), value);
            }
        }

        public int GetActivePackIndex(string loadoutId)
        {
            EnsurePlayerLoaded();
            return GetPacks(loadoutId).ActivePackIndex;
        }

        public void SetActivePackIndex(string loadoutId, int packIndex)
        {
            EnsurePlayerLoaded();
            LoadoutPacks packs = GetPacks(loadoutId);
            // Clamps into the loadout's current pack range, and the clamped value is what gets
            // persisted. With three packs, a request of 7 becomes max(0, min(2, 7)) = 2, and a
            // request of -1 becomes 0.
            packs.ActivePackIndex = Math.Max(0, Math.Min(CountOf(packs) - 1, packIndex));
            SaveActivePack(loadoutId, packs.ActivePackIndex);
        }

        public int GetPackCount(string loadoutId)
        {
            EnsurePlayerLoaded();
            // Goes through CountOf, so a loadout with no stored count reports an inferred value
            // between 1 and PackCount.
            return CountOf(GetPacks(loadoutId));
        }

        public bool AddPack(string loadoutId)
        {
            EnsurePlayerLoaded();
            // Normalized here because SaveSlot and SaveCount build keys from the id exactly as
            // given.
            string loadout = NormalizeLoadoutId(loadoutId);
            LoadoutPacks packs = GetPacks(loadout);
            int count = CountOf(packs);
            // At the PackCount limit nothing is changed or saved.
            if (count >= PackCount)
            {
                return false;
            }

            // Packs are grown one at a time, but a stored count must mean every lower pack
            // exists, even empty, or a cleared page above it would be lost on the next load.
            packs.Count = count + 1;
            // The new pack sits at index count. Its slots get the empty string, the explicitly
            // cleared marker, rather than being left null.
            for (int slot = 0; slot < SlotsPerPack; slot++)
            {
                packs.Assignments[count, slot] = string.Empty;
                SaveSlot(loadout, count, slot, string.Empty);
            }

            // Without the stored count, CountOf would rebuild the count only from non-empty
            // assignments, and a freshly added all-empty pack would not be counted after a reload.
            SaveCount(loadout, packs.Count);
            return true;
        }

        public bool RemovePack(string loadoutId, int packIndex)
        {
            EnsurePlayerLoaded();
            string loadout = NormalizeLoadoutId(loadoutId);
            LoadoutPacks packs = GetPacks(loadout);
            int count = CountOf(packs);
            // A loadout always keeps at least one pack. Removing the only pack, or passing an
            // out-of-range index, returns false without changes.
            if (count <= 1 || packIndex < 0 || packIndex >= count)
            {
                return false;
            }

            // Later packs close the gap instead of leaving an empty page in the middle of
            // the arrangement. Every touched slot is saved so the stored grid stays complete.
            for (int pack = packIndex; pack < count - 1; pack++)
            {
                for (int slot = 0; slot < SlotsPerPack; slot++)
                {
                    packs.Assignments[pack, slot] = packs.Assignments[pack + 1, slot];
                    SaveSlot(loadout, pack, slot, packs.Assignments[pack, slot]);
                }
            }

            for (int slot = 0; slot < SlotsPerPack; slot++)
            {
                // The vacated last pack goes back to null and its keys are deleted rather than
                // blanked, so a reload sees no assignments beyond the new count.
                packs.Assignments[count - 1, slot] = null;
                RemoveSlot(loadout, count - 1, slot);
            }

            packs.Count = count - 1;
            // Keeps the active index on the same page where possible. With four packs and pack 1
            // removed, active 3 becomes 2, and active 1 stays 1 but now shows the page that was
            // pack 2. Removing pack 3 while it is active gives min(3, 2) = 2.
            int active = packs.ActivePackIndex;
            packs.ActivePackIndex = active > packIndex
                ? active - 1
                : Math.Min(active, packs.Count - 1);
            SaveCount(loadout, packs.Count);
            SaveActivePack(loadout, packs.ActivePackIndex);
            return true;
        }

        /// <summary>
        /// Returns the pack count, treating a Count of 0 as never stored.
        /// </summary>
        private static int CountOf(LoadoutPacks packs)
        {
            if (packs.Count > 0)
            {
                return packs.Count;
            }

            // Older worlds stored no count at all. Infer it from whatever the active index
            // or any existing assignment implies, so those packs are not silently unmade.
            int inferred = packs.ActivePackIndex + 1;
            // Pack 0 is not scanned because the active index already implies at least one pack.
            // With Count 0, active index 0 and a non-empty assignment in pack 3, inferred becomes
            // 4. Empty-string slots are ignored, so cleared pages above the last used one are not
            // counted.
            for (int pack = 1; pack < PackCount; pack++)
            {
                for (int slot = 0; slot < SlotsPerPack; slot++)
                {
                    if (!string.IsNullOrEmpty(packs.Assignments[pack, slot]))
                    {
                        inferred = Math.Max(inferred, pack + 1);
                        break;
                    }
                }
            }

            // Clamped to 1 through PackCount. The value is computed on each call and never written
            // back into Count.
            return Math.Max(1, Math.Min(PackCount, inferred));
        }

        /// <summary>
        /// Both arguments are optional. Without a data provider nothing is persisted and pack state
        /// lives only in memory; without a report callback, provider exceptions are swallowed.
        /// </summary>
        public ActionRegistry(
            Action<Exception> report = null,
            Func<IDictionary<string, string>> customDataProvider = null)
        {
            _report = report;
            _customDataProvider = customDataProvider;
        }

        /// <summary>
        /// Registers a provider and returns a handle whose Dispose releases it. Null providers,
        /// blank ids and ids already held by a registration in the list (compared ordinally) throw,
        /// and a disposed registry throws ObjectDisposedException. Released providers are removed
        /// from the list, so their id can be registered again.
        /// </summary>
        public IActionRegistration Register(IActionProvider provider)
        {
            ThrowIfDisposed();
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            if (string.IsNullOrWhiteSpace(provider.ProviderId))
            {
                throw new ArgumentException("A provider id is required.", nameof(provider));
            }

            for (int i = 0; i < _registrations.Count; i++)
            {
                if (string.Equals(_registrations[i].ProviderId, provider.ProviderId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("A provider with the same id is already registered.");
                }
            }

            Registration registration = new Registration(this, provider, ++_nextSequence);
            _registrations.Add(registration);
            // Adding and then sorting places the new provider by Priority, and its fresh sequence
            // number puts it after existing providers of equal priority.
            SortRegistrations();
            // Cached loadout and descriptor lists would lack this provider's entries, so they are
            // dropped.
            InvalidateSnapshots();
            return registration;
        }

        /// <summary>
        /// These overloads resolve the active loadout at call time and delegate to the
        /// loadout-specific versions.
        /// </summary>
        public string GetSlotAssignment(int packIndex, int slotIndex)
        {
            return GetSlotAssignment(ActiveLoadoutId, packIndex, slotIndex);
        }

        public void SetSlotAssignment(int packIndex, int slotIndex, string actionId)
        {
            SetSlotAssignment(ActiveLoadoutId, packIndex, slotIndex, actionId);
        }

        public void ClearSlot(int packIndex, int slotIndex)
        {
            ClearSlot(ActiveLoadoutId, packIndex, slotIndex);
        }

        public string GetSlotAssignment(string loadoutId, int packIndex, int slotIndex)
        {
            EnsurePlayerLoaded();
            // Out-of-range indices give null, the same value as an unassigned slot. An explicitly
            // cleared slot yields the empty string.
            return IsValidSlot(packIndex, slotIndex) ? GetPacks(loadoutId).Assignments[packIndex, slotIndex] : null;
        }

        public void SetSlotAssignment(string loadoutId, int packIndex, int slotIndex, string actionId)
        {
            EnsurePlayerLoaded();
            if (!IsValidSlot(packIndex, slotIndex))
            {
                return;
            }

            string normalizedId = NormalizeLoadoutId(loadoutId);
            // Null or whitespace ids are stored as the empty string. Clearing therefore leaves an
            // explicit empty marker that suppresses provider defaults on pack 0 rather than
            // restoring them.
            string normalizedAction = string.IsNullOrWhiteSpace(actionId) ? string.Empty : actionId;
            GetPacks(normalizedId).Assignments[packIndex, slotIndex] = normalizedAction;
            SaveSlot(normalizedId, packIndex, slotIndex, normalizedAction);
        }

        public void ClearSlot(string loadoutId, int packIndex, int slotIndex)
        {
            // Clearing writes the empty marker through SetSlotAssignment; it does not delete the
            // stored key.
            SetSlotAssignment(loadoutId, packIndex, slotIndex, null);
        }

        public IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts()
        {
            EnsurePlayerLoaded();
            if (_loadoutSnapshot != null)
            {
                return _loadoutSnapshot;
            }

            if (_disposed)
            {
                // After disposal the snapshot is null, so a new empty array is returned on each
                // call and nothing is cached.
                return Array.Empty<ActionLoadoutDescriptor>();
            }

            // universal is always first, so the list has at least one entry; IsUnarmed relies on a
            // count above one to know that a provider added another loadout.
            List<ActionLoadoutDescriptor> loadouts = new List<ActionLoadoutDescriptor>
            {
                new ActionLoadoutDescriptor("universal", "action_loadout_universal")
            };

            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive)
                {
                    continue;
                }

                try
                {
                    IReadOnlyList<ActionLoadoutDescriptor> providerLoadouts = registration.Provider.GetLoadouts();
                    if (providerLoadouts == null)
                    {
                        continue;
                    }

                    for (int providerIndex = 0; providerIndex < providerLoadouts.Count; providerIndex++)
                    {
                        ActionLoadoutDescriptor loadout = providerLoadouts[providerIndex];
                        // Duplicate ids are dropped, so the earliest provider in priority order
                        // defines each loadout id and no provider can replace universal.
                        if (loadout != null && !ContainsLoadout(loadouts, loadout.LoadoutId))
                        {
                            loadouts.Add(loadout);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If a provider throws partway through its list, the loadouts it yielded
                    // before the exception stay in the result.
                    _report?.Invoke(ex);
                }
            }

            // The cache holds what providers returned at this moment; later changes in their
            // output appear only after the next invalidation.
            _loadoutSnapshot = loadouts;
            return _loadoutSnapshot;
        }

        public IReadOnlyList<ActionDescriptor> GetAllDescriptors()
        {
            return GetAllDescriptors(ActiveLoadoutId);
        }

        public IReadOnlyList<ActionDescriptor> GetAllDescriptors(string loadoutId)
        {
            EnsurePlayerLoaded();
            string normalizedId = NormalizeLoadoutId(loadoutId);
            // The cache key is the normalized id, so null, blank and universal share one list.
            if (_descriptorSnapshots.TryGetValue(normalizedId, out IReadOnlyList<ActionDescriptor> snapshot))
            {
                return snapshot;
            }

            if (_disposed)
            {
                return Array.Empty<ActionDescriptor>();
            }

            List<ActionDescriptor> results = new List<ActionDescriptor>();
            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive)
                {
                    continue;
                }

                try
                {
                    IReadOnlyList<ActionDescriptor> descriptors = registration.Provider.GetDescriptors();
                    if (descriptors == null)
                    {
                        continue;
                    }

                    for (int descriptorIndex = 0; descriptorIndex < descriptors.Count; descriptorIndex++)
                    {
                        ActionDescriptor descriptor = descriptors[descriptorIndex];
                        // Descriptors from different providers are appended in priority order, and
                        // duplicate action ids are not removed.
                        if (descriptor != null && descriptor.SupportsLoadout(normalizedId))
                        {
                            results.Add(descriptor);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _report?.Invoke(ex);
                }
            }

            _descriptorSnapshots[normalizedId] = results;
            return results;
        }

        /// <summary>
        /// Searches live provider output on every call rather than the snapshots; the first active
        /// provider in priority order with an ordinally matching action id wins.
        /// </summary>
        public bool TryGetDescriptor(string actionId, out ActionDescriptor descriptor)
        {
            EnsurePlayerLoaded();
            descriptor = null;
            if (_disposed || string.IsNullOrEmpty(actionId))
            {
                return false;
            }

            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive)
                {
                    continue;
                }

                try
                {
                    IReadOnlyList<ActionDescriptor> descriptors = registration.Provider.GetDescriptors();
                    if (descriptors == null)
                    {
                        continue;
                    }

                    for (int descriptorIndex = 0; descriptorIndex < descriptors.Count; descriptorIndex++)
                    {
                        ActionDescriptor candidate = descriptors[descriptorIndex];
                        if (candidate != null && string.Equals(candidate.ActionId, actionId, StringComparison.Ordinal))
                        {
                            descriptor = candidate;
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _report?.Invoke(ex);
                }
            }

            return false;
        }

        /// <summary>
        /// The first active provider whose descriptors include the action decides alone. An owner
        /// without IActionKnowledge makes the action known, and an owner that throws makes it
        /// unknown without consulting later providers.
        /// </summary>
        public bool IsActionKnown(string actionId)
        {
            if (_disposed || string.IsNullOrEmpty(actionId))
            {
                return false;
            }

            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive)
                {
                    continue;
                }

                try
                {
                    if (!OwnsAction(registration.Provider, actionId))
                    {
                        continue;
                    }

                    return !(registration.Provider is IActionKnowledge knowledge) || knowledge.IsKnown(actionId);
                }
                catch (Exception ex)
                {
                    _report?.Invoke(ex);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the owning provider's requirement text. It returns null when the action has no
        /// owner, when the owner lacks IActionRequirements, or when the owner throws.
        /// </summary>
        public string GetActionRequirement(string actionId)
        {
            if (_disposed || string.IsNullOrEmpty(actionId))
            {
                return null;
            }

            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive)
                {
                    continue;
                }

                try
                {
                    if (!OwnsAction(registration.Provider, actionId))
                    {
                        continue;
                    }

                    return registration.Provider is IActionRequirements requirements
                        ? requirements.GetRequirementText(actionId)
                        : null;
                }
                catch (Exception ex)
                {
                    _report?.Invoke(ex);
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Providers that do not implement IActionKnowledge treat every action as known.
        /// </summary>
        private static bool KnownBy(IActionProvider provider, string actionId)
        {
            return !(provider is IActionKnowledge knowledge) || knowledge.IsKnown(actionId);
        }

        /// <summary>
        /// Delegates to the provider found by CastModesOf; a missing provider or an exception gives
        /// false.
        /// </summary>
        public bool TryGetCastMode(string actionId, out string label, out string description)
        {
            label = null;
            description = null;
            IActionCastModes provider = CastModesOf(actionId);
            if (provider == null)
            {
                return false;
            }

            try
            {
                return provider.TryGetCastMode(actionId, out label, out description);
            }
            catch (Exception ex)
            {
                _report?.Invoke(ex);
                return false;
            }
        }

        public bool CycleCastMode(string actionId)
        {
            IActionCastModes provider = CastModesOf(actionId);
            if (provider == null)
            {
                return false;
            }

            try
            {
                return provider.CycleCastMode(actionId);
            }
            catch (Exception ex)
            {
                _report?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// The indexed choice API needs IActionCastModeChoices on top of IActionCastModes, so an
        /// owner that only supports cycling reports 0 modes here.
        /// </summary>
        public int GetCastModeCount(string actionId)
        {
            IActionCastModeChoices provider = CastModesOf(actionId) as IActionCastModeChoices;
            if (provider == null)
            {
                return 0;
            }

            try
            {
                return provider.GetCastModeCount(actionId);
            }
            catch (Exception ex)
            {
                _report?.Invoke(ex);
                return 0;
            }
        }

        /// <summary>
        /// Index bounds are left to the provider; this method guards only against a missing
        /// provider and against exceptions.
        /// </summary>
        public bool TryGetCastModeOption(string actionId, int index, out string label, out string iconId, out bool active)
        {
            label = iconId = null;
            active = false;
            IActionCastModeChoices provider = CastModesOf(actionId) as IActionCastModeChoices;
            if (provider == null)
            {
                return false;
            }

            try
            {
                return provider.TryGetCastModeOption(actionId, index, out label, out iconId, out active);
            }
            catch (Exception ex)
            {
                _report?.Invoke(ex);
                return false;
            }
        }

        public bool SetCastMode(string actionId, int index)
        {
            IActionCastModeChoices provider = CastModesOf(actionId) as IActionCastModeChoices;
            if (provider == null)
            {
                return false;
            }

            try
            {
                return provider.SetCastMode(actionId, index);
            }
            catch (Exception ex)
            {
                _report?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the first non-empty selection among active providers that implement
        /// IActionSelection, in priority order; a throwing provider is reported and skipped.
        /// </summary>
        public string GetSelectedActionId()
        {
            if (_disposed)
            {
                return null;
            }

            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive || !(registration.Provider is IActionSelection selection))
                {
                    continue;
                }

                try
                {
                    string actionId = selection.SelectedActionId;
                    if (!string.IsNullOrEmpty(actionId))
                    {
                        return actionId;
                    }
                }
                catch (Exception ex)
                {
                    _report?.Invoke(ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Only providers implementing IActionCastModes are considered. If the first owner of an
        /// action lacks cast modes, a later provider that also lists the action can be returned.
        /// </summary>
        private IActionCastModes CastModesOf(string actionId)
        {
            if (_disposed || string.IsNullOrEmpty(actionId))
            {
                return null;
            }

            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive || !(registration.Provider is IActionCastModes modes))
                {
                    continue;
                }

                try
                {
                    if (OwnsAction(registration.Provider, actionId))
                    {
                        return modes;
                    }
                }
                catch (Exception ex)
                {
                    _report?.Invoke(ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Ownership means the provider's live descriptor list contains an ordinal id match, and a
        /// null list owns nothing. Exceptions from GetDescriptors reach the caller's try block.
        /// </summary>
        private static bool OwnsAction(IActionProvider provider, string actionId)
        {
            IReadOnlyList<ActionDescriptor> descriptors = provider.GetDescriptors();
            if (descriptors == null)
            {
                return false;
            }

            for (int index = 0; index < descriptors.Count; index++)
            {
                if (descriptors[index] != null && string.Equals(descriptors[index].ActionId, actionId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        public bool TryGetSlotState(int packIndex, int slotIndex, out ActionSlotState state)
        {
            return TryGetSlotState(ActiveLoadoutId, packIndex, slotIndex, out state);
        }

        /// <summary>
        /// Null and the empty string are handled differently here. The empty marker yields false,
        /// an action id is resolved through providers, and null falls back to provider default
        /// slots, but only on pack 0.
        /// </summary>
        public bool TryGetSlotState(string loadoutId, int packIndex, int slotIndex, out ActionSlotState state)
        {
            EnsurePlayerLoaded();
            // Every false return leaves this empty state in place.
            state = ActionSlotState.Empty(slotIndex);
            if (_disposed || slotIndex < 0 || slotIndex >= SlotsPerPack || packIndex < 0 || packIndex >= PackCount)
            {
                return false;
            }

            string explicitAssignment = GetPacks(loadoutId).Assignments[packIndex, slotIndex];
            // Matches only the explicit cleared marker; a null assignment goes on to the default
            // path below.
            if (explicitAssignment == string.Empty)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(explicitAssignment))
            {
                // An action whose descriptor excludes this loadout still returns true, with a
                // state that keeps the id and sets the remaining fields to false and zero.
                // ActionBelongsToLoadout counts an action with no descriptor as belonging.
                if (!ActionBelongsToLoadout(explicitAssignment, loadoutId))
                {
                    state = new ActionSlotState(
                        slotIndex,
                        explicitAssignment,
                        false,
                        0f,
                        0f,
                        0,
                        0);
                    return true;
                }

                for (int index = 0; index < _registrations.Count; index++)
                {
                    Registration registration = _registrations[index];
                    if (!registration.IsActive)
                    {
                        continue;
                    }

                    try
                    {
                        // The first active provider reporting a non-empty state for the id
                        // answers. If that provider does not know the action, the same
                        // false-and-zero form is returned instead of its real state.
                        if (registration.Provider.TryGetActionState(explicitAssignment, out ActionSlotState actionState) && !actionState.IsEmpty)
                        {
                            state = KnownBy(registration.Provider, explicitAssignment)
                                ? actionState
                                : new ActionSlotState(slotIndex, explicitAssignment, false, 0f, 0f, 0, 0);
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _report?.Invoke(ex);
                    }
                }

                // An assigned id that no provider reports a state for gives false.
                return false;
            }

            // Provider default slots apply only to the first pack; unassigned slots on later packs
            // stay empty.
            if (packIndex != 0)
            {
                return false;
            }

            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive)
                {
                    continue;
                }

                try
                {
                    // A provider whose active loadout is blank serves every loadout; otherwise its
                    // id must match the requested one exactly.
                    if (!IsProviderActiveForLoadout(registration.Provider, loadoutId))
                    {
                        continue;
                    }

                    // Fall-through: a provider that does not know the action defers to the
                    // next one in priority order rather than holding an unusable slot.
                    if (registration.Provider.TryGetSlotState(slotIndex, out ActionSlotState actionState)
                        && !actionState.IsEmpty
                        && KnownBy(registration.Provider, actionState.ActionId))
                    {
                        state = actionState;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _report?.Invoke(ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the active loadout's active pack. When providers define more loadouts than
        /// universal and universal is active, every slot reads empty.
        /// </summary>
        public bool TryGetActiveSlotState(int slotIndex, out ActionSlotState state)
        {
            EnsurePlayerLoaded();
            string loadout = ResolveActiveLoadoutId();
            if (IsUnarmed(loadout))
            {
                state = ActionSlotState.Empty(slotIndex);
                return false;
            }

            return TryGetSlotState(loadout, GetPacks(loadout).ActivePackIndex, slotIndex, out state);
        }

        public ActionInvocationResult InvokeSlot(int slotIndex, long playerId, bool altHeld)
        {
            return InvokeSlot(slotIndex, playerId, altHeld, ActionInvocationSource.Hotbar);
        }

        /// <summary>
        /// Runs the action behind a slot of the active pack, using the same resolution as
        /// TryGetSlotState. Where that method would show a false-and-zero state, this one passes
        /// through.
        /// </summary>
        public ActionInvocationResult InvokeSlot(
            int slotIndex,
            long playerId,
            bool altHeld,
            ActionInvocationSource source)
        {
            EnsurePlayerLoaded();
            if (_disposed)
            {
                return ActionInvocationResult.PassThrough();
            }

            string loadoutId = ResolveActiveLoadoutId();
            if (IsUnarmed(loadoutId))
            {
                return ActionInvocationResult.PassThrough();
            }

            LoadoutPacks packs = GetPacks(loadoutId);
            // Bounds are checked here directly; an out-of-range pair yields null and follows the
            // default-slot path.
            string explicitAssignment = packs.ActivePackIndex >= 0
                && packs.ActivePackIndex < PackCount
                && slotIndex >= 0
                && slotIndex < SlotsPerPack
                    ? packs.Assignments[packs.ActivePackIndex, slotIndex]
                    : null;
            if (explicitAssignment == string.Empty)
            {
                return ActionInvocationResult.PassThrough();
            }

            if (!string.IsNullOrEmpty(explicitAssignment))
            {
                // An action restricted to other loadouts is not run and gives PassThrough.
                if (!ActionBelongsToLoadout(explicitAssignment, loadoutId))
                {
                    return ActionInvocationResult.PassThrough();
                }

                ActionInvocation explicitInvocation = new ActionInvocation(
                    explicitAssignment,
                    slotIndex,
                    playerId,
                    altHeld,
                    source);
                for (int index = 0; index < _registrations.Count; index++)
                {
                    Registration registration = _registrations[index];
                    if (!registration.IsActive)
                    {
                        continue;
                    }

                    // The first provider that reports a non-empty state for the id runs it. An
                    // exception from any provider ends the search with a Failed result instead of
                    // trying the next one.
                    try
                    {
                        if (registration.Provider.TryGetActionState(explicitAssignment, out ActionSlotState actionState) && !actionState.IsEmpty)
                        {
                            if (!KnownBy(registration.Provider, explicitAssignment))
                            {
                                return ActionInvocationResult.PassThrough();
                            }

                            return registration.Provider.Invoke(explicitInvocation);
                        }
                    }
                    catch (Exception ex)
                    {
                        _report?.Invoke(ex);
                        return ActionInvocationResult.Failed("error_action_invocation");
                    }
                }

                return ActionInvocationResult.PassThrough();
            }

            // Same pack 0 restriction as in TryGetSlotState: unassigned slots on other packs pass
            // through.
            if (packs.ActivePackIndex != 0)
            {
                return ActionInvocationResult.PassThrough();
            }

            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive)
                {
                    continue;
                }

                try
                {
                    if (!IsProviderActiveForLoadout(registration.Provider, loadoutId)
                        || !registration.Provider.TryGetSlotState(slotIndex, out ActionSlotState actionState)
                        || actionState.IsEmpty)
                    {
                        continue;
                    }

                    // Same fall-through as state lookup: a provider that does not know the
                    // action passes, and the next one owns the slot instead of running an
                    // action the player has not learned yet.
                    if (!KnownBy(registration.Provider, actionState.ActionId))
                    {
                        continue;
                    }

                    ActionInvocation invocation = new ActionInvocation(
                        actionState.ActionId,
                        slotIndex,
                        playerId,
                        altHeld,
                        source);
                    // The invocation carries the action id the provider reported for the slot,
                    // since no id is stored in the packs for this case.
                    return registration.Provider.Invoke(invocation);
                }
                catch (Exception ex)
                {
                    _report?.Invoke(ex);
                    return ActionInvocationResult.Failed("error_action_invocation");
                }
            }

            return ActionInvocationResult.PassThrough();
        }

        /// <summary>
        /// Repeated calls do nothing. Detaching each registration before clearing the list sets
        /// every handle's Owner to null, so its Dispose no longer calls back. Afterwards queries
        /// give empty, null, false or PassThrough results, and Register throws.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            for (int index = 0; index < _registrations.Count; index++)
            {
                _registrations[index].DeactivateAndDetach();
            }

            _registrations.Clear();
            InvalidateSnapshots();
        }

        /// <summary>
        /// Called from Registration.Dispose. The owner check ignores handles that are already
        /// detached or belong to another registry.
        /// </summary>
        private void Release(Registration registration)
        {
            if (registration == null || !ReferenceEquals(registration.Owner, this))
            {
                return;
            }

            registration.DeactivateAndDetach();
            _registrations.Remove(registration);
            if (!_disposed)
            {
                SortRegistrations();
                // Drops cached lists so the removed provider's loadouts and descriptors stop
                // appearing.
                InvalidateSnapshots();
            }
        }

        private void SortRegistrations()
        {
            // Sorts by ascending Priority, so smaller values are consulted first. Sequence breaks
            // ties and keeps equal-priority providers in registration order, because List.Sort on
            // its own is not stable.
            _registrations.Sort((left, right) =>
            {
                int priority = left.Provider.Priority.CompareTo(right.Provider.Priority);
                return priority != 0 ? priority : left.Sequence.CompareTo(right.Sequence);
            });
        }

        private void InvalidateSnapshots()
        {
            _descriptorSnapshots.Clear();
            _loadoutSnapshot = null;
        }

        /// <summary>
        /// The first active provider returning a non-blank id sets the active loadout. A throwing
        /// provider is reported and skipped, and universal is the fallback, also after disposal.
        /// </summary>
        private string ResolveActiveLoadoutId()
        {
            if (_disposed)
            {
                return "universal";
            }

            for (int index = 0; index < _registrations.Count; index++)
            {
                Registration registration = _registrations[index];
                if (!registration.IsActive)
                {
                    continue;
                }

                try
                {
                    string loadoutId = registration.Provider.GetActiveLoadoutId();
                    if (!string.IsNullOrWhiteSpace(loadoutId))
                    {
                        return loadoutId;
                    }
                }
                catch (Exception ex)
                {
                    _report?.Invoke(ex);
                }
            }

            return "universal";
        }

        /// <summary>
        /// A blank active id means the provider is not tied to a loadout and contributes default
        /// slots to any of them. Exceptions propagate to the caller's try block.
        /// </summary>
        private static bool IsProviderActiveForLoadout(IActionProvider provider, string loadoutId)
        {
            string activeLoadoutId = provider.GetActiveLoadoutId();
            return string.IsNullOrWhiteSpace(activeLoadoutId)
                || string.Equals(activeLoadoutId, loadoutId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Actions with no descriptor count as belonging, so only actions whose descriptor rejects
        /// the loadout are filtered out.
        /// </summary>
        private bool ActionBelongsToLoadout(string actionId, string loadoutId)
        {
            return !TryGetDescriptor(actionId, out ActionDescriptor descriptor)
                || descriptor.SupportsLoadout(loadoutId);
        }

        /// <summary>
        /// First access creates an all-null grid with Count 0 and active index 0. Merely reading an
        /// unseen loadout therefore adds an in-memory entry, which is not persisted.
        /// </summary>
        private LoadoutPacks GetPacks(string loadoutId)
        {
            string normalizedId = NormalizeLoadoutId(loadoutId);
            if (!_packs.TryGetValue(normalizedId, out LoadoutPacks packs))
            {
                packs = new LoadoutPacks();
                _packs.Add(normalizedId, packs);
            }

            return packs;
        }

        private static bool IsValidSlot(int packIndex, int slotIndex)
        {
            return packIndex >= 0 && packIndex < PackCount && slotIndex >= 0 && slotIndex < SlotsPerPack;
        }

        private static bool ContainsLoadout(List<ActionLoadoutDescriptor> loadouts, string loadoutId)
        {
            for (int index = 0; index < loadouts.Count; index++)
            {
                if (string.Equals(loadouts[index].LoadoutId, loadoutId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// GetLoadouts always contains universal, so a count above one means some provider added a
        /// loadout. Only then does an active universal loadout count as unarmed. This check ignores
        /// case, unlike the ordinal comparisons elsewhere.
        /// </summary>
        private bool IsUnarmed(string loadoutId)
        {
            return GetLoadouts().Count > 1
                && string.Equals(loadoutId, "universal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null, empty and whitespace ids all mean universal; any other id is used exactly as
        /// given, including its case.
        /// </summary>
        private static string NormalizeLoadoutId(string loadoutId)
        {
            return string.IsNullOrWhiteSpace(loadoutId) ? "universal" : loadoutId;
        }

        /// <summary>
        /// Syncs the packs with the host dictionary. A null dictionary discards packs loaded from
        /// an earlier dictionary but keeps purely in-memory ones. The same instance as last time is
        /// a no-op, and any other instance replaces all packs with what its keys describe.
        /// </summary>
        private void EnsurePlayerLoaded()
        {
            IDictionary<string, string> data = _customDataProvider?.Invoke();
            if (data == null)
            {
                if (_loadedData != null)
                {
                    _loadedData = null;
                    _packs.Clear();
                }
                return;
            }

            if (ReferenceEquals(data, _loadedData))
            {
                return;
            }

            _loadedData = data;
            _packs.Clear();
            // Entries arrive in dictionary order, so a loadout's Active, Count and slot keys may
            // be read in any order; each is applied to that loadout's packs on its own.
            foreach (KeyValuePair<string, string> entry in data)
            {
                string key = entry.Key;
                if (key == null || !key.StartsWith(PersistencePrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                string body = key.Substring(PersistencePrefix.Length);
                if (body.EndsWith(".Active", StringComparison.Ordinal))
                {
                    // Seven is the length of .Active, so the body universal.Active (16 characters)
                    // leaves universal.
                    string storedLoadoutId = body.Substring(0, body.Length - 7);
                    if (int.TryParse(entry.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int active))
                    {
                        // Clamped only to the fixed maximum, because the loadout's own count is
                        // not consulted here; unparsable values are ignored.
                        GetPacks(storedLoadoutId).ActivePackIndex = Math.Max(0, Math.Min(PackCount - 1, active));
                    }

                    continue;
                }

                // Pack counts are per loadout, not per whole world. Keeping them per loadout
                // lets a character gain or release a page without disturbing another kit.
                if (body.EndsWith(".Count", StringComparison.Ordinal))
                {
                    // Six is the length of .Count. Stored values are clamped to 1 through
                    // PackCount, and an unparsable value leaves Count at 0 so that CountOf infers
                    // it.
                    string storedLoadoutId = body.Substring(0, body.Length - 6);
                    if (int.TryParse(entry.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int stored))
                    {
                        GetPacks(storedLoadoutId).Count = Math.Max(1, Math.Min(PackCount, stored));
                    }

                    continue;
                }

                // The last .P and .S are used, so a loadout id containing those sequences still
                // parses. For body universal.P2.S5, packSeparator is 9 and slotSeparator is 12.
                // The pack text starts at index 11 with length 12 - 9 - 2 = 1, giving 2, and the
                // slot text from index 14 gives 5.
                int packSeparator = body.LastIndexOf(".P", StringComparison.Ordinal);
                int slotSeparator = body.LastIndexOf(".S", StringComparison.Ordinal);
                // Skips keys with no loadout part, nothing between the separators, non-numeric
                // parts or out-of-range indices.
                if (packSeparator <= 0
                    || slotSeparator <= packSeparator + 2
                    || !int.TryParse(body.Substring(packSeparator + 2, slotSeparator - packSeparator - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pack)
                    || !int.TryParse(body.Substring(slotSeparator + 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)
                    || !IsValidSlot(pack, slot))
                {
                    continue;
                }

                string loadoutId = body.Substring(0, packSeparator);
                // Blank stored values become the empty marker, so a saved cleared slot reloads as
                // explicitly cleared rather than as null.
                GetPacks(loadoutId).Assignments[pack, slot] = string.IsNullOrWhiteSpace(entry.Value)
                    ? string.Empty
                    : entry.Value;
            }
        }

        /// <summary>
        /// Every persistence helper writes into the loaded dictionary itself and does nothing when
        /// none is loaded.
        /// </summary>
        private void SaveActivePack(string loadoutId, int activePackIndex)
        {
            if (_loadedData == null)
            {
                return;
            }

            // This helper normalizes the id itself; the other helpers use the id exactly as
            // passed.
            _loadedData[PersistencePrefix + NormalizeLoadoutId(loadoutId) + ".Active"] = activePackIndex.ToString(CultureInfo.InvariantCulture);
        }

        private void SaveCount(string loadoutId, int count)
        {
            if (_loadedData == null)
            {
                return;
            }

            _loadedData[PersistencePrefix + loadoutId + ".Count"] = count.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Deleting the key, unlike saving an empty value, makes the slot reload as null.
        /// </summary>
        private void RemoveSlot(string loadoutId, int packIndex, int slotIndex)
        {
            if (_loadedData == null)
            {
                return;
            }

            _loadedData.Remove(
                PersistencePrefix + loadoutId + ".P" + packIndex.ToString(CultureInfo.InvariantCulture)
                + ".S" + slotIndex.ToString(CultureInfo.InvariantCulture));
        }

        private void SaveSlot(string loadoutId, int packIndex, int slotIndex, string actionId)
        {
            if (_loadedData == null)
            {
                return;
            }

            string key = PersistencePrefix + loadoutId + ".P"
                + packIndex.ToString(CultureInfo.InvariantCulture) + ".S"
                + slotIndex.ToString(CultureInfo.InvariantCulture);
            // Null is saved as the empty string, so a saved slot always reloads as an explicit
            // value.
            _loadedData[key] = actionId ?? string.Empty;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(ActionRegistry));
            }
        }

        /// <summary>
        /// Handle returned by Register. It stays active while Owner is set, and Dispose asks the
        /// owner to release it; once Owner is null, further Dispose calls do nothing.
        /// </summary>
        private sealed class Registration : IActionRegistration, IDisposable
        {
            internal ActionRegistry Owner { get; private set; }
            internal IActionProvider Provider { get; }
            internal long Sequence { get; }
            /// <summary>
            /// Falls back to the empty string when there is no provider.
            /// </summary>
            public string ProviderId => Provider?.ProviderId ?? string.Empty;
            public bool IsActive => Owner != null;

            internal Registration(ActionRegistry owner, IActionProvider provider, long sequence)
            {
                Owner = owner;
                Provider = provider;
                Sequence = sequence;
            }

            internal void DeactivateAndDetach()
            {
                Owner = null;
            }

            public void Dispose()
            {
                Owner?.Release(this);
            }
        }

        private sealed class LoadoutPacks
        {
            internal int ActivePackIndex;
            /// <summary>
            /// Zero means no count has been stored or set, and CountOf then infers one.
            /// </summary>
            internal int Count;
            /// <summary>
            /// Each cell is null when never assigned, the empty string when explicitly cleared, or
            /// an action id. The grid is full size regardless of Count.
            /// </summary>
            internal readonly string[,] Assignments = new string[PackCount, SlotsPerPack];
        }
    }
}
