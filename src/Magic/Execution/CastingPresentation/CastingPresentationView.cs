/*
 * Runs on each humanoid and turns its casting state into runes, a hum, a murmur, a charge preview,
 * staff loop animations and cheer emotes. The owning client is the authority: Begin, SetCharge,
 * Launch and Stop update local state and Publish writes spell, phase, heat, charge and colour into
 * the network object. Every other client polls those keys every 0.1 s in ReadRemote and replays
 * them through the same Begin and Stop calls. Cheer emotes are driven through the shared emote id
 * so that one stop only cancels the cheer this view started. A static list of live views lets
 * ClearAll tear everything down and ResumeAll re-enable it.
 */
namespace PRIRONOR.Magic.Execution.CastingPresentation;

using HarmonyLib;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Kernel;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
/// <summary>
/// Renders the committed state for every client. The caller owns lifetime;
/// this is only presentation underneath him.
/// </summary>
internal sealed class CastingPresentationView : MonoBehaviour {

    /// <summary>
    /// Keys into the network object's data. Publish writes them on the owner and ReadRemote reads
    /// them on other clients, so both sides must use the same strings.
    /// </summary>
    private static readonly int SpellHash = "PRIRONOR.Magic.v2.CastSpell".GetStableHashCode();
    private static readonly int PhaseHash = "PRIRONOR.Magic.v2.CastPhase".GetStableHashCode();
    private static readonly int HeatHash = "PRIRONOR.Magic.v2.CastHeat".GetStableHashCode();
    private static readonly int ChargeHash = "PRIRONOR.Magic.v2.CastCharge".GetStableHashCode();
    private static readonly int ColorHash = "PRIRONOR.Magic.v2.CastColor".GetStableHashCode();
    private static readonly AccessTools.FieldRef<Character, ZNetView> ViewField =
        AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    /// <summary>
    /// Registry of live views. Awake adds each view and OnDestroy removes it, and ClearAll and
    /// ResumeAll walk the list.
    /// </summary>
    private static readonly List<CastingPresentationView> Active = new List<CastingPresentationView>();
    /// <summary>
    /// On a null graphics device, no runes, hum, murmur or charge preview are created.
    /// </summary>
    private static readonly bool IsHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    private Humanoid _body;
    private Player _player;
    private ZNetView _view;
    private HumanoidActionAnimation _motion;
    /// <summary>
    /// Generation of the motion that this view started. Stopping passes it back so a newer motion
    /// started elsewhere is not cancelled.
    /// </summary>
    private int _animationGeneration;
    private ZSyncAnimation _emoteAnimation;
    private Animator _poseAnimator;
    private const float OpeningDelay = 0.2f;
    /// <summary>
    /// A time at which the staff loop should start. A value of 0 means no loop is pending, and
    /// StartDueCastLoop consumes it.
    /// </summary>
    private float _loopDue;
    private string _loopName;
    private int _releaseEmoteId;
    /// <summary>
    /// While this is above 0, a release cheer is playing and Update checks it for interruption or
    /// completion.
    /// </summary>
    private float _releaseCheerUntil;
    private float _releaseCheerSeconds;
    private int _releaseCheerGeneration;
    private bool _resumeCastAfterCheer;
    private MagicSpellDefinition _spell;
    private CastPhase _phase;
    private float _charge = 1f;
    private float _heat;
    /// <summary>
    /// A value of -1 matches no heat block, so the next SetCharge always publishes.
    /// </summary>
    private int _publishedHeat = -1;
    /// <summary>
    /// Starts far in the past so the first launch or accent is never throttled by the 0.12 s gap.
    /// </summary>
    private float _lastLaunchSound = -99f;
    private Color _lastSpellColor = Color.white;
    private readonly ChargePreview _preview = new ChargePreview();
    private readonly HeldCheerPose _chargePose = new HeldCheerPose();
    private float _nextRead;
    private CastingRuneView _runes;
    private CastingHum _hum;
    private CastingMurmur _murmur;
    private int _chargeEmoteId;

    private bool Owns { get { return _view != null && _view.IsValid() && _view.IsOwner(); } }

    /// <summary>
    /// Reuses an existing view or adds one, and re-enables it because ClearAll leaves views
    /// disabled.
    /// </summary>
    internal static CastingPresentationView For(Humanoid player) {
        if (player == null) {
            return null;
        }
        var view = player.GetComponent<CastingPresentationView>() ?? player.gameObject
            .AddComponent<CastingPresentationView>();
        view.enabled = true;
        return view;
    }

    private void Awake() {
        Active.Add(this);
        _body = this.GetComponent<Humanoid>();
        _player = _body as Player;
        // Death stops casting, and OnDestroy removes this handler again.
        _body.m_onDeath += this.Stop;
        _view = ViewField(_body);
        _motion = HumanoidActionAnimation.For(_body);
        _emoteAnimation = this.GetComponent<ZSyncAnimation>();
        _poseAnimator = this.GetComponentInChildren<Animator>();
        // The cheer length must be cached after the animator is found, because it is read from
        // that animator's controller.
        CacheReleaseCheerDuration();
        _chargePose.Preload(_poseAnimator);
        if (!IsHeadless) {
            _runes = this.gameObject.GetComponent<CastingRuneView>() ??
                this.gameObject.AddComponent<CastingRuneView>();
            _hum = new CastingHum(this.transform);
            if (_player != null) {
                _murmur = new CastingMurmur(_player);
            }
        }
    }

    internal void Begin(MagicSpellDefinition spell, CastPhase phase) {

        if (spell == null) {
            this.Stop();
            return;
        }
        // A repeated Begin for the same spell, for example a phase change or ReadRemote replaying
        // it, keeps the runes and the charge cheer. Only the charge preview and hum are cleared,
        // and only when the new phase is not Charging.
        var sameSpell = _spell == spell && _phase != CastPhase.Idle;
        if (!sameSpell) {
            this.CleanupVisuals(true, true);
        }
        else if (phase != CastPhase.Charging) {
            _preview.Clear();
            _hum?.Stop();
        }
        _spell = spell;
        _phase = phase;
        _charge = 1f;
        _heat = 0f;
        _publishedHeat = -1;
        if (!sameSpell && SpellGestureRules.HasReleaseCheer(spell.Id)) {
            this.BeginChargeCheer();
        }
        if (phase == CastPhase.Channeling || phase == CastPhase.Charging) {
            if (!sameSpell) {
                _runes?.Begin(spell);
            }
            // Quick tap means a channeling phase for a spell with a minimum channel time, and it
            // feeds the colour calculation.
            var quickTap = phase == CastPhase.Channeling && MagicProjectileRules.HasMinimumChannel(spell);
            this.UpdateSpellColor(MagicPowerColor.OfCharge(
                spell, 1f, quickTap, 0f, 0));
        }
        else {
            _runes?.Stop();
        }
        if (_player != null && _player == Player.m_localPlayer && phase == CastPhase.Channeling) {
            CastRunePresentation.Show(_player, _lastSpellColor, 3f);
        }
        if (this.Owns) {
            var loops = SpellPresentationRules.LoopsStaff(spell.Id);
            var animation = CastingAnimationCache.Animation(loops, false);
            var started = false;
            var releaseCheer = SpellGestureRules.HasReleaseCheer(spell.Id);
            // Staff loop timing for spells without a release cheer. A new charging cast loops at
            // once, and a new channeling cast defers the loop by OpeningDelay. A same-spell update
            // only restarts the loop when none is pending and no release cheer is playing.
            if (!releaseCheer) {
                if (!sameSpell) {
                    if (phase == CastPhase.Charging) {
                        _loopDue = 0f;
                        _loopName = animation;
                        started = _motion != null && _motion.BeginLoop(animation);
                    }
                    else {
                        _loopDue = Time.time + OpeningDelay;
                        _loopName = animation;
                    }
                }
                else if (_loopDue <= 0f && _releaseCheerUntil <= 0f) {
                    started = _motion != null && _motion.BeginLoop(animation);
                }
            }
            if (started) {
                _animationGeneration = _motion.Generation;
            }
            if (loops) {
                Debug.Log("[PRIRONOR Magic] Pillar animation: " + animation
                    + (started ? " (loop)" : " (not started)"));
            }
            this.Publish();
        }
        _murmur?.SetCharge(0f);
        // The murmur sounds in the channeling, charging and sustaining phases. Every other phase,
        // including Idle, silences it.
        _murmur?.Set(phase == CastPhase.Channeling || phase == CastPhase.Charging || phase == CastPhase.Sustaining);
    }

    internal void SetCharge(float charge, float heat) {
        _charge = charge;
        _heat = heat;
        _murmur?.SetCharge(heat);
        _hum?.Set(_spell != null ? _spell.Id : null, heat);
        // The colour is recomputed here only for an owned view that is not the local player. Other
        // views get their colour through Begin or ReadRemote.
        if (this.Owns && _player != Player.m_localPlayer) {
            this.UpdateSpellColor(MagicPowerColor.OfCharge(
                _spell,
                charge, _phase == CastPhase.Channeling && MagicProjectileRules.HasMinimumChannel(_spell),
                heat, 0));
        }
        // Heat is published in steps of 1/50. For example, 0.414 and 0.418 both round to block 21,
        // so the second call writes nothing and network traffic is limited.
        var heatBlock = Mathf.RoundToInt(heat * 50f);
        if (heatBlock != _publishedHeat) {
            _publishedHeat = heatBlock;
            this.Publish();
        }
    }

    internal void Launch(MagicSpellDefinition spell, bool gesture) {
        var releaseCheer = spell != null && SpellGestureRules.HasReleaseCheer(spell.Id);
        if (releaseCheer) {
            // Drops the charge cheer's id without stopping the emote, so the cleanup below does
            // not cut off the cheer that carries the release.
            this.ReleaseChargeCheerNaturally();
        }
        // Motion is stopped when there is a release cheer or no gesture. Otherwise the running
        // motion is left for the gesture to replace.
        this.CleanupVisuals(true, releaseCheer || !gesture);
        _phase = CastPhase.Idle;
        _spell = null;
        _publishedHeat = -1;
        this.Publish();
        if (spell == null) {
            return;
        }
        if (_player != null && _player == Player.m_localPlayer) {
            var burstColor = MagicPowerColor.UsesHeat(spell) ? _lastSpellColor : MagicPowerColor.Of(spell);
            CastRunePresentation.Show(_player, burstColor, .5f);
        }
        // Launch and Accent share one timestamp, so two launch sounds are always at least 0.12 s
        // apart.
        if (this.Owns && Time.time - _lastLaunchSound >= .12f) {
            _lastLaunchSound = Time.time;
            CastingAnimationCache.LaunchSound(_body, spell.School);
        }
        if (releaseCheer) {
            return;
        }
        if (!gesture) {
            return;
        }
        var gestureKind = SpellGestureRules.For(spell.Id);
        var raise = gestureKind == SpellGesture.Raise;
        // If the gesture cannot play, whether because this client is not the owner, the caster is
        // sitting or attached, or the motion refuses it, the cast motion is stopped instead of
        // being left looping.
        if (!this.Owns
            || !SpellGestureRules.CanGesture(_body.IsSitting(), _body.IsAttached())
            || _motion == null
            || !_motion.PlayGesture(CastingAnimationCache.Animation(raise, true),
            SpellGestureRules.Seconds(gestureKind))) {
            this.StopCastMotion();
        }
        else {
            _animationGeneration = _motion.Generation;
        }
    }

    internal void Accent(MagicSpellDefinition spell) {
        if (spell == null) {
            return;
        }
        if (_player != null && _player == Player.m_localPlayer) {
            CastRunePresentation.Show(_player, MagicPowerColor.Of(spell), .5f);
        }
        if (this.Owns && Time.time - _lastLaunchSound >= .12f) {
            _lastLaunchSound = Time.time;
            CastingAnimationCache.LaunchSound(_body, spell.School);
        }
        // Restarts the cheer from the beginning. If casting is still active once it ends, Update
        // schedules the staff loop again.
        if (SpellGestureRules.HasReleaseCheer(spell.Id) && this.Owns) {
            this.StopReleaseCheer();
            if (_motion != null) {
                _motion.Stop(_animationGeneration);
            }
            _loopDue = 0f;
            this.PlayReleaseCheer();
            _resumeCastAfterCheer = _releaseCheerUntil > 0f && _spell != null && _phase != CastPhase.Idle;
        }
    }

    internal void UpdateSpellColor(Color color) {
        _lastSpellColor = color;
        _runes?.SetColor(color);
        if (_body != null) {
            CastRunePresentation.SetColor(_body, color);
        }
        if (this.Owns) {
            var packed = RuneColorPacking.Pack(color.r, color.g, color.b);
            var zdo = _view.GetZDO();
            // Writes only when the packed colour changes, which avoids a network write on every
            // call.
            if (zdo.GetInt(ColorHash, -1) != packed) {
                zdo.Set(ColorHash, packed);
            }
        }
    }

    internal void ReadLearned(MagicSpellDefinition spell, float duration) {
        _runes?.Read(spell, duration);
    }

    internal void Stop() {
        this.Stop(false);
    }

    internal void Stop(bool keepGesture) {
        // Publishes only when there was something to clear, so repeated Stops, for example from
        // OnDisable and OnDestroy, do not rewrite the data.
        var hadState = _phase != CastPhase.Idle || _spell != null;
        _phase = CastPhase.Idle;
        _spell = null;
        _publishedHeat = -1;
        this.CleanupVisuals(true, !keepGesture);
        if (hadState) {
            this.Publish();
        }
    }

    private void CleanupVisuals(bool stopRunes, bool stopMotion) {
        this.StopChargeCheer();
        this.StopReleaseCheer();
        _preview.Clear();
        _hum?.Stop();
        // The murmur is switched off but not disposed, so it fades out through its Envelope.
        _murmur?.Set(false);
        if (stopRunes) {
            _runes?.Stop();
        }
        _loopDue = 0f;
        if (stopMotion) {
            this.StopCastMotion();
        }
    }

    private void StopCastMotion() {
        _motion?.Stop(_animationGeneration);
        _animationGeneration = 0;
    }

    private void Update() {
        if (_body == null) {
            return;
        }
        if (_body.IsDead()) {
            // Death stops an active cast or cheer once. After that Update returns early every
            // frame until the body is alive again.
            if (_phase != CastPhase.Idle || _releaseCheerUntil > 0f) {
                this.Stop();
            }
            return;
        }
        if (_releaseCheerUntil > 0f) {
            // A motion generation that differs from the one recorded at start means another action
            // took over the animation. An emote id that no longer matches means something else
            // replaced the cheer.
            var cheerInterrupted = !this.Owns
                || _body.IsStaggering()
                || _motion != null && _motion.HasWeaponAttack
                || _body.InDodge()
                || _body.IsSitting()
                || _body.IsAttached()
                || _player != null && (_player.IsTeleporting() || !CastInput.IsAllowed())
                || _motion != null && _motion.Generation != _releaseCheerGeneration
                || _releaseEmoteId != 0 && !this.OwnsNativeCheer(_releaseEmoteId);
            if (cheerInterrupted) {
                this.StopReleaseCheer();
            }
            else if (Time.time >= _releaseCheerUntil) {
                _releaseCheerUntil = 0f;
                if (_resumeCastAfterCheer && _spell != null && _phase != CastPhase.Idle) {
                    _loopName = CastingAnimationCache.Animation(
                        SpellPresentationRules.LoopsStaff(_spell.Id), false);
                    // Setting the due time to now lets StartDueCastLoop below resume the staff
                    // loop in this same frame.
                    _loopDue = Time.time;
                }
                _resumeCastAfterCheer = false;
            }
        }
        this.StartDueCastLoop();
        // Only non-owners poll, at most every 0.1 s.
        if (!this.Owns && Time.time >= _nextRead) {
            _nextRead = Time.time + 0.1f;
            this.ReadRemote();
        }
        // The preview is shown while charging, or while channeling on a non-player. For players it
        // is shown only on clients that do not own the body.
        if (!IsHeadless && _spell != null
            && (_phase == CastPhase.Charging
            || (_player == null && _phase == CastPhase.Channeling))
            && (_player == null || !this.Owns)) {
            _preview.Show(
                _body,
                _spell,
                _heat,
                _charge,
                true,
                _lastSpellColor);
        }
    }

    private void LateUpdate() {
        // Runs after every Update of the frame, so the charge pose ticks after Update has already
        // stopped or changed the cast.
        this.TickChargeCheer();
    }

    private void BeginChargeCheer() {
        if (_spell == null || !SpellGestureRules.HasReleaseCheer(_spell.Id) || _phase == CastPhase.Idle) {
            return;
        }
        if (this.Owns) {
            _chargeEmoteId = this.BeginNativeCheer();
        }
        _chargePose.Begin(_poseAnimator);
    }

    private void StopChargeCheer() {
        _chargePose.Clear();
        if (_chargeEmoteId != 0) {
            this.StopNativeCheer(_chargeEmoteId);
        }
        _chargeEmoteId = 0;
    }

    private void ReleaseChargeCheerNaturally() {
        _chargePose.Clear();
        _chargeEmoteId = 0;
    }

    private void TickChargeCheer() {
        if (_spell == null || !SpellGestureRules.HasReleaseCheer(_spell.Id) || _phase == CastPhase.Idle) {
            return;
        }
        if (_body.IsStaggering() || _body.InDodge() || _motion != null && _motion.HasWeaponAttack
            || _player != null && _player.IsTeleporting()) {
            this.StopChargeCheer();
            return;
        }
        // Remote views always tick the pose. The owner ticks it only while its own cheer emote is
        // still the current one.
        if (!this.Owns || _chargeEmoteId != 0 && this.OwnsNativeCheer(_chargeEmoteId)) {
            _chargePose.Tick();
        }
    }

    /// <summary>
    /// Uses the longest controller clip whose name contains "cheer", plus 0.5 s. For example, a 2.3
    /// s clip gives 2.8 s, and with no such clip the cheer lasts 0.5 s.
    /// </summary>
    private void CacheReleaseCheerDuration() {
        _releaseCheerSeconds = 0f;
        var controller = _poseAnimator != null ? _poseAnimator.runtimeAnimatorController : null;
        if (controller == null) {
            return;
        }
        var clips = controller.animationClips;
        for (var i = 0; i < clips.Length; i++) {
            if (clips[i] != null && clips[i].name.IndexOf("cheer", StringComparison.OrdinalIgnoreCase) >= 0) {
                _releaseCheerSeconds = Mathf.Max(_releaseCheerSeconds, clips[i].length);
            }
        }
        _releaseCheerSeconds += .5f;
    }

    private void PlayReleaseCheer() {
        if (!this.Owns || _emoteAnimation == null || _body.IsDead() || _body.IsStaggering()
            || !SpellGestureRules.CanGesture(_body.IsSitting(), _body.IsAttached())) {
            return;
        }
        _releaseEmoteId = this.BeginNativeCheer();
        if (_releaseEmoteId == 0) {
            return;
        }
        // The generation is recorded so that Update and StopReleaseCheer can tell whether a later
        // motion has replaced this one.
        _releaseCheerGeneration = _motion != null ? _motion.Generation : 0;
        _releaseCheerUntil = Time.time + _releaseCheerSeconds;
    }

    private void StopReleaseCheer() {
        _resumeCastAfterCheer = false;
        if (_releaseCheerUntil <= 0f) {
            return;
        }
        _releaseCheerUntil = 0f;
        // If a newer motion has started, the emote is left alone rather than stopped by this view.
        if (_motion == null || _motion.Generation == _releaseCheerGeneration) {
            this.StopNativeCheer(_releaseEmoteId);
        }
        _releaseEmoteId = 0;
    }

    private void StartDueCastLoop() {
        if (_loopDue <= 0f || Time.time < _loopDue) {
            return;
        }
        _loopDue = 0f;
        if (this.Owns && _spell != null && _phase != CastPhase.Idle
            && _motion != null && !_body.IsStaggering() && _motion.BeginLoop(_loopName)) {
            _animationGeneration = _motion.Generation;
        }
    }

    private int BeginNativeCheer() {
        if (!this.Owns || _player == null) {
            return 0;
        }
        var zdo = _view.GetZDO();
        // Id 0 means "no emote" to every caller, so a stored -1 is skipped from 0 to 1. A result
        // of 0 is only returned by the early exit above.
        var id = zdo.GetInt(ZDOVars.s_emoteID, 0) + 1;
        if (id == 0) {
            id = 1;
        }
        zdo.Set(ZDOVars.s_emote, "cheer");
        zdo.Set(ZDOVars.s_emoteOneshot, true);
        zdo.Set(ZDOVars.s_emoteID, id);
        return id;
    }

    private void StopNativeCheer(int expectedId) {
        if (!this.Owns || _player == null || expectedId == 0) {
            return;
        }
        var zdo = _view.GetZDO();
        // Stops only if the current emote is still this view's cheer. The id is bumped so
        // observers notice the change.
        if (zdo.GetInt(ZDOVars.s_emoteID, 0) != expectedId
            || zdo.GetString(ZDOVars.s_emote, "") != "cheer") {
            return;
        }
        zdo.Set(ZDOVars.s_emote, string.Empty);
        zdo.Set(ZDOVars.s_emoteID, expectedId + 1);
    }

    internal static bool HoldsChannelCheer(Player player) {
        var view = player != null ? player.GetComponent<CastingPresentationView>() : null;
        return view != null && SpellGestureRules.HoldsChannelCheer(
            view._spell != null ? view._spell.Id : null,
            view._phase != CastPhase.Idle,
            view._chargeEmoteId != 0 && view.OwnsNativeCheer(view._chargeEmoteId));
    }

    private bool OwnsNativeCheer(int expectedId) {
        return this.Owns && _view.GetZDO().GetInt(ZDOVars.s_emoteID, 0) == expectedId
            && _view.GetZDO().GetString(ZDOVars.s_emote, "") == "cheer";
    }

    internal static void ClearAll() {
        // Iterates backward because stopping and disabling views can run OnDisable on them. Static
        // caches are cleared only after every view has released its hum and murmur.
        for (var i = Active.Count - 1; i >= 0; i--) {
            var view = Active[i];
            if (view == null) {
                continue;
            }
            view.Stop();
            view._hum?.Dispose();
            view._hum = null;
            view._murmur?.Dispose();
            view._murmur = null;
            view.enabled = false;
            if (view._runes != null) {
                view._runes.enabled = false;
            }
        }
        CastingHum.Clear();
        CastingMurmur.Clear();
        CastingAnimationCache.Clear();
    }

    internal static void ResumeAll() {
        for (var i = 0; i < Active.Count; i++) {
            if (Active[i] != null) {
                // Re-enabling runs OnEnable, which recreates the hum and murmur that ClearAll
                // disposed.
                Active[i].enabled = true;
            }
        }
    }

    private void OnEnable() {
        if (_hum == null && !IsHeadless) {
            _hum = new CastingHum(this.transform);
        }
        if (_murmur == null && _player != null && !IsHeadless) {
            _murmur = new CastingMurmur(_player);
        }
    }

    private void OnDisable() {
        this.Stop();
    }

    private void OnDestroy() {
        this.Stop();
        _hum?.Dispose();
        _hum = null;
        _murmur?.Dispose();
        _murmur = null;
        if (_body != null) {
            _body.m_onDeath -= this.Stop;
        }
        Active.Remove(this);
    }

    internal static bool Reciting(Character character) {
        // True only for the local player while the cast controller reports reciting. A missing
        // plugin or controller counts as false.
        return character == Player.m_localPlayer
            && (MTMagicPlugin.Current?.CastCtrl?.IsReciting ?? false);
    }

    //An ordinary unequip, switch or load cancellation must leave no stale authoritative charge.
    internal void CancelOwned() {
        this.Stop();
        // Stop publishes only when it had state, so this publishes again unconditionally to
        // overwrite whatever was last written.
        if (this.Owns) {
            this.Publish();
        }
    }

    private void Publish() {
        if (!this.Owns) {
            return;
        }
        var zdo = _view.GetZDO();
        zdo.Set(SpellHash, _spell != null ? _spell.Id : string.Empty);
        zdo.Set(HeatHash, _heat);
        zdo.Set(ChargeHash, _charge);
        zdo.Set(PhaseHash, (int) _phase);
        // All five keys are always written together, so a reader never sees a new spell paired
        // with an old phase.
        zdo.Set(ColorHash, RuneColorPacking.Pack(
            _lastSpellColor.r, _lastSpellColor.g, _lastSpellColor.b));
    }

    private void ReadRemote() {
        if (_view == null || !_view.IsValid()) {
            if (_phase != CastPhase.Idle) {
                this.Stop();
            }
            return;
        }
        var zdo = _view.GetZDO();
        var phase = (CastPhase) zdo.GetInt(PhaseHash);
        // An idle phase, a dead body or an unknown spell id each end a remote cast rather than
        // leave stale visuals.
        if (phase == CastPhase.Idle || _body.IsDead()) {
            if (_phase != CastPhase.Idle) {
                this.Stop();
            }
            return;
        }
        var spellId = zdo.GetString(SpellHash, string.Empty);
        if (string.IsNullOrEmpty(spellId) || !MagicSpellCatalog.TryGet(spellId, out var spell)) {
            if (_phase != CastPhase.Idle) {
                this.Stop();
            }
            return;
        }
        if (_spell != spell || _phase != phase) {
            this.Begin(spell, phase);
        }
        _heat = Mathf.Clamp01(zdo.GetFloat(HeatHash));
        // Remote values are clamped before use: heat to 0..1 and charge to 1..5. A missing charge
        // defaults to 1.
        _charge = Mathf.Clamp(zdo.GetFloat(ChargeHash, 1f), 1f, 5f);
        _hum?.Set(_spell.Id, _heat);
        _murmur?.SetCharge(_heat);
        // A missing colour reads as -1 and only a valid packed value recolours the runes, so the
        // existing colour is kept otherwise.
        var color = zdo.GetInt(ColorHash, -1);
        if (RuneColorPacking.IsValid(color)) {
            RuneColorPacking.Unpack(color, out var r, out var g, out var b);
            this.UpdateSpellColor(new Color(r, g, b));
        }
    }
}
