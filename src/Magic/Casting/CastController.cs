/*
 * Runs one player's spell casts as a frame-driven state machine. Entry points validate a spell,
 * bind the per-operation fields and then open a recite, a charge, a sustain or an immediate fire
 * in the shared CastState. Update then advances whichever phase is open until Fire spends mana
 * through CastEffectTransaction around SpellExecutor and sets the cooldown. A charge is paid in
 * small steps and refunded when it is cancelled or its release fails. A second spell can run
 * beside the first on its own set of fields, and "vinculo_vital" casts wait on a
 * RemoteUtilityRequest until both a ready callback and a commit callback have arrived.
 */
using System;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.CastingPresentation;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Learning;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Resources;
using PRIRONOR.Magic.Talents;
using PRIRONOR.Magic.UI;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;
using PRIRONOR.Magic.Execution;

using PRIRONOR.Foundation.Public.Actions;

namespace PRIRONOR.Magic.Casting
{
    /// <summary>
    /// Owns the cast transaction: one exclusive action, layered charge/recite phases, staged
    /// mana expenditure, cancellation and the one effect coordinator.
    /// </summary>
    public sealed class CastController
    {
        /// <summary>
        /// Which input opened the current hold. Click polls the attack button through AttackHeld,
        /// Key polls _key through the input's KeyHeld, and None means no hold, which CurrentCharge
        /// and IsActive both read.
        /// </summary>
        private enum HoldSource
        {
            None = 0,
            Click = 1,
            Key = 2,
        }

        /// <summary>
        /// Backing field of SelectedSpell; the setter also copies a non-null spell's id into
        /// LastSpellId.
        /// </summary>
        private MagicSpellDefinition _selectedSpell;
        private HoldSource _hold;
        /// <summary>
        /// Key polled each frame for a Key hold or a key-opened sustain; unused for Click holds.
        /// </summary>
        private KeyCode _key;
        /// <summary>
        /// Spell of the current hold or sustain, used as a fallback wherever State.ActiveSpell is
        /// null; EndCharge clears it.
        /// </summary>
        private MagicSpellDefinition _chargeSpell;
        /// <summary>
        /// Time.time at which the charge phase began. It is reset when a recite hands over to
        /// charging, so recite time never counts as charge, and it is pushed forward while the
        /// chronosphere suspends updates.
        /// </summary>
        private float _chargeStart;
        /// <summary>
        /// Mana already consumed for the growing charge. CancelCurrentCast refunds it, and
        /// UpdateCharge refunds it when a release cannot fire.
        /// </summary>
        private float _paid;
        /// <summary>
        /// While set, an attack press is swallowed. Update clears it on the first frame the attack
        /// button is up, so one held press cannot chain casts.
        /// </summary>
        private bool _awaitRelease;
        /// <summary>
        /// Rank bound by BindOperation; it drives the charge ladder, the sustain maximum and the
        /// rank that Fire passes on.
        /// </summary>
        private int _chargeRank;
        /// <summary>
        /// Charge multiplier derived from _paid; 1 means no extra charge. EndCharge puts it back to
        /// 1.
        /// </summary>
        private float _charge = 1f;
        /// <summary>
        /// Set by BindOperation and ticked on every Update that has a player.
        /// </summary>
        private MagicTalentCapstoneState _talentState;

        /// <summary>
        /// Passed to CastTransitionRules.WhileReciting on each recite frame.
        /// </summary>
        public bool SilentEnabled { get; set; } = true;

        public CastState State { get; }
        public IManaResource Mana { get; }

        public MagicSpellDefinition SelectedSpell
        {
            get => _selectedSpell;
            internal set
            {
                _selectedSpell = value;
                // A null assignment leaves LastSpellId alone, so clearing the selection keeps the
                // last spell that was chosen.
                if (value != null) LastSpellId = value.Id;
            }
        }

        internal bool SelectedFromScroll => _scrollSelection;
        internal string LastSpellId { get; private set; }

        /// <summary>
        /// Smart Scroll's number hotkey selects a spell until the wheel itself changes it or the
        /// player stops using magic. It is deliberately an overlay over the wheel, not a separate
        /// memorised belt that keeps a stale action after reaching level zero.
        /// </summary>
        internal void SelectFromScroll(MagicSpellDefinition spell)
        {
            // The overlay flag is only raised for a real spell; passing null clears both the spell
            // and the flag.
            SelectedSpell = spell;
            _scrollSelection = spell != null;
        }

        internal void ClearScrollSelection()
        {
            // Only a selection that came from the scroll is dropped; a plain wheel selection
            // survives.
            if (_scrollSelection) SelectedSpell = null;
            _scrollSelection = false;
        }

        /// <summary>
        /// Outside a hold this reads 1 even if a stale charge were left over.
        /// </summary>
        public float CurrentCharge => _hold == HoldSource.None ? 1f : _charge;
        /// <summary>
        /// True while a remote request is pending, while any cast phase is open, or while a hold is
        /// registered; Validate and TryCastSecond both depend on it.
        /// </summary>
        public bool IsActive => _remoteUtility != null || State.Phase != CastPhase.Idle || _hold != HoldSource.None;

        public bool IsReciting => State.Phase == CastPhase.Channeling;

        /// <summary>
        /// Current cast progress for ONE action, by id, regardless of which input opened it (chord
        /// key, hotkey, or a click-held Smart Scroll charge). This is what lets Smart Scroll show
        /// every bar at once.
        /// </summary>
        public bool TryGetCastProgress(string spellId, out ActionCastPhase phase, out float progress)
        {
            // A pending remote utility is checked first and reads as a full recite until its
            // request finishes or is cancelled.
            if (_remoteUtility != null && _remoteUtility.Spell.Id == spellId)
            {
                // The request owns the charge/mana phases; remote utilities remain exclusive in
                // practice, so their result stays visible for the complete round trip.
                phase = ActionCastPhase.Reciting;
                progress = 1f;
                return true;
            }
            // The second cast's own reading comes before utility sessions and the primary, so a
            // spell held as the second shows its own bar.
            if (TryGetSecondProgress(spellId, out phase, out progress)) return true;
            // A running utility session for this id reports its session progress as a sustain.
            if (PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.Progress(_player, spellId, out progress))
            {
                phase = ActionCastPhase.Sustaining;
                return true;
            }

            // ActiveSpell is null outside a State cast, so the hold's spell stands in; the id
            // match ignores case.
            var spell = State.ActiveSpell ?? _chargeSpell;
            if (!IsActive || spell == null || !string.Equals(spell.Id, spellId, StringComparison.OrdinalIgnoreCase)) return false;

            switch (State.Phase)
            {
                case CastPhase.Channeling:
                    phase = ActionCastPhase.Reciting;
                    progress = OneBar(spell, true, State.Progress);
                    return true;
                case CastPhase.Charging:
                    phase = ActionCastPhase.Charging;
                    // The bar SPANS the charge range: 1.0 (empty) maps to 0, the maximum to 1, so
                    // a partial charge shows a partial bar instead of a full one. An off-ladder spell
                    // has nothing to charge and reads as full the moment it is held.
                    progress = OneBar(spell, false, ChargeFill());
                    return true;
                case CastPhase.Sustaining:
                    phase = ActionCastPhase.Sustaining;
                    // Backwards for Smart Scroll: a sustained cast's countdown is its LIFT, draining
                    // from full until the spell falls, where the recite and charge bars fill up.
                    progress = State.TargetTime > 0.001f ? 1f - (State.ElapsedTime / State.TargetTime) : 1f;
                    return true;
                default:
                    // Any other phase, such as Idle while a hold still keeps IsActive true,
                    // reports an empty charge bar.
                    phase = ActionCastPhase.Charging;
                    progress = 0f;
                    return true;
            }
        }

        /// <summary>
        /// Same readings as TryGetCastProgress for whichever spell the primary holds, but clamped
        /// to 0–1, with no second or remote-utility lookup, and false while Idle.
        /// </summary>
        public bool TryGetReticleProgress(out MagicSpellDefinition spell, out float progress)
        {
            spell = State.ActiveSpell ?? _chargeSpell;
            progress = 0f;
            if (!IsActive || spell == null) return false;
            if (State.Phase == CastPhase.Channeling)
                progress = OneBar(spell, true, State.Progress);
            else if (State.Phase == CastPhase.Charging)
                progress = OneBar(spell, false, ChargeFill());
            else if (State.Phase == CastPhase.Sustaining)
                progress = State.TargetTime > 0.001f ? 1f - (State.ElapsedTime / State.TargetTime) : 1f;
            else
                return false;
            progress = Mathf.Clamp01(progress);
            return true;
        }

        /// <summary>A chargeable spell that recited shares one bar: the recite fills 30% and the
        /// charge the remaining 70%. The charge's 0–1 runs the whole charge range.</summary>
        private float ChargeFill()
        {
            // For example, a MaxCharge of 3 with _charge at 2 gives (2 − 1) / (3 − 1) = 0.5.
            float max = MagicChargeRules.MaxCharge(_chargeRank);
            // A spell with no charge range to speak of reads as fully charged.
            return max > 1.001f ? (_charge - 1f) / (max - 1f) : 1f;
        }

        /// <summary>
        /// Maps a phase fill onto one shared bar. Reciting a chargeable spell gives fill × 0.3, so
        /// 0.5 reads 0.15. A charge after a recite gives 0.3 + 0.7 × fill, so 0.5 reads 0.65.
        /// Otherwise the fill itself is returned. The reciting branch also sets _recitedThisCast,
        /// so the charge offset depends on a progress query having run during the recite.
        /// </summary>
        private float OneBar(MagicSpellDefinition spell, bool reciting, float fill)
        {
            fill = Mathf.Clamp01(fill);
            if (spell == null || !spell.IsChargeable) return fill;
            if (reciting) { _recitedThisCast = true; return fill * ReciteShare; }
            if (!_recitedThisCast) return fill;
            return ReciteShare + (1f - ReciteShare) * fill;
        }

        // The recite's share of a chargeable spell's bar. A spell cast without reciting has no
        // share at all, so its charge is the whole bar.
        private const float ReciteShare = 0.3f;
        /// <summary>
        /// Power multiplier for the next Fire or sustain. It becomes 1.25 after a Channeled spell
        /// completes its recite, and Fire, cancel and BindOperation reset it to 1.
        /// </summary>
        private float _recitePower = 1f;
        /// <summary>
        /// Cost multiplier for the next Fire. It is 1.3 after an early recite release, so a base
        /// cost of 20 becomes 26, and it is reset to 1 after Fire or a cancel.
        /// </summary>
        private float _costMultiplier = 1f;
        /// <summary>
        /// Cleared by BeginCharge and set only through OneBar's reciting branch.
        /// </summary>
        private bool _recitedThisCast;
        /// <summary>
        /// Backing flag of SelectedFromScroll; ToggleSelected and ResetForCharacter clear it.
        /// </summary>
        private bool _scrollSelection;

        /// <summary>A uniform 0-1 charge, whatever the spell's own ladder.</summary>
        public float PrimaryPresentationCharge => CastChargePresentationRules.Charge(_charge, _chargeRank);

        /// <summary>
        /// Heat computed from the uniform 0–1 charge at the bound rank.
        /// </summary>
        public float PrimaryPresentationHeat =>
            MagicChargeRules.Heat(PrimaryPresentationCharge, _chargeRank);

        /// <summary>Extra-effort rank applied to the active primary charge.</summary>
        public int PrimaryPresentationRank => _chargeRank;

        /// <summary>
        /// Caster for the "presa_gravitatoria" sustain only. EnsureGravityGrasp creates it lazily,
        /// and EndGravityGrasp stops and drops it on every cancel.
        /// </summary>
        private GravityGraspCaster _grasp;
        /// <summary>
        /// View opened by Present. StopPresentation stops it, while LaunchPresentation only lets go
        /// of it, leaving the launched view to finish on its own.
        /// </summary>
        private CastingPresentationView _presentation;

        /// <summary>
        /// Reads the primary's floor from its active spell, whether it is reciting, and the State
        /// timers.
        /// </summary>
        public bool PrimaryBelowMinimum =>
            CastChargePresentationRules.BelowMinimum(State.ActiveSpell, State.Phase == CastPhase.Channeling, State.ElapsedTime, State.TargetTime);

        # region Dual/quick second cast

        // The held second spell: its key, its state, and the rank it is read at (the primary's,
        // so drawing the second bow quickens the same as holding two).
        public bool QuickSecondEnabled { get; set; } = true;
        /// <summary>
        /// Mana multiplier for quick, uncharged and non-dual sustained second casts; a dual second
        /// uses 1.2 instead.
        /// </summary>
        public float QuickSecondCost { get; set; } = 1.5f;
        /// <summary>
        /// Non-null while a held second cast is open; ClearSecond is what empties it.
        /// </summary>
        private MagicSpellDefinition _second;
        private KeyCode _secondKey;
        private bool _secondCharging;
        /// <summary>
        /// True until the first sustained round of the second cast runs, and handed to
        /// ExecuteSustained as its opening flag.
        /// </summary>
        private bool _secondFirst;
        /// <summary>
        /// Set once a sustained round has run, so EndSecond must call EndSustained.
        /// </summary>
        private bool _secondOpened;
        /// <summary>
        /// Set by a successful sustained round; EndSecond then starts the spell's cooldown.
        /// </summary>
        private bool _secondSucceeded;
        private bool _secondDual;
        private float _secondStart;
        /// <summary>
        /// Elapsed time, measured from _secondStart, at which the next sustained round of the
        /// second cast is due.
        /// </summary>
        private float _secondNext;
        /// <summary>
        /// Mana paid so far toward the second cast's charge; refunded when the second ends with a
        /// refund or its fire fails.
        /// </summary>
        private float _secondPaid;
        /// <summary>
        /// Base focus cost of the second spell, before any multiplier.
        /// </summary>
        private float _secondCost;
        private float _secondCharge = 1f;
        private int _secondRank;
        /// <summary>
        /// Minimum recite window of the second cast in seconds; 0 when its spell has no minimum
        /// channel.
        /// </summary>
        private float _secondRecite;

        // The ally a directed support cast is aimed at, and whether the support button opened it.
        private Character _supportTarget;
        /// <summary>
        /// Besides marking a support cast, this selects which binding AttackHeld and AnticlickHeld
        /// read.
        /// </summary>
        private bool _supportInput;

        public bool IsSecondActive => _second != null;

        public bool TryGetSecondReticleProgress(out MagicSpellDefinition spell, out float progress)
        {
            spell = _second;
            progress = 0f;
            // The trailing comparison only clamps progress in place; a clamped value is not
            // negative, so the result rests on the first two tests.
            return spell != null && TryGetSecondProgress(spell.Id, out _, out progress)
                && (progress = Mathf.Clamp01(progress)) >= 0f;
        }

        /// <summary>While a dual second cast is held, the first cast spends 1.2 times its cost.</summary>
        private float DualMultiplier => _second != null && _secondDual ? 1.2f : 1f;
        /// <summary>
        /// Time.time at which the charge first reached its maximum, or −1 while below it; six
        /// seconds at the maximum force a release.
        /// </summary>
        private float _maxSince = -1f;

        private readonly ChargePreview _preview = new ChargePreview();

        /// <summary>
        /// One pending "vinculo_vital" cast. Ready spends the mana and runs the effect, and
        /// Committed records the remote answer; the two may arrive in either order, and Finish runs
        /// only once both have. Uncertain and Cancel end the request without Finish, and every
        /// entry ignores a request that is no longer the owner's current one.
        /// </summary>
        private sealed class RemoteUtilityRequest
        {
            private readonly CastController _owner;
            private readonly Player _player;
            internal readonly MagicSpellDefinition Spell;
            private readonly int _rank;
            private readonly float _charge;
            private readonly float _cost;
            private readonly float _focus;
            private readonly Character _supportTarget;
            private readonly bool _asSecond;
            private bool _cancelled;
            /// <summary>
            /// Set once Ready has spent the cost and the effect succeeded.
            /// </summary>
            private bool _payment;
            /// <summary>
            /// Set by the first Committed call; later calls are ignored.
            /// </summary>
            private bool _acknowledged;
            private bool _accepted;
            private bool _finished;

            internal RemoteUtilityRequest(CastController owner, Player player, MagicSpellDefinition spell, int rank, float charge, float cost, float focus, Character supportTarget, bool asSecond)
            {
                _owner = owner;
                _player = player;
                Spell = spell;
                _rank = rank;
                _charge = charge;
                _cost = cost;
                _focus = focus;
                _supportTarget = supportTarget;
                _asSecond = asSecond;
            }

            internal void Ready(bool accepted)
            {
                // A request that was superseded, cancelled or finished ignores a late callback.
                if (_cancelled || _finished || _owner._remoteUtility != this) return;
                if (!accepted)
                {
                    Cancel();
                    MagicAimIndicator.Failure(_player, Spell, "vital_link_unavailable");
                    return;
                }
                // Time has passed since the request was sent, so the caster's state is checked
                // again before any mana is spent.
                if (_player == null || _player.IsDead() || _player.IsTeleporting()
                    || !_owner.InputAllowed() || !MagicActionProvider.HasMagicFocus(_player) || _player.IsStaggering())
                { Cancel(); return; }
                bool deferred = true;
                // An unavailable participant or stage is an outcome, not an exception.
                var outcome = CastEffectTransaction.Execute(_owner.Mana, _cost, () =>
                    SpellExecutor.Execute(_player, Spell, out deferred, _focus, _charge, _rank, _supportTarget, _cost / Spell.ManaCost, null));
                if (outcome != CastEffectOutcome.Succeeded)
                {
                    Cancel();
                    MagicAimIndicator.Failure(_player, Spell, FailureReason(outcome));
                    return;
                }
                _payment = true;
                // If the commit already arrived, finish now; otherwise Committed finishes when it
                // comes.
                if (_acknowledged) Finish();
            }

            internal void Committed(bool accepted)
            {
                if (_cancelled || _finished || _acknowledged) return;
                _acknowledged = true;
                _accepted = accepted;
                if (_payment) Finish();
            }

            /// <summary>
            /// Runs once, after both payment and acknowledgement. A rejected commit restores the
            /// full cost that Ready spent and reports no effect.
            /// </summary>
            private void Finish()
            {
                if (_finished) return;
                _finished = true;
                if (_owner._remoteUtility == this) _owner._remoteUtility = null;
                if (!_accepted)
                {
                    _owner.Mana.Restore(_cost);
                    MagicAimIndicator.Failure(_player, Spell, "magic_error_no_effect");
                    return;
                }
                // A second-slot request only accents the view; a primary request launches the full
                // presentation.
                if (_asSecond)
                    CastingPresentationView.For(_player)?.Accent(Spell);
                else
                    _owner.LaunchPresentation(_player, Spell);
                CastFocus.RecordSuccessfulCast(_player, Spell, false);
            }

            /// <summary>
            /// The outcome is unknown, so no mana is restored. The spell goes on cooldown both in
            /// State and in the utility cooldown store, and a failure is shown.
            /// </summary>
            internal void Uncertain()
            {
                if (_cancelled || _finished) return;
                _finished = true;
                if (_owner._remoteUtility == this) _owner._remoteUtility = null;
                // The payment/outcome decision may have been lost even though a resolver might
                // still act. Never restore or clash with possible remote progress: record the
                // authored delay and give an explicit player-safe failure.
                _owner.State.SetCooldown(Spell.Id, Spell.Cooldown);
                Execution.Utility.UtilityCooldownStore.Finish(_player, Spell.Id, Spell.Cooldown);
                MagicAimIndicator.Failure(_player, Spell, "vital_link_unconfirmed");
            }

            /// <summary>
            /// Releases any prepared link. If payment already happened, the spell still goes on
            /// cooldown and nothing is refunded.
            /// </summary>
            internal void Cancel()
            {
                if (_cancelled || _finished) return;
                _cancelled = true;
                if (_owner._remoteUtility == this) _owner._remoteUtility = null;
                // Best-effort release if the owner left before choosing.
                Execution.Spells.VitalLinkSpell.CancelPrepared(_player);
                if (_payment) _owner.State.SetCooldown(Spell.Id, Spell.Cooldown);
            }
        }

        /// <summary>
        /// Non-null while a request is pending; it makes IsActive true and makes Validate refuse
        /// any new cast.
        /// </summary>
        private RemoteUtilityRequest _remoteUtility;

        # endregion

        /// <summary>
        /// The public constructor uses the shared CastInput; the internal one accepts another
        /// ICastInput.
        /// </summary>
        public CastController(IManaResource manaState) : this(manaState, CastInput.Instance) { }

        internal CastController(IManaResource manaState, ICastInput input)
        {
            // Without a mana resource the controller creates its own pool of 100.
            Mana = manaState ?? new ManaState(100f);
            State = new CastState();
            _input = input ?? CastInput.Instance;
        }

        private readonly ICastInput _input;
        private Player _player;
        private ItemDrop.ItemData _focus;
        /// <summary>
        /// Base mana cost of the bound spell from CastFocus.ManaCost; for "fertilidad"
        /// PrepareUtilityCost replaces it just before Fire.
        /// </summary>
        private float _castCost;
        /// <summary>
        /// Set by the first sustained round so that CancelCurrentCast calls EndSustained for the
        /// spell.
        /// </summary>
        private bool _sustainOpened;
        // Recorded only when sustain actually executed, so a body read or a missing executor does
        // not send a spell that never happened to its cooldown.
        private bool _sustainSucceeded;
        /// <summary>
        /// State.ElapsedTime at which the next sustained round is due; BeginSustain sets it to 0 so
        /// the first round runs at once.
        /// </summary>
        private float _sustainNext;

        public bool TryStartCast(Player player, string spellId, int primarySchoolRank, int secondarySchoolRank, bool isLearned, out string reasonKey)
        {
            return TryStartCast(player, spellId, primarySchoolRank, secondarySchoolRank, isLearned, out reasonKey, null);
        }

        /// <summary>
        /// Instant entry point: it validates, refuses spells that need a held channel, binds the
        /// operation and then recites, sustains or fires straight away.
        /// </summary>
        internal bool TryStartCast(Player player, string spellId, int primarySchoolRank, int secondarySchoolRank, bool isLearned, out string reasonKey, Character supportTarget)
        {
            reasonKey = string.Empty;
            // A utility session already running for this id is stopped instead, and the call
            // counts as success: a second start toggles it off.
            if (PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.TryStop(player, spellId)) return true;
            if (!Validate(player, spellId, primarySchoolRank, secondarySchoolRank, isLearned, out MagicSpellDefinition spell, out reasonKey)) return false;
            // Spells that require a channel or a minimum channel are refused here and can only be
            // cast through a hold; "cero_absoluto" is exempt from the grand-spell check.
            if (MagicProjectileRules.RequiresChannel(spell))
            { reasonKey = "magic_projectile_channel_required"; return false; }
            if (MagicGrandSpellRules.MustFinishChannel(spell) && spell.Id != "cero_absoluto")
            { reasonKey = "magic_power_channel_required"; return false; }
            if (MagicProjectileRules.HasMinimumChannel(spell))
            { reasonKey = "magic_projectile_channel_required"; return false; }
            // Casting the selected spell this way clears the selection.
            if (SelectedSpell == spell) SelectedSpell = null;
            LastSpellId = spell.Id;
            // Binding comes first so that rank, cost and support target are set before any phase
            // starts.
            BindOperation(player, spell, primarySchoolRank, supportTarget);
            float recite = ReciteDuration(player, spell);
            if (recite > 0f)
            {
                State.StartCast(spell, CastPhase.Channeling, recite);
                Present(player, spell, CastPhase.Channeling);
            }
            else if (MagicCastingParityRules.IsSustained(spell))
                BeginSustain(player, spell);
            else
                return Fire(player, spell, 1f, primarySchoolRank, out reasonKey);
            // A started recite or sustain returns true before any effect; later failures surface
            // through Update's failure indicator.
            return true;
        }

        /// <summary>
        /// Uses one rank for both primary and secondary school.
        /// </summary>
        public bool TryStartCast(Player player, string spellId, int playerMagicRank, bool isLearned, out string reasonKey)
        {
            return TryStartCast(player, spellId, playerMagicRank, playerMagicRank, isLearned, out reasonKey);
        }

        /// <summary>
        /// Hold entry point for a key: unlike TryStartCast it skips the channel refusals, because
        /// the hold can supply the channel.
        /// </summary>
        public bool TryBeginHold(Player player, string spellId, int primaryRank, int secondaryRank, bool isLearned, KeyCode key, out string reasonKey)
        {
            reasonKey = string.Empty;
            if (PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.TryStop(player, spellId)) return true;
            if (!Validate(player, spellId, primaryRank, secondaryRank, isLearned, out MagicSpellDefinition spell, out reasonKey)) return false;
            if (SelectedSpell == spell) SelectedSpell = null;
            LastSpellId = spell.Id;
            BeginCharge(player, spell, HoldSource.Key, key, primaryRank);
            return true;
        }

        /// <summary>
        /// Wheel selection toggle. It clears the scroll flag, so a selection made here is a plain
        /// wheel selection. Picking the selected spell again deselects it and returns true with
        /// selected false. Only the catalog and learning checks run here.
        /// </summary>
        public bool ToggleSelected(Player player, string spellId, int primaryRank, int secondaryRank, bool isLearned, out string reasonKey, out bool selected)
        {
            selected = false;
            _scrollSelection = false;
            reasonKey = string.Empty;
            if (!MagicSpellCatalog.TryGet(spellId, out MagicSpellDefinition spell))
            { reasonKey = "magic_error_invalid_spell"; return false; }
            if (SelectedSpell == spell)
            {
                SelectedSpell = null;
                return true;
            }
            if (!MagicLearningRules.CanCast(isLearned, primaryRank, secondaryRank, spell, out reasonKey)) return false;
            SelectedSpell = spell;
            selected = true;
            return true;
        }

        /// <summary>
        /// Handles an attack press on the selected spell. It returns false only when nothing is
        /// selected; any other press is consumed, even one that just waits for release or shows a
        /// failure.
        /// </summary>
        public bool OnAttackPressed(Player player, int primaryRank, int secondaryRank, bool isLearned)
        {
            MagicSpellDefinition spell = SelectedSpell;
            // A running utility session for the selected spell is stopped first, and the button
            // must go up before it acts again.
            if (spell != null && !_awaitRelease && PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.TryStop(player, spell.Id))
            { _awaitRelease = true; return true; }
            if (spell == null) return false;
            // A press with "levitar" selected first tries to stop flight.
            if (!_awaitRelease && spell.Id == "levitar" && WorldParityMovement.StopFlight(player))
            { _awaitRelease = true; return true; }
            // A cast already in progress, or a button not yet released, swallows the press.
            if (_hold != HoldSource.None || State.Phase != CastPhase.Idle || _awaitRelease) return true;
            // "levitar" and scroll spells whose click activation is Instant skip the charge.
            // TryStartCast clears a matching selection, so it is set again afterwards, and
            // _awaitRelease stops a held button from repeating.
            if (spell.Id == "levitar"
                || (_scrollSelection && MagicScrollRules.ClickActivation(spell, MagicActionProvider.ModeOf(spell)) == MagicActivation.Instant))
            {
                if (!TryStartCast(player, spell.Id, primaryRank, secondaryRank, isLearned, out string fast))
                    MagicAimIndicator.Failure(player, spell, fast);
                SelectedSpell = spell;
                _awaitRelease = true;
                return true;
            }
            // A refused click still sets _awaitRelease, so the failure is shown once per press.
            if (!Validate(player, spell.Id, primaryRank, secondaryRank, isLearned, out MagicSpellDefinition validSpell, out string reason))
            {
                MagicAimIndicator.Failure(player, spell, reason);
                _awaitRelease = true;
                return true;
            }
            BeginCharge(player, validSpell, HoldSource.Click, KeyCode.None, primaryRank);
            return true;
        }

        # region Recite and charge phases

        /// <summary>
        /// Resets the charge fields and then takes the first phase that applies, in this order: a
        /// recite, a sustain, an immediate fire for a non-chargeable spell, and otherwise an open
        /// charge.
        /// </summary>
        private void BeginCharge(Player player, MagicSpellDefinition spell, HoldSource source, KeyCode key, int rank, Character supportTarget = null)
        {
            BindOperation(player, spell, rank, supportTarget);
            _hold = source;
            _key = key;
            _chargeSpell = spell;
            _chargeStart = Time.time;
            _recitedThisCast = false;
            _paid = 0f;
            _charge = 1f;
            _maxSince = -1f;

            float recite = ReciteDuration(player, spell);
            if (recite > 0f)
            {
                State.StartCast(spell, CastPhase.Channeling, recite);
                Present(player, spell, CastPhase.Channeling);
                return;
            }
            if (MagicCastingParityRules.IsSustained(spell))
            {
                BeginSustain(player, spell);
                return;
            }
            if (!spell.IsChargeable)
            {
                // The hold is dropped before Fire because a non-chargeable spell has nothing to
                // hold.
                EndCharge();
                Fire(player, spell, 1f, rank, out _);
                _awaitRelease = AttackHeld();
                return;
            }

            // The charge phase has no target time; its length comes from the hold.
            State.StartCast(spell, CastPhase.Charging, 0f);
            Present(player, spell, CastPhase.Charging);
        }

        /// <summary>
        /// Per-frame driver of a held cast: the recite first, then the charge with its staged
        /// payment, and finally the release, which fires with whatever charge was paid for.
        /// </summary>
        private void UpdateCharge(Player player)
        {
            MagicSpellDefinition spell = _chargeSpell;
            // A Click hold reads the attack button; a Key hold reads its own key.
            bool held = _hold == HoldSource.Click ? AttackHeld() : _input.KeyHeld(_key);

            // Phase one: reciting.
            if (State.Phase == CastPhase.Channeling && State.ElapsedTime < State.TargetTime)
            {
                // The rules answer Continue, Fizzle, or an early release, which falls through
                // below.
                ReciteRelease release = CastTransitionRules.WhileReciting(spell, held, State.ElapsedTime, State.TargetTime, SilentEnabled, _chargeRank);
                if (release == ReciteRelease.Continue) return;
                if (release == ReciteRelease.Fizzle)
                {
                    CancelCurrentCast();
                    CastingFizzle.Play(player);
                    return;
                }
                // An early release fires the lighter cast at a surcharge.
                _costMultiplier = 1.3f;
                State.Cancel();
                EndCharge();
                // An early release fires at charge 1 with the 1.3 multiplier; only a failed fire
                // stops the presentation.
                if (!Fire(player, spell, 1f, _chargeRank, out _))
                    StopPresentation();
                _awaitRelease = AttackHeld();
                return;
            }
            if (State.Phase == CastPhase.Channeling)
            {
                // The recite ran out: the spell fires, sustains or goes on to charge—never a
                // second recite of it.
                _recitePower = spell.CastType == SpellCastType.Channeled ? 1.25f : 1f;
                State.Cancel();
                // Sustain, Fire and FireAndAwaitRelease return here. Any other answer falls
                // through into charging with _chargeStart reset, so the recite time is not counted
                // as charge.
                switch (CastTransitionRules.AfterRecite(spell, held))
                {
                    case ReciteEnd.Sustain:
                        BeginSustain(player, spell);
                        return;
                    case ReciteEnd.Fire:
                        EndCharge();
                        if (!Fire(player, spell, 1f, _chargeRank, out _))
                            StopPresentation();
                        return;
                    case ReciteEnd.FireAndAwaitRelease:
                        EndCharge();
                        if (!Fire(player, spell, 1f, _chargeRank, out _))
                            StopPresentation();
                        _awaitRelease = AttackHeld();
                        return;
                }
                _chargeStart = Time.time;
                State.StartCast(spell, CastPhase.Charging, 0f);
                Present(player, spell, CastPhase.Charging);
            }

            // A charge is paid as it grows; a charge that cannot be afforded, or that has been held
            // at its maximum for too long, is released.
            bool pastMax = false;
            if (CastTransitionRules.Charges(spell, held))
            {
                // Payments must leave the full cast cost in the pool. With 50 mana, a cost of 20
                // and 5 owed, 50 − 20 = 30 covers it; with 22 mana only 2 is spare, the payment
                // fails and the charge is released.
                float target = MagicChargeRules.Target(Time.time - _chargeStart, _chargeRank);
                // While a dual second cast is held, the reserve and the upkeep below use 1.2 times
                // the base cost.
                float finalCost = _castCost * DualMultiplier;
                float attempt = MagicChargeRules.ManaOwed(target, finalCost, _paid);
                bool failed = false;
                if (attempt > 0f)
                {
                    if (Mana.CurrentMana - finalCost >= attempt && Mana.TryConsume(attempt))
                        _paid += attempt;
                    else failed = true;
                }
                _charge = MagicChargeRules.ChargeFromPaid(_paid, finalCost);
                // At the maximum (within 0.01) an upkeep of a quarter of the cost per second is
                // drawn, so a cost of 20 costs 5 mana a second. It is not added to _paid and so is
                // not refunded, and six seconds at the maximum force a release.
                if (_charge >= MagicChargeRules.MaxCharge(_chargeRank) - 0.01f)
                {
                    if (_maxSince < 0f) _maxSince = Time.time;
                    float hold = finalCost * 0.25f * Time.deltaTime;
                    if (!(Mana.CurrentMana - finalCost >= hold && Mana.TryConsume(hold))) failed = true;
                    pastMax = Time.time - _maxSince >= 6f;
                }
                else _maxSince = -1f;
                // A failed payment or upkeep releases the charge just as timing out at the maximum
                // does.
                pastMax |= failed;
                if (!pastMax)
                {
                    // A charge that is still growing only refreshes the preview and the
                    // presentation this frame.
                    _preview.Show(player, spell, MagicChargeRules.Heat(_charge, _chargeRank), _charge, false,
                        MagicPowerColor.OfCharge(spell, _charge, false, 0f, _chargeRank));
                    UpdatePresentation(_charge, MagicChargeRules.Heat(_charge, _chargeRank));
                    return;
                }
            }
            else if (CastTransitionRules.KeepsWaiting(spell, held, Time.time - _chargeStart)) { return; }

            // Charge and paid mana are captured before EndCharge resets them.
            float charge = _charge, charged = _paid;
            _paid = 0f;
            State.Cancel();
            EndCharge();
            // EndCharge has just cleared the hold, so a forced release marks the button as needing
            // to go up before another cast.
            if (_hold == HoldSource.None && pastMax) _awaitRelease = true;
            // Fire spends the base cost separately from the charge already paid; the reserve kept
            // above is what leaves that cost in the pool.
            if (!Fire(player, spell, charge, _chargeRank, out string failure))
            {
                // A release that cannot fire gets its reason and a full refund.
                StopPresentation();
                // Only the charge payments are restored here.
                Mana.Restore(charged);
                MagicAimIndicator.Failure(player, spell, failure);
            }
            _awaitRelease = _awaitRelease || AttackHeld();
        }

        /// <summary>Drops the charging session's own state, not the queued cast's.</summary>
        private void EndCharge()
        {
            // Clears only the hold's own fields and the preview; callers end the State cast and
            // the presentation themselves.
            _hold = HoldSource.None;
            _chargeSpell = null;
            _charge = 1f;
            _paid = 0f;
            _maxSince = -1f;
            _preview.Clear();
        }

        #endregion

        /// <summary>
        /// Order matters: the second cast is refunded and ended while _player still points at the
        /// old character, then the primary is cancelled, and only then are state and mana reset to
        /// the new maximum.
        /// </summary>
        public void ResetForCharacter(float maximumMana)
        {
            EndSecond(_player, refund: true);
            CancelCurrentCast();
            SelectedSpell = null;
            _scrollSelection = false;
            _supportTarget = null;
            _supportInput = false;
            State.Reset();
            Mana.Reset(maximumMana);
        }

        /// <summary>
        /// Ends the primary cast in a fixed order: grasp, remote request, utility sessions (unless
        /// the caller passes false, as the grasp paths do), cooldown, refund, state, presentation,
        /// and finally the sustained effect.
        /// </summary>
        public void CancelCurrentCast(bool cancelUtilities = true)
        {
            EndGravityGrasp();
            _remoteUtility?.Cancel();
            if (cancelUtilities) PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.CancelAll(_player);
            // Captured before State.Cancel and EndCharge clear both sources.
            MagicSpellDefinition finished = State.ActiveSpell ?? _chargeSpell;
            bool closesBeam = _sustainOpened;
            _sustainOpened = false;
            // Cooldown applies only when a sustained round actually ran.
            if (_sustainSucceeded && finished != null)
                State.SetCooldown(finished.Id, TalentCooldown(_player, finished));
            _sustainSucceeded = false;
            // Only unspent charge payments are refunded; sustain rounds are consumed one by one
            // and never enter _paid.
            if (_paid > 0f) Mana.Restore(_paid);
            State.Cancel(); _supportTarget = null; EndCharge();
            _recitePower = _costMultiplier = 1f;
            // A button still held after a cancel must be released before it casts again.
            _awaitRelease = AttackHeld();
            StopPresentation();
            // The sustained effect is closed last, and an exception is logged so that the cancel
            // itself always completes.
            if (closesBeam && finished != null)
            {
                try { SpellExecutor.EndSustained(_player, finished.Id); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            _focus = null;
        }

        /// <summary>
        /// Per-frame tick in this order: chronosphere suspension, talent, mana, state and session
        /// timers, release tracking, interruption, the second cast, and then the primary's sustain,
        /// hold or unheld recite.
        /// </summary>
        public void Update(Player player, float deltaTime)
        {
            // While suspended nothing ticks, including mana and cooldowns, and the controller's
            // own timers are shifted forward.
            if (SuspendForChronosphere(player, deltaTime)) return;
            if (_talentState != null && player != null) _talentState.Tick(player);
            Mana.Tick(deltaTime);
            State.Tick(deltaTime);
            PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.Tick(player, deltaTime);
            if (_awaitRelease && !AttackHeld()) _awaitRelease = false;

            bool usable = player != null && !player.IsDead();
            // Anticlick cancels only when something is running: a primary, a second cast or a
            // utility session.
            bool cancelled = usable
                && (IsActive || _second != null || PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.Has(player, null))
                && InputAllowed() && AnticlickHeld();
            // Stagger, teleport, blocked input or a lost focus interrupt a running primary, unless
            // an anticlick cancel already applies.
            bool interrupted = usable && !cancelled && IsActive
                && (player.IsStaggering() || player.IsTeleporting() || !InputAllowed() || !MagicActionProvider.HasMagicFocus(player));
            CastInterrupt interrupt = CastTransitionRules.Interrupt(usable, cancelled, interrupted);
            // Death and an anticlick end both casts with refunds; an interrupt cancels only the
            // primary, leaving the second to UpdateSecond's own checks on a later frame.
            if (interrupt == CastInterrupt.Dead) { EndSecond(player, refund: true); CancelCurrentCast(); return; }
            if (interrupt == CastInterrupt.Cancelled) { EndSecond(player, refund: true); CancelCurrentCast(); CastingFizzle.Play(player); return; }
            if (interrupt == CastInterrupt.Interrupted) { CancelCurrentCast(); return; }

            // The second cast updates before the primary branches, which return early.
            UpdateSecond(player);

            if (State.Phase == CastPhase.Sustaining)
            {
                UpdateSustain(player); return;
            }

            if (_hold != HoldSource.None)
            {
                UpdateCharge(player);
                return;
            }

            // A recite started without a hold completes of itself.
            if (State.Phase != CastPhase.Idle && State.ActiveSpell != null && State.ElapsedTime >= State.TargetTime)
            {
                MagicSpellDefinition spell = State.ActiveSpell;
                State.Cancel();
                _recitePower = spell.CastType == SpellCastType.Channeled ? 1.25f : 1f;
                if (MagicCastingParityRules.IsSustained(spell))
                {
                    BeginSustain(player, spell);
                    return;
                }
                if (!Fire(player, spell, 1f, _chargeRank, out string reason))
                {
                    StopPresentation();
                    MagicAimIndicator.Failure(player, spell, reason);
                }
            }
        }

        /// <summary>
        /// The support flag picks the binding read for both the anticlick and the attack button.
        /// </summary>
        private bool AnticlickHeld() => _input.AnticlickHeld(_supportInput);
        private bool AttackHeld() => _input.AttackHeld(_supportInput);
        /// <summary>
        /// Input also counts as blocked while the chronosphere holds the local player.
        /// </summary>
        private bool InputAllowed() => _input.Allowed && !PRIRONOR.Magic.Execution.Net.ChronosphereRpc.Holds(Player.m_localPlayer);
        /// <summary>
        /// Each start time moves forward by the suspended frame, so elapsed readings skip the
        /// pause; a charge that started at 10 and sat out 2 suspended seconds reads as if it
        /// started at 12. _maxSince moves only when set.
        /// </summary>
        private bool SuspendForChronosphere(Player player, float deltaTime)
        {
            if (!PRIRONOR.Magic.Execution.Net.ChronosphereRpc.Holds(player)) return false;
            _chargeStart += deltaTime; _secondStart += deltaTime;
            if (_maxSince >= 0f) _maxSince += deltaTime;
            return true;
        }

        /// <summary>
        /// Ordered checks for any new primary cast; the first failure sets its reason key. The
        /// spell is output as soon as the catalog finds it, even when a later check fails.
        /// </summary>
        private bool Validate(Player player, string spellId, int primarySchoolRank, int secondarySchoolRank,
            bool isLearned, out MagicSpellDefinition spell, out string reasonKey)
        {
            spell = null;
            reasonKey = string.Empty;
            if (player == null || player.IsDead() || player.IsTeleporting())
            {
                reasonKey = "magic_error_player_dead"; return false;
            }
            if (!InputAllowed() || !MagicActionProvider.HasMagicFocus(player))
            { reasonKey = "magic_interrupted"; return false; }
            if (!MagicSpellCatalog.TryGet(spellId, out spell))
            {
                reasonKey = "magic_error_invalid_spell"; return false;
            }
            // Every catalog hit is tracked by the aim indicator, including one refused further on.
            MagicAimIndicator.Track(spell);
            if (!MagicExecutionRules.HasExecutor(spell))
            {
                reasonKey = "magic_error_effect_not_ready";
                return false;
            }

            // One cast at a time: a held charge or a pending remote utility blocks another.
            if (_hold != HoldSource.None || _remoteUtility != null) { reasonKey = "magic_error_already_casting"; return false; }

            // Mana, cooldown, learning and phase checks are left to the transition rules, measured
            // against the focus-adjusted cost.
            return CastTransitionRules.CanInitiateCast(spell, Mana, State,
                primarySchoolRank, secondarySchoolRank, isLearned, out reasonKey, CastFocus.ManaCost(player, spell));
        }

        /// <summary>
        /// Final effect boundary for the primary. It re-checks the caster, sends "vinculo_vital" to
        /// the remote path, prices the cast, runs the effect inside the mana transaction and then
        /// launches, cools down and records it.
        /// </summary>
        private bool Fire(Player player, MagicSpellDefinition spell, float charge, int schoolRank, out string reasonKey)
        {
            reasonKey = string.Empty;
            if (player == null || player.IsDead() || player.IsTeleporting() || !InputAllowed()) { reasonKey = "magic_interrupted"; return false; }
            // A directed support cast fails if its ally is no longer a valid target.
            if (_supportInput && !DirectedSupportTarget.Valid(player, _supportTarget, spell))
            { reasonKey = "magic_support_lost_ally"; return false; }
            // The remote path returns as soon as the request is registered; payment, cooldown and
            // presentation happen in the request callbacks.
            if (TryRemoteUtility(player, spell, schoolRank, charge, _castCost * _costMultiplier, CastFocus.Power(player, spell) * _recitePower, _supportInput ? _supportTarget : null, false)) { _recitePower = _costMultiplier = 1f; return true; }
            if (!PrepareUtilityCost(player, spell, schoolRank, out reasonKey)) return false;
            MagicTalentCast talent = MagicTalentCapstone.Prepare(player, spell, _supportInput ? _supportTarget : null);
            // For example, a base cost of 20, an early-release multiplier of 1.3 and a talent cost
            // of 0.5 give 13.
            float finalCost = _castCost * _costMultiplier * (talent != null ? talent.Cost : 1f);
            // Any failed stage inside reports an outcome instead of an exception.
            bool effectDeferred = false;
            CastEffectOutcome effect = CastEffectTransaction.Execute(Mana, finalCost, () =>
                SpellExecutor.Execute(player, spell, out effectDeferred, CastFocus.Power(player, spell) * _recitePower, charge, schoolRank, _supportInput ? _supportTarget : null, finalCost / spell.ManaCost, talent));
            // Both multipliers reset whether or not the effect succeeded.
            _recitePower = _costMultiplier = 1f;
            if (effect != CastEffectOutcome.Succeeded) { reasonKey = FailureReason(effect); return false; }
            LaunchPresentation(player, spell);
            // Session utilities keep their own cooldowns.
            if (!UtilitySpellRules.IsSession(spell.Id)) State.SetCooldown(spell.Id, TalentCooldown(player, spell));
            if (spell.Id == "fertilidad") Execution.Utility.UtilityCooldownStore.Finish(player, spell.Id, spell.Cooldown);
            // The flag passed is the inverse of whether the effect was deferred.
            CastFocus.RecordSuccessfulCast(player, spell, !effectDeferred);
            return true;
        }

        /// <summary>
        /// Maps an outcome to a reason key; anything other than an invalid request or low mana
        /// reads as no effect.
        /// </summary>
        private static string FailureReason(CastEffectOutcome outcome)
        {
            if (outcome == CastEffectOutcome.InvalidRequest) return "magic_error_invalid_spell";
            if (outcome == CastEffectOutcome.InsufficientMana) return "magic_error_low_mana";
            return "magic_error_no_effect";
        }

        internal bool GravityGraspActive => _grasp?.Active ?? false;
        internal float GravityGraspDistance => _grasp?.Distance ?? 0f;
        internal string GravityGraspLabel => _grasp?.Label;

        /// <summary>
        /// A grasp exists only during a "presa_gravitatoria" sustain by the local player. It is
        /// created once and then reused, and its Active flag is the result.
        /// </summary>
        internal bool EnsureGravityGrasp(Player player, int rank)
        {
            if (State.Phase != CastPhase.Sustaining || State.ActiveSpell?.Id != "presa_gravitatoria" || player != Player.m_localPlayer)
                return false;
            if (_grasp == null) _grasp = GravityGraspCaster.Begin(player, Mana, rank);
            return _grasp?.Active ?? false;
        }

        /// <summary>
        /// Drives the grasp sustain in place of the round-based sustain. Release, a failed start or
        /// a failed tick cancels without stopping utility sessions. Success is copied from Holding
        /// on each tick, so the cooldown follows the last tick's value.
        /// </summary>
        private void UpdateGravityGrasp(Player player)
        {
            bool held = _hold == HoldSource.Key ? _input.KeyHeld(_key) : AttackHeld();
            if (!held) { CancelCurrentCast(false); return; }
            if (!EnsureGravityGrasp(player, _chargeRank))
            {
                MagicAimIndicator.Failure(player, State.ActiveSpell, "magic_error_no_effect");
                CancelCurrentCast(false);
                return;
            }
            if (!_grasp.Tick()) { CancelCurrentCast(false); return; }
            _sustainSucceeded = _grasp.Holding;
        }

        private void EndGravityGrasp()
        {
            _grasp?.Stop();
            _grasp = null;
        }

        /// <summary>
        /// Captures everything one operation needs: talent state, support target and input, player,
        /// rank, focus cost and reset multipliers. It also attaches this controller to the player's
        /// casting lifetime.
        /// </summary>
        private void BindOperation(Player player, MagicSpellDefinition spell, int rank, Character supportTarget = null)
        {
            _talentState = MagicTalentCapstone.Attach(player);
            _supportTarget = supportTarget;
            _supportInput = supportTarget != null;
            _player = player;
            _focus = player.GetCurrentWeapon();
            _chargeRank = rank;
            _castCost = CastFocus.ManaCost(player, spell);
            _recitePower = _costMultiplier = 1f;
            _sustainSucceeded = false;
            CastingLifetime.Attach(player, this);
        }

        private float ReciteDuration(Player player, MagicSpellDefinition spell) => CastTiming.ReciteDuration(player, spell);

        /// <summary>Opens a sustained cast and runs its first round at once.</summary>
        private void BeginSustain(Player player, MagicSpellDefinition spell)
        {
            // The sustain's target time is its maximum at the bound rank; _sustainNext of 0 lets
            // UpdateSustain run the first round immediately.
            State.StartCast(spell, CastPhase.Sustaining, MagicCastingParityRules.SustainMaximum(spell.Id, _chargeRank));
            _chargeSpell = spell; _sustainNext = 0f;
            Present(player, spell, CastPhase.Sustaining);
            UpdateSustain(player);
        }

        /// <summary>
        /// Runs one sustain frame: it ends on release or timeout, and a due round pays, executes
        /// and records; a failed round is refunded and ends the cast.
        /// </summary>
        private void UpdateSustain(Player player)
        {
            MagicSpellDefinition spell = State.ActiveSpell;
            if (spell.Id == "presa_gravitatoria") { UpdateGravityGrasp(player); return; }
            bool held = _hold == HoldSource.Key ? _input.KeyHeld(_key) : AttackHeld();
            float t = State.ElapsedTime, max = MagicCastingParityRules.SustainMaximum(spell.Id, _chargeRank);
            // Releasing, or running out of time, ends the sustained cast.
            if (!held || (max > 0f && t >= max)) { CancelCurrentCast(); return; }
            if (t < _sustainNext) return;
            _sustainNext = t + MagicCastingParityRules.SustainInterval(spell.Id);
            // Each round's cost is consumed before executing and restored if the effect fails; a
            // dual second makes it 1.2 times dearer.
            float owed = MagicCastingParityRules.SustainCost(spell.Id, _castCost, t, _chargeRank) * DualMultiplier;
            if (!Mana.TryConsume(owed)) { CancelCurrentCast(); return; }
            // The first round is the one that opens the sustained effect.
            bool opens = !_sustainOpened; _sustainOpened = true;
            bool ok; bool deferred = true;
            try { ok = SpellExecutor.ExecuteSustained(player, spell, out deferred, CastFocus.Power(player, spell) * MagicPowerRules.SchoolPower(_chargeRank) * _recitePower * MagicCastingParityRules.SustainPower(spell.Id), opens); }
            catch (Exception ex) { Debug.LogException(ex); ok = false; }
            if (!ok) { Mana.Restore(owed); CancelCurrentCast(); return; }
            _sustainSucceeded = true;
            // Focus wear and the accent happen only on the opening round.
            if (opens) { CastFocus.Wear(player, spell); CastingPresentationView.For(player)?.Accent(spell); }
            if (!deferred)
                MagicProgressionRuntime.RecordUsefulCast(player, spell);
            // Reserve experience follows the mana actually spent in each round.
            MagicProgressionRuntime.RecordReserveExperience(player, owed);
        }

        /// <summary>Opens the cast's presentation for its current phase.</summary>
        private void Present(Player player, MagicSpellDefinition spell, CastPhase phase)
        {
            // Offensive spells reveal a concealed caster as soon as their presentation opens.
            if (spell != null && spell.Role == SpellRole.Offensive) ActorConcealment.Reveal(player);
            if (player != null && spell != null && SpellPresentationRules.FacesAimOnStart(spell.Id)) player.FaceLookDirection();
            _presentation = CastingPresentationView.For(player);
            _presentation?.Begin(spell, phase);
        }

        private void UpdatePresentation(float charge, float heat) => _presentation?.SetCharge(charge, heat);
        private void StopPresentation() { _presentation?.Stop(); _presentation = null; }
        /// <summary>
        /// Launching hands the view off, so a later StopPresentation does not cut the launched
        /// animation.
        /// </summary>
        private void LaunchPresentation(Player player, MagicSpellDefinition spell, bool gesture = true)
        {
            if (spell != null && spell.Role == SpellRole.Offensive) ActorConcealment.Reveal(player);
            CastingPresentationView.For(player)?.Launch(spell, gesture);
            _presentation = null;
        }

        internal MagicSpellDefinition PendingUtilitySpell => _remoteUtility?.Spell;

        /// <summary>
        /// Only "vinculo_vital" goes remote. The request is registered as current before
        /// TryPrepareRemote, so its callbacks find it even if they fire at once; an unprepared
        /// request is dropped only if it is still the current one.
        /// </summary>
        private bool TryRemoteUtility(Player player, MagicSpellDefinition spell, int rank, float charge, float cost, float focusPower, Character supportTarget = null, bool asSecond = false)
        {
            if (spell.Id != "vinculo_vital") return false;
            // Power is focus power times school power times the power of the charge.
            MagicCastContext ctx = new MagicCastContext(focusPower * MagicPowerRules.SchoolPower(rank) * MagicChargeRules.PowerOfCharge(charge), charge, rank);
            ctx.SupportTarget = supportTarget;
            ctx.HasSupportTarget = supportTarget != null;
            ctx.ManaCostFactor = cost / spell.ManaCost;
            RemoteUtilityRequest request = new RemoteUtilityRequest(this, player, spell, rank, charge, cost, focusPower, supportTarget, asSecond);
            _remoteUtility = request;
            bool prepared = Execution.Spells.VitalLinkSpell.TryPrepareRemote(player, spell, ctx, request.Ready, request.Committed, request.Uncertain);
            if (!prepared && ReferenceEquals(_remoteUtility, request)) _remoteUtility = null;
            return prepared;
        }

        /// <summary>
        /// Starts a second spell while the first cast is active: a quick or uncharged second cast
        /// fires at once, a dual or sustained one is held open on its own key.
        /// </summary>
        public bool TryCastSecond(Player player, string spellId, int primaryRank, int secondaryRank, bool isLearned, KeyCode key, out string reasonKey)
        {
            // Opens a second spell beside an active primary. Quick and uncharged kinds fire at
            // once; dual and sustained kinds stay open on their own key.
            reasonKey = string.Empty;
            MagicSpellDefinition first = State.ActiveSpell ?? _chargeSpell;
            // A second cast needs an active primary with a known spell.
            if (!IsActive || first == null || player == null) return false;
            reasonKey = "magic_error_already_casting";
            if (_second != null) return false; // two honest casts at a time, no more
            if (!MagicSpellCatalog.TryGet(spellId, out MagicSpellDefinition spell))
            { reasonKey = "magic_error_invalid_spell"; return false; }
            if (spell == first) return false; // the same spell does not stack on itself
            // The gravity grasp is never part of a second cast.
            if (spell.Id == "presa_gravitatoria" || first.Id == "presa_gravitatoria") return false;
            if (!MagicExecutionRules.HasExecutor(spell))
            { reasonKey = "magic_error_effect_not_ready"; return false; }
            if (!MagicLearningRules.CanCast(isLearned, primaryRank, secondaryRank, spell, out reasonKey)) return false;
            // The cooldown is checked here because this path does not go through Validate.
            if (State.IsOnCooldown(spell.Id, out _, out _)) { reasonKey = "magic_error_on_cooldown"; return false; }

            bool firstBusy = State.Phase == CastPhase.Charging || State.Phase == CastPhase.Sustaining;
            // The second cast's kind is read at the first spell's school rank.
            int designRank = MagicProgressionRuntime.GetRank(player, first.School);
            SecondCastKind kind = MagicSecondCastRules.Resolve(QuickSecondEnabled, first, firstBusy, designRank, spell, primaryRank, key != KeyCode.None);
            if (kind == SecondCastKind.None) { reasonKey = "magic_error_already_casting"; return false; }
            // A utility session already running for this spell blocks a second cast of it.
            if (PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.Has(player, spellId)) { reasonKey = "magic_error_already_casting"; return false; }
            float second = CastFocus.ManaCost(player, spell);
            float mult = kind == SecondCastKind.Dual ? 1.2f : QuickSecondCost;
            // The whole multiplied cost must be affordable up front: a base of 20 needs 30 for a
            // quick cast at 1.5, or 24 for a dual.
            if (!ManaRules.CanCast(Mana.CurrentMana, second * mult)) { reasonKey = "magic_error_low_mana"; return false; }

            if (kind == SecondCastKind.Quick || kind == SecondCastKind.Uncharged)
                return FireSecond(player, spell, 1f, primaryRank, second * mult, out reasonKey);

            // Held open: it winds up, or opens against the first cast already running,
            // charged or not; it is spent (and maybe cast) when the second key lets go
            _second = spell; _secondKey = key; _secondDual = kind == SecondCastKind.Dual;
            // Only a dual, non-sustained second charges; every other held second runs as a sustain
            // in UpdateSecond.
            _secondCharging = _secondDual && !MagicCastingParityRules.IsSustained(spell);
            _secondStart = Time.time; _secondNext = 0f; _secondFirst = true;
            _secondOpened = _secondSucceeded = false; _secondPaid = 0f; _secondCharge = 1f; _secondCost = second; _secondRank = primaryRank;
            // A second spell with a minimum channel recites for twice its normal duration, so 1
            // second becomes 2.
            _secondRecite = MagicProjectileRules.HasMinimumChannel(spell) ? ReciteDuration(player, spell) / 0.5f : 0f;
            reasonKey = string.Empty;
            return true;
        }

        /// <summary>Whether the queued second cast is still below its floor: its OWN charge,
        /// not the primary's, or a nested second cast would read a bar the player cannot see.</summary>
        public bool SecondBelowMinimum => CastChargePresentationRules.BelowMinimum(_second, _secondCharging, Time.time - _secondStart, _secondRecite);

        /// <summary>The second cast's own 0–1 charge (0 bare, 1 one full charge), for its own meter.
        /// A mid-charge hold shows its true level, not zero; presentation owns the view basis.</summary>
        public float SecondPresentationCharge => CastChargePresentationRules.Charge(_secondCharge, _secondRank);
        /// <summary>
        /// Heat of the second cast's own uniform charge at its own rank.
        /// </summary>
        public float SecondPresentationHeat =>
            MagicChargeRules.Heat(SecondPresentationCharge, _secondRank);

        /// <summary>How many full charges the second cast may draw (its rank).</summary>
        public int SecondPresentationRank => _secondRank;

        /// <summary>The second cast's own reading, by id, for its own bar.</summary>
        private bool TryGetSecondProgress(string spellId, out ActionCastPhase phase, out float progress)
        {
            // Reads the second cast's phase from Time.time, because it does not run through
            // CastState.
            phase = ActionCastPhase.None; progress = 0f;
            if (_second == null || !string.Equals(_second.Id, spellId, StringComparison.OrdinalIgnoreCase)) return false;
            if (_secondCharging)
            {
                if (Time.time - _secondStart < _secondRecite)
                {
                    phase = ActionCastPhase.Reciting;
                    // For example, a 2-second window with 0.5 seconds elapsed reads 0.25.
                    progress = (Time.time - _secondStart) / _secondRecite;
                }
                else
                {
                    float max = MagicChargeRules.MaxCharge(_secondRank);
                    phase = ActionCastPhase.Charging;
                    // Same range mapping as ChargeFill, at the second cast's rank.
                    progress = max > 1.001f ? (_secondCharge - 1f) / (max - 1f) : 1f;
                }
            }
            else
            {
                float max = MagicCastingParityRules.SustainMaximum(_second.Id, _secondRank);
                phase = ActionCastPhase.Sustaining;
                // Backwards, as for the first cast: the countdown is the lift draining away.
                progress = max > 0f ? 1f - ((Time.time - _secondStart) / max) : 1f;
            }
            return true;
        }

        /// <summary>
        /// Per-frame driver of the second cast: an interruption refunds and ends it, a charging
        /// second goes to UpdateSecondCharge, and a sustained second runs rounds like
        /// UpdateSustain.
        /// </summary>
        private void UpdateSecond(Player player)
        {
            MagicSpellDefinition spell = _second;
            if (spell == null) return;
            if (player.IsStaggering() || player.IsTeleporting() || !InputAllowed() || !MagicActionProvider.HasMagicFocus(player))
            { EndSecond(player, refund: true); return; }

            bool held = _input.KeyHeld(_secondKey);
            if (_secondCharging) { UpdateSecondCharge(player, spell, held); return; }
            float t = Time.time - _secondStart;
            float max = MagicCastingParityRules.SustainMaximum(spell.Id, _secondRank);
            // Release or timeout ends a sustained second without a refund, because each round was
            // paid as it ran.
            if (!held || (max > 0f && t >= max)) { EndSecond(player, false); return; }
            if (t < _secondNext) return;
            // A dual sustain emits at twice the interval and drinks 1.2 times the cost.
            _secondNext = t + MagicCastingParityRules.SustainInterval(spell.Id) / (_secondDual ? 0.5f : 1f);
            // Round cost uses 1.2 for a dual second and QuickSecondCost otherwise, paid before
            // executing and restored on failure.
            float cost = MagicCastingParityRules.SustainCost(spell.Id, _secondCost, t, _secondRank) * (_secondDual ? 1.2f : QuickSecondCost);
            if (!Mana.TryConsume(cost)) { EndSecond(player, false); return; }
            bool first = _secondFirst; _secondFirst = false; _secondOpened = true;
            bool ok; bool deferred = true;
            // Unlike the primary sustain, the second's power carries no recite bonus.
            try { ok = SpellExecutor.ExecuteSustained(player, spell, out deferred, CastFocus.Power(player, spell) * MagicPowerRules.SchoolPower(_secondRank) * MagicCastingParityRules.SustainPower(spell.Id), first); }
            catch (Exception ex) { Debug.LogException(ex); ok = false; }
            if (!ok) { Mana.Restore(cost); EndSecond(player, false); return; }
            _secondSucceeded = true;
            if (first) CastFocus.Wear(player, spell);
            if (!deferred)
                MagicProgressionRuntime.RecordUsefulCast(player, spell);
            MagicProgressionRuntime.RecordReserveExperience(player, cost);
        }

        /// <summary>
        /// Per-frame charge of a dual second: a recite window first, then staged payment, firing on
        /// release or when a payment cannot be met.
        /// </summary>
        private void UpdateSecondCharge(Player player, MagicSpellDefinition spell, bool held)
        {
            float t = Time.time - _secondStart;
            // Letting go inside the minimum channel refunds the charge and fizzles.
            if (MagicProjectileRules.ReleasedEarly(spell, held, t, _secondRecite)) { EndSecond(player, refund: true); CastingFizzle.Play(player); return; }
            if (t < _secondRecite) return;
            t -= _secondRecite;
            // Draw time advances at half speed after the first quarter second: t = 0 draws 0.25,
            // and t = 1.25 draws 0.25 + 1 × 0.5 = 0.75.
            float drawn = 0.25f + Math.Max(0f, t - 0.25f) * 0.5f;
            // The charge is priced at 1.2 times the base cost, the dual rate.
            float final = _secondCost * 1.2f;
            bool fire = !held;
            // Only chargeable or channel-requiring spells owe mana while drawing; others just wait
            // for release.
            float desired = spell.IsChargeable || MagicProjectileRules.RequiresChannel(spell) ? MagicChargeRules.ManaOwed(MagicChargeRules.Target(drawn, _secondRank), final, _secondPaid) : 0f;
            if (desired > 0f)
            {
                // The same reserve rule as the primary applies, and an unaffordable step fires at
                // once with what was paid.
                if (Mana.CurrentMana - final >= desired && Mana.TryConsume(desired)) _secondPaid += desired;
                else fire = true;
            }
            _secondCharge = MagicChargeRules.ChargeFromPaid(_secondPaid, final);
            if (!fire) return;
            // Values are captured before ClearSecond empties the fields.
            float charged = _secondPaid, charge = _secondCharge; int rank = _secondRank;
            ClearSecond();
            // A failed fire restores the charge payments and shows the reason.
            if (!FireSecond(player, spell, charge, rank, final, out string reason)) { Mana.Restore(charged); MagicAimIndicator.Failure(player, spell, reason); }
        }

        /// <summary>
        /// Fires the second spell with the primary's effect boundary but no support target and no
        /// recite multiplier; it accents the view instead of launching it.
        /// </summary>
        private bool FireSecond(Player player, MagicSpellDefinition spell, float charge, int rank, float cost, out string reasonKey)
        {
            reasonKey = string.Empty;
            if (TryRemoteUtility(player, spell, rank, charge, cost, CastFocus.Power(player, spell), null, true)) return true;
            // For "fertilidad" the prepared amount is priced through the focus, and the caller's
            // multiplier (cost over the plain focus cost, such as 1.5) is kept.
            if (spell.Id == "fertilidad") { float local = PRIRONOR.Magic.Execution.Spells.FertilitySpell.PrepareCost(player, spell, rank); if (local < 0f) { reasonKey = "magic_error_no_effect"; return false; } cost = CastFocus.ManaCost(player, spell, local) * (cost / CastFocus.ManaCost(player, spell)); }
            MagicTalentCast talent = MagicTalentCapstone.Prepare(player, spell, null);
            cost *= talent != null ? talent.Cost : 1f;
            // Same effect boundary as the first cast: nothing is spent or charged unless the
            // effect applies.
            bool effectDeferred = false;
            CastEffectOutcome effect = CastEffectTransaction.Execute(Mana, cost, () =>
                SpellExecutor.Execute(player, spell, out effectDeferred, CastFocus.Power(player, spell), charge, rank, null, cost / spell.ManaCost, talent));
            if (effect != CastEffectOutcome.Succeeded) { reasonKey = FailureReason(effect); return false; }
            if (spell.Role == SpellRole.Offensive) ActorConcealment.Reveal(player);
            CastingPresentationView.For(player)?.Accent(spell);
            if (!UtilitySpellRules.IsSession(spell.Id)) State.SetCooldown(spell.Id, TalentCooldown(player, spell));
            if (spell.Id == "fertilidad") Execution.Utility.UtilityCooldownStore.Finish(player, spell.Id, spell.Cooldown);
            CastFocus.RecordSuccessfulCast(player, spell, !effectDeferred);
            return true;
        }

        /// <summary>
        /// Cooldowns come from CastTiming for this player and spell.
        /// </summary>
        private static float TalentCooldown(Player player, MagicSpellDefinition spell)
        {
            return CastTiming.Cooldown(player, spell);
        }

        /// <summary>
        /// Captures the second's values, clears it, then refunds if asked, starts the cooldown
        /// after a successful round, and closes the sustained effect with any exception logged.
        /// </summary>
        private void EndSecond(Player player, bool refund)
        {
            MagicSpellDefinition spell = _second;
            bool opened = _secondOpened, ok = _secondSucceeded; float paid = _secondPaid;
            ClearSecond();
            if (spell == null) return;
            if (refund && paid > 0f) Mana.Restore(paid);
            // A sustained second cast records its own success here, since the main
            // update only cools down the spell it released at its own end.
            if (ok) State.SetCooldown(spell.Id, TalentCooldown(player, spell));
            if (opened) { try { SpellExecutor.EndSustained(player, spell.Id); } catch (Exception ex) { Debug.LogException(ex); } }
        }

        /// <summary>
        /// _secondStart, _secondNext, _secondCost and _secondRank are left as they are; the next
        /// TryCastSecond overwrites them.
        /// </summary>
        private void ClearSecond()
        {
            _second = null; _secondKey = KeyCode.None;
            _secondCharging = _secondFirst = _secondOpened = _secondSucceeded = _secondDual = false; _secondPaid = 0f; _secondCharge = 1f; _secondRecite = 0f;
        }

        /// <summary>
        /// Whether the cast's CAST button is the support button for THIS tick. Read by
        /// the button's gate AND its consumer together, so the button that sealed off
        /// the build menu is always the one that casts—never two different buttons, or
        /// one frame's open-and-cast reading neither.
        /// </summary>
        internal bool ConsumesSupportButton(Player player)
        {
            // The support button casts only when held, the player can act, no store window is
            // open, no mouse-wheel claim stands above the given level, a magic focus is equipped,
            // and either a support cast is already running from it or the selected spell supports
            // a target.
            return _input.SupportHeld
                && player != null && !player.IsDead() && !player.IsTeleporting() && InputAllowed()
                && !StoreGui.IsVisible() && !PRIRONOR.Foundation.Public.Input.MouseWheelClaims.IsClaimedAbove(50)
                && MagicActionProvider.HasMagicFocus(player)
                && (IsActive && _supportInput
                    || MagicSupportTargetRules.Supports(SelectedSpell?.Id));
        }

        /// <summary>
        /// Turns a support-button press into a directed cast at the ally under aim, instant or
        /// charged according to the spell's cast mode.
        /// </summary>
        internal void PollSupportInput(Player player)
        {
            if (!_input.SupportPressed) return;
            // The scroll selection is validated first, so the gate below reads the current
            // selection.
            MTMagicPlugin.Current?.ScrollSelector?.ValidateSelection();
            if (!ConsumesSupportButton(player)) return;
            MagicSpellDefinition spell = SelectedSpell;
            // A press is ignored while any cast, second cast or release wait is open.
            if (spell == null || IsActive || IsSecondActive || _awaitRelease) return;
            Character target = DirectedSupportTarget.UnderAim(player, spell);
            if (target == null) { MagicAimIndicator.Failure(player, spell, "magic_support_need_ally"); return; }
            MTMagicPlugin plugin = MTMagicPlugin.Current;
            int rank = plugin.GetRank(player, spell.School);
            // Spells without a secondary school reuse the primary school rank.
            int second = spell.SecondarySchool.HasValue ? plugin.GetRank(player, spell.SecondarySchool.Value) : rank;
            bool learned = MagicSpellKnowledge.Knows(player, spell);
            if (MagicCastModeRules.Resolve(spell, MagicActionProvider.ModeOf(spell)) == MagicActivation.Instant)
            {
                if (!TryStartCast(player, spell.Id, rank, second, learned, out string fast, target)) MagicAimIndicator.Failure(player, spell, fast);
                // The selection is restored after TryStartCast cleared it, and the button must go
                // up before it acts again.
                SelectedSpell = spell; _awaitRelease = true;
            }
            else if (Validate(player, spell.Id, rank, second, learned, out _, out string reason)) BeginCharge(player, spell, HoldSource.Click, KeyCode.None, rank, target);
            else MagicAimIndicator.Failure(player, spell, reason);
        }

        /// <summary>
        /// Only "fertilidad" has a prepared cost. A negative result means no effect; otherwise it
        /// replaces this operation's base cost through the focus.
        /// </summary>
        private bool PrepareUtilityCost(Player player, MagicSpellDefinition spell, int rank, out string reason)
        {
            reason = string.Empty;
            if (spell.Id != "fertilidad") return true;
            float cost = PRIRONOR.Magic.Execution.Spells.FertilitySpell.PrepareCost(player, spell, rank);
            if (cost < 0f) { reason = "magic_error_no_effect"; return false; }
            _castCost = CastFocus.ManaCost(player, spell, cost);
            return true;
        }

        /// <summary>
        /// Shares the scroll overlay, so ClearScrollSelection also drops it, and a still-held
        /// attack button does not cast until it is released.
        /// </summary>
        internal void SelectFromWheel(MagicSpellDefinition spell) { SelectFromScroll(spell); _awaitRelease = true; }
    }
}
