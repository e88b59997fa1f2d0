/*
 * Holds one player's weapon art state: the prepared id, cooldown deadlines keyed by definition id,
 * one main execution, and any number of overlapping strike executions. Invoke either starts an
 * instant art at once or records it as prepared, and OnSwing later starts the prepared art if
 * Ready still holds. Start commits stamina, cooldown and training, then runs the form in a
 * coroutine on the plugin host through Run. Strike runs a lighter version through RunStrike, which
 * does not block on the main execution. Both wrappers dispose the form iterator and the execution
 * in finally blocks, and the cancel paths and Dispose tear down whatever is live.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts;

internal sealed class WeaponArtRuntime : System.IDisposable {
    /// <summary>
    /// A stable hash of a fixed marker string, computed once.
    /// </summary>
    internal static readonly int HitMarker = "PRIRONOR.Sword.WeaponArt.v2".GetStableHashCode();
    private readonly SwordPlayerSession _session;
    private readonly IMovementService _movement;
    /// <summary>
    /// Absolute deadlines in Time.timeAsDouble seconds. Entries stay after they expire, and
    /// Remaining clamps past deadlines to zero.
    /// </summary>
    private readonly Dictionary<string, double> _cooldowns = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Strikes in flight, so CancelStrikes and Dispose can reach them; each RunStrike removes its
    /// own entry.
    /// </summary>
    private readonly HashSet<WeaponArtExecution> _strikes = new();
    /// <summary>
    /// Handle for the main execution only, kept so CancelExecution can stop it.
    /// </summary>
    private Coroutine? _running;
    private Kernel.MTSwordPlugin? _host;
    /// <summary>
    /// Non-null while a main art runs. Ready requires null, so only one main art runs at a time.
    /// </summary>
    private WeaponArtExecution? _execution;
    private bool _disposed;

    internal string? PreparedId { get; private set; }
    internal string? RunningId => _execution?.Def.Id;
    internal float ActiveRemaining => _execution?.WindowRemaining ?? 0f;
    internal float ActiveDuration => _execution?.WindowDuration ?? 0f;
    internal Skills.SkillType RunningSkill => _execution?.Def.Skill ?? Skills.SkillType.None;

    internal WeaponArtRuntime(SwordPlayerSession session, IMovementService movement) {
        _session = session;
        _movement = movement;
    }

    /// <summary>
    /// A deadline of 105.5 at time 103 gives 2.5. With no entry, the result is 0.
    /// </summary>
    internal float Remaining(WeaponArtDefinition d) =>
        _cooldowns.TryGetValue(d.Id, out double until)
            ? Mathf.Max(0f, (float)(until - Time.timeAsDouble)) : 0f;

    /// <summary>
    /// A non-negative Style reads sword style progress; a negative Style reads weapon mastery for
    /// d.Mastery.
    /// </summary>
    internal int RankFor(WeaponArtDefinition d) => d.Style >= 0
        ? _session.Progress.RankFor((SwordStyle)d.Style)
        : _session.WeaponMastery.Rank(d.Mastery);

    internal bool Known(WeaponArtDefinition d) => RankFor(d) >= d.Rank;

    /// <summary>
    /// Every condition must hold; the stamina check uses the talent-adjusted cost.
    /// </summary>
    internal bool Ready(WeaponArtDefinition d) =>
        !_disposed && WeaponArtExecution.Valid(_session.Player, d) && Known(d)
        && d.Form.CanStart(_session.Player) && Remaining(d) <= 0f
        && _session.Player.HaveStamina(WeaponTalents.Cost(_session.Player, d.Stamina))
        && _execution == null;

    /// <summary>Selecting a non-instant technique leaves a visible preparation, not a cast.</summary>
    internal bool Invoke(WeaponArtDefinition d, out string message) {
        // Invoking the prepared art again toggles it off. This is checked before Ready, so
        // cancelling works even when the art is on cooldown.
        if (PreparedId == d.Id) {
            CancelPreparation();
            message = "tech_cancelled";
            return true;
        }
        // Picks the most specific reason: locked first, then cooldown, then a general refusal.
        if (!Ready(d)) {
            message = !Known(d) ? "tech_locked"
                : Remaining(d) > 0f ? "tech_cooldown" : "tech_unavailable";
            return false;
        }
        // An instant art starts at once, except knife_deadly_rhythm, which is prepared like a
        // non-instant art.
        if (d.Instant && d.Id != "knife_deadly_rhythm") {
            bool activated = Start(d);
            message = activated ? "posture_activated" : "tech_unavailable";
            return activated;
        }
        // Nothing is spent here; stamina and cooldown are charged only when OnSwing reaches Start.
        PreparedId = d.Id;
        _session.RefreshPreparationVisual();
        message = "tech_prepared";
        return true;
    }

    /// <summary>
    /// A positive echoes value replaces the form's own pulse count.
    /// </summary>
    internal bool Strike(WeaponArtDefinition d, int echoes = 0) {
        _host = Kernel.MTSwordPlugin.Current;
        // Unlike Ready, this path checks neither the cooldown nor a running main execution, so
        // strikes can overlap both.
        float cost = WeaponTalents.Cost(_session.Player, d.StrikeCost());
        if (_disposed || _host == null || !WeaponArtExecution.Valid(_session.Player, d)
            || !Known(d) || !_session.Player.HaveStamina(cost)) return false;
        WeaponArtExecution e = new(_session, d) {
            Pulses = echoes > 0 ? echoes : d.Form.StrikePulses(d, RankFor(d)),
            Silent = true
        };
        // Position and facing are captured now, before the swing delay. Run captures them only
        // after its delay.
        e.Capture();
        _session.Player.UseStamina(cost);
        // Only the FullStaminaWithCooldown charge puts the art on cooldown.
        if (WeaponArtUseRules.StrikeStartsCooldown(d.StrikeCharge))
            _cooldowns[d.Id] = Time.timeAsDouble + WeaponTalents.Cooldown(
                _session.Player, d.Skill, d.Cooldown);
        // Training gives 1 here versus 2 in Start.
        _session.TrainWeapon(d.Mastery, 1);
        _strikes.Add(e);
        // The coroutine handle is not kept; the strike is reachable only through _strikes.
        _host.StartCoroutine(RunStrike(e, _session.Player.GetCurrentWeapon()));
        return true;
    }

    private System.Collections.IEnumerator RunStrike(
        WeaponArtExecution e, ItemDrop.ItemData weapon) {
        System.Collections.IEnumerator? form = null;
        try {
            yield return WeaponArtExecution.SwingDelay;
            // The strike is abandoned if the equipped weapon changed during the delay, compared by
            // reference with the item held when Strike ran.
            if (!e.ValidNow || !ReferenceEquals(e.Player.GetCurrentWeapon(), weapon)) yield break;
            e.Def.Form.BeforeStrike(e);
            form = e.Def.Form.Execute(e);
            // The weapon is rechecked before every step of the form, not only once at the start.
            while (e.ValidNow && ReferenceEquals(e.Player.GetCurrentWeapon(), weapon)
                   && form.MoveNext()) yield return form.Current;
        } finally {
            // The nested finally makes sure the execution is disposed and leaves _strikes even if
            // disposing the form throws.
            try { (form as System.IDisposable)?.Dispose(); }
            finally { e.Dispose(); _strikes.Remove(e); }
        }
    }

    internal void CancelStrikes(string id) {
        // Matching strikes are only disposed here. Removal is left to each RunStrike finally
        // block, because removing inside this foreach would invalidate the enumerator.
        foreach (WeaponArtExecution e in _strikes)
            if (System.StringComparer.Ordinal.Equals(e.Def.Id, id)) e.Dispose();
    }

    internal void OnSwing() {
        // The catalogue is tried first, then the action list.
        var d = WeaponArtCatalog.Find(PreparedId) as WeaponArtDefinition
            ?? WeaponArtActions.Find(PreparedId);
        // If the art is not Ready, the preparation stays in place; Start clears it on success.
        if (d != null && Ready(d)) Start(d);
    }

    private bool Start(WeaponArtDefinition d) {
        _host = Kernel.MTSwordPlugin.Current;
        if (_host == null || !Ready(d)) return false;
        var e = new WeaponArtExecution(_session, d);
        if (d.Form.Moves) {
            var movement = new WeaponArtMovement(e);
            // If the service refuses, or gives a null or inactive token, the token is released and
            // nothing has been spent yet.
            if (!_movement.TryStart(new MovementRequest(movement, 20),
                    out IMovementToken token) || token == null
                    || !token.IsActive) {
                token?.Dispose();
                return false;
            }
            e.Movement = movement;
            e.Token = token;
        }
        // State is committed only after movement is secured: the execution slot, stamina, cooldown
        // and training.
        _execution = e;
        _session.Player.UseStamina(WeaponTalents.Cost(_session.Player, d.Stamina));
        WeaponTalentModifiers talents = WeaponTalentProvider.Instance.For(
            _session.Player, WeaponTalents.Index(d.Skill));
        // The talent multiplier scales the effect duration. The recovery policy then decides
        // whether the cooldown must cover that window.
        double duration = WeaponArtUseRules.Recovery(d.Recovery, d.Cooldown,
            talents.Cooldown, d.Duration * talents.Duration);
        // The cooldown runs from activation, not from when the form ends.
        _cooldowns[d.Id] = Time.timeAsDouble + duration;
        if (d.Style >= 0) _session.Train((SwordStyle)d.Style, 2);
        else _session.TrainWeapon(d.Mastery, 2);
        CancelPreparation();
        _running = _host.StartCoroutine(Run(e));
        return true;
    }

    private System.Collections.IEnumerator Run(WeaponArtExecution e) {
        System.Collections.IEnumerator? form = null;
        try {
            // Non-instant arts wait for the swing. Capture then records position and facing at
            // release time.
            if (!e.Def.Instant) yield return WeaponArtExecution.SwingDelay;
            if (!e.ValidNow) yield break;
            e.Capture();
            form = e.Def.Form.Execute(e);
            while (e.ValidNow && form.MoveNext()) yield return form.Current;
        } finally {
            try { (form as System.IDisposable)?.Dispose(); }
            finally {
                e.Dispose();
                // The slot is cleared only if it still holds this execution, since CancelExecution
                // may already have cleared or replaced it.
                if (ReferenceEquals(_execution, e)) { _execution = null; _running = null; }
            }
        }
    }

    /// <summary>
    /// Runs at once with no coroutine, stamina or cooldown. The temporary execution is disposed by
    /// the using declaration when the method returns.
    /// </summary>
    internal void Counter(Character attacker) {
        if (WeaponArtCatalog.Find("knife_counter") is not WeaponArtDefinition d
                || !WeaponArtExecution.Valid(_session.Player, d)
                || attacker == null || attacker.IsDead()) return;
        using WeaponArtExecution e = new(_session, d);
        e.Capture();
        // Forward points from the player toward the attacker, flattened.
        Vector3 forward = WeaponArtExecution.Flat(
            attacker.transform.position - e.Position, e.Forward);
        Vector3 target = attacker.GetCenterPoint();
        // Rotating up by ±45° about forward gives two 0.9-long diagonals. Beams from target plus
        // offset to target minus offset cross as an X over the attacker's centre.
        Vector3 right = Quaternion.AngleAxis(
            45f, forward) * Vector3.up * 0.9f;
        Vector3 left = Quaternion.AngleAxis(
            -45f, forward) * Vector3.up * 0.9f;
        WeaponArtVfx.Beam(target + right, target - right, d.Color);
        WeaponArtVfx.Beam(target + left, target - left, d.Color);
        WeaponArtVfx.Wave(e.Player.GetCenterPoint() + forward * 0.6f, forward, d.Color, 1.2f);
        e.Hit(attacker, target, forward);
        Presentation.AtgeirCoatingRelease.Send(e.Player, 6);
    }

    internal void ResetCooldowns(Skills.SkillType skill) {
        // axe_fury keeps its cooldown; every echo art with the matching skill is cleared.
        foreach (WeaponArtDefinition d in MasteryArtCatalog.All)
            if (d.Skill == skill && d.Id != "axe_fury") _cooldowns.Remove(d.Id);
        foreach (var d in EchoArtCatalog.All)
            if (d.Skill == skill) _cooldowns.Remove(d.Id);
    }

    /// <summary>
    /// Uses the talent cooldown directly, without the Recovery policy that Start applies.
    /// </summary>
    internal void FinishPrepared(WeaponArtDefinition definition)
        => _cooldowns[definition.Id] = Time.timeAsDouble
            + WeaponTalents.Cooldown(_session.Player,
                definition.Skill, definition.Cooldown);

    internal void CancelPreparation() {
        PreparedId = null;
        _session.RefreshPreparationVisual();
    }

    /// <summary>
    /// The preparation and execution are cancelled only if they no longer pass Valid. The two
    /// status effects are removed on every call.
    /// </summary>
    internal void EquipmentChanged() {
        var prepared = WeaponArtCatalog.Find(PreparedId) as WeaponArtDefinition
            ?? WeaponArtActions.Find(PreparedId);
        if (prepared != null
                && !WeaponArtExecution.Valid(_session.Player, prepared)) CancelPreparation();
        if (_execution != null
            && !WeaponArtExecution.Valid(_session.Player, _execution.Def)) CancelExecution();
        _session.Player.GetSEMan()?.RemoveStatusEffect(SpearGuardEffect.Hash, quiet: false);
        _session.Player.GetSEMan()?.RemoveStatusEffect(KnifeCounterEffect.Hash, quiet: false);
    }

    internal void CancelEcho() {
        if (WeaponArtActions.Find(PreparedId) != null) CancelPreparation();
        // Only a main execution whose form is EchoForm is cancelled.
        if (_execution?.Def.Form is EchoForm) CancelExecution();
    }

    private void CancelExecution() {
        // After stopping the coroutine, the execution is disposed and cleared here rather than
        // left to Run.
        if (_running != null && _host != null) _host.StopCoroutine(_running);
        _running = null;
        _execution?.Dispose();
        _execution = null;
    }

    public void Dispose() {
        if (_disposed) return;
        // Set first, so Ready and Strike refuse from now on.
        _disposed = true;
        CancelExecution();
        CancelPreparation();
        _cooldowns.Clear();
        foreach (WeaponArtExecution e in _strikes) e.Dispose();
        _strikes.Clear();
        // The status effects are removed only for an existing, owned player.
        if (_session.Player != null && _session.Player.IsOwner()) {
            _session.Player.GetSEMan()?.RemoveStatusEffect(SpearGuardEffect.Hash, quiet: false);
            _session.Player.GetSEMan()?.RemoveStatusEffect(KnifeCounterEffect.Hash, quiet: false);
        }
    }
}
