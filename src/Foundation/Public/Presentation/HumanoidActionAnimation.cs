using HarmonyLib;
using UnityEngine;
using ValheimCharacter = global::Character;

namespace PRIRONOR.Foundation.Public.Presentation;

/// <summary>
/// Plays a third-person action on the endpoint that owns a humanoid.  Players
/// already receive the same Animator stream, but their replacement animations
/// frequently use map-driven clips and are not reliable hosted-client commands.
/// </summary>
public sealed class HumanoidActionAnimation : MonoBehaviour
{
    private Humanoid? _body;
    private global::ZSyncAnimation? _animation;
    private Animator? _animator;
    private ZNetView? _view;
    private int[]? _baseline;
    private int _layer = -1;
    private string? _parameter;
    private bool _boolean;
    /// <summary>
    /// Cleared by Stop; Update only tracks and replays loops while this flag is set.
    /// </summary>
    private bool _looping;
    private bool _seenLoop;
    private int _hash;
    private float _started;
    private float _ends;
    /// <summary>
    /// Time a parameter-less attack pose was first seen with no queued Attack; -1 means not
    /// watching.
    /// </summary>
    private float _stuckSince = -1;
    private const float StuckSeconds = 2f;

    private static readonly AccessTools.FieldRef<ValheimCharacter, global::ZSyncAnimation?> AnimationField = PRIRONOR.Foundation.Public.Npc.ValheimAi.ZAnim;
    private static readonly AccessTools.FieldRef<ValheimCharacter, Animator?> AnimatorField = PRIRONOR.Foundation.Public.Npc.ValheimAi.CharacterAnimator;
    private static readonly AccessTools.FieldRef<ValheimCharacter, ZNetView?> ViewField = PRIRONOR.Foundation.Public.Npc.ValheimAi.View;
    private static readonly AccessTools.FieldRef<Humanoid, Attack> AttackField = PRIRONOR.Foundation.Public.Npc.ValheimAi.CurrentAttack;

    public int Generation { get; private set; }

    /// <summary>
    /// Returns the single action adapter for an actor. Game systems communicate
    /// through this component rather than recording independent animation intent.
    /// </summary>
    public static HumanoidActionAnimation? For(Humanoid? body)
    {
        if (body == null)
        {
            return null;
        }

        return body.GetComponent<HumanoidActionAnimation>()
            ?? body.gameObject.AddComponent<HumanoidActionAnimation>();
    }

    private void Awake()
    {
        _body = GetComponent<Humanoid>();

        if (_body == null)
        {
            enabled = false;
            return;
        }

        _body.m_onDeath += Stop;
        _animation = AnimationField(_body);
        _animator = AnimatorField(_body);
        _view = ViewField(_body);
        // One recorded state hash per Animator layer, taken when an action starts, so a later
        // change shows which layer picked it up.
        _baseline = _animator != null ? new int[_animator.layerCount] : new int[0];
    }

    /// <summary>The endpoint allowed to drive this actor.</summary>
    private bool Owns => _view != null && _view.IsValid() && _view.IsOwner();

    /// <summary>True only when this endpoint actually queued a weapon attack.</summary>
    public bool HasWeaponAttack => _body != null && AttackField(_body) != null;

    /// <summary>
    /// Re-requesting the loop that is already running returns true without restarting it, so
    /// callers can repeat this every frame.
    /// </summary>
    public bool BeginLoop(string parameter)
    {
        if (_looping && (_parameter == parameter || _parameter == parameter + "0") && Owns
            && _body != null && !_body.IsDead())
        {
            return true;
        }

        return Begin(parameter, looping: true, seconds: 0f);
    }

    public bool PlayGesture(string parameter, float seconds)
    {
        // NaN, infinite, zero and negative durations are refused, since the end time is Time.time
        // plus this value.
        if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f)
        {
            return false;
        }

        return Begin(parameter, looping: false, seconds: seconds);
    }

    private bool Begin(string parameter, bool looping, float seconds)
    {
        if (!Owns || _animation == null || _animator == null
            || string.IsNullOrEmpty(parameter) || _body!.IsDead())
        {
            return false;
        }

        // A Bool parameter holds the pose until it is cleared; any other parameter must be a
        // trigger.
        var boolean = _animation.HasParameter(parameter, AnimatorControllerParameterType.Bool);

        if (!boolean
            && !_animation.HasParameter(parameter, AnimatorControllerParameterType.Trigger))
        {
            // Chained or randomised clips expose their first entry with a "0" suffix, so the bare
            // name falls back to that trigger.
            var numbered = parameter + "0";

            if (_animation.HasParameter(numbered, AnimatorControllerParameterType.Trigger))
            {
                parameter = numbered;
            }
            else
            {
                return false;
            }
        }

        // The previous action is cleared before the generation bump so its leftover Bool or
        // trigger cannot bleed into the new one.
        ClearActiveState();
        Generation++;

        // Zero is kept free after wrap-around because Stop(int) treats zero as "no generation" and
        // ignores it.
        if (Generation == 0)
        {
            Generation++;
        }

        _parameter = parameter;
        _boolean = boolean;
        _looping = looping;
        // A loop has no deadline; _ends is read only for timed gestures.
        _ends = looping ? 0f : Time.time + seconds;
        MarkLayers();

        if (_boolean)
        {
            _animation.SetBool(_parameter, true);
        }
        else
        {
            _animation.SetTrigger(_parameter);
        }

        return true;
    }

    private void ClearActiveState()
    {
        if (Owns && _animation != null && !string.IsNullOrEmpty(_parameter))
        {
            if (_boolean)
            {
                _animation.SetBool(_parameter!, false);
            }
            else
            {
                _animator?.ResetTrigger(_parameter!);
            }
        }

        // Rapid-fire is cleared even when this endpoint is not the owner.
        if (_animation != null && _animation.HasParameter(
            "attack_rapidfire", AnimatorControllerParameterType.Bool))
        {
            _animation.SetBool("attack_rapidfire", false);
        }

        if (Owns && _animator != null)
        {
            _animator.ResetTrigger("attack_abort");
        }

        _parameter = null;
        _looping = false;
        _ends = 0f;
    }

    private void MarkLayers()
    {
        _layer = -1;
        _hash = 0;
        _seenLoop = false;
        _started = Time.time;

        for (var i = 0; i < _baseline!.Length && i < _animator!.layerCount; i++)
        {
            _baseline[i] = _animator.GetCurrentAnimatorStateInfo(i).fullPathHash;
        }
    }

    /// <summary>Generation-guarded stop used by timed callbacks.</summary>
    public void Stop(int expectedGeneration)
    {
        // A timed callback from an older action carries a stale generation and must not stop the
        // newer one.
        if (expectedGeneration != 0 && expectedGeneration == Generation)
        {
            Stop();
        }
    }

    public void Stop()
    {
        // Nothing is active, so no parameters are reset and the attack cancellation is skipped.
        if (_parameter == null && !_looping)
        {
            return;
        }

        if (Owns && _animation != null)
        {
            if (!string.IsNullOrEmpty(_parameter))
            {
                if (_boolean)
                {
                    _animation.SetBool(_parameter!, false);
                }
                else
                {
                    _animator?.ResetTrigger(_parameter!);
                }
            }

            // Parameters are reset before the pose is aborted, so the recovery does not re-trigger
            // the action.
            AbortPose();
        }

        _parameter = null;
        _looping = false;
        _ends = 0f;
    }

    private void AbortPose()
    {
        // Hands the pose to the shared attack cancellation so the engine's own
        // recovery resets the parameters of the clips actually playing.
        PRIRONOR.Foundation.Public.Npc.NpcAttackControl.CancelCleanly(_body!);
    }

    /// <summary>
    /// Backstop for the one pose nobody else owns. An owned NPC always holds a
    /// queued Attack while it swings, so the attack system resets that pose on its own.
    /// A pose held in attack without any queued Attack is aborted after a short grace period.
    /// </summary>
    private void WatchStuckPose()
    {
        // Only an owned, living actor in an attack pose with no queued Attack is watched; anything
        // else resets the timer.
        if (!Owns || _animation == null || _body!.IsDead() || !_body.InAttack()
            || AttackField(_body) != null)
        {
            _stuckSince = -1f;
            return;
        }

        // The first frame only starts the timer, so a pose is aborted after StuckSeconds of
        // continuous detection.
        if (_stuckSince < 0f)
        {
            _stuckSince = Time.time;
            return;
        }

        if (Time.time - _stuckSince < StuckSeconds)
        {
            return;
        }

        _stuckSince = -1f;
        AbortPose();

        Debug.LogWarning(
            "[MT Foundation] Stuck attack pose without an action; aborted on "
            + _body.name + StuckDetail());
    }

    private string StuckDetail()
    {
        var clip = "?";

        if (_animator != null)
        {
            // Layer 0 is used for the diagnostic only.
            var layer = _animator.GetCurrentAnimatorClipInfo(0);

            if (layer != null && layer.Length > 0 && layer[0].clip != null)
            {
                clip = layer[0].clip.name;
            }

            if (_animator.IsInTransition(0))
            {
                var next = _animator.GetNextAnimatorClipInfo(0);

                if (next != null && next.Length > 0 && next[0].clip != null)
                {
                    clip += " -> " + next[0].clip.name;
                }
            }
        }

        var weapon = _body!.GetCurrentWeapon()?.m_dropPrefab?.name ?? "none";
        return " (clip " + clip + ", weapon " + weapon + ")";
    }

    private void Update()
    {
        if (_body == null)
        {
            return;
        }

        // With no action playing, this component only watches for stuck poses.
        if (_parameter == null)
        {
            WatchStuckPose();

            return;
        }

        _stuckSince = -1f;

        // Ownership loss or death ends the action, and Stop resets the parameters only while still
        // owner.
        if (!Owns || _body == null || _body.IsDead())
        {
            Stop();

            return;
        }

        if (!_looping)
        {
            if (Time.time >= _ends)
            {
                Stop();
            }

            return;
        }

        // Boolean controllers already own their stable loop state.
        if (_boolean || _animator == null)
        {
            return;
        }

        var elapsed = Time.time - _started;

        // After 0.15s, the first settled layer whose state differs from its baseline is taken as
        // the one playing the action.
        if (_layer < 0)
        {
            if (elapsed > 0.15f)
            {
                for (var i = 0; i < _baseline!.Length && i < _animator.layerCount; i++)
                {
                    if (_animator.IsInTransition(i))
                    {
                        continue;
                    }

                    var hash = _animator.GetCurrentAnimatorStateInfo(i).fullPathHash;

                    if (hash != _baseline![i])
                    {
                        _layer = i;
                        _hash = hash;
                        break;
                    }
                }
            }

            // Immediate same-clip recovery re-enters the idle state and the same hash.
            if (_layer < 0 && elapsed > 0.9f)
            {
                Replay();
            }

            return;
        }

        if (_layer >= _animator.layerCount || _animator.IsInTransition(_layer))
        {
            return;
        }

        var state = _animator.GetCurrentAnimatorStateInfo(_layer);

        // A new hash other than the baseline is adopted so chained sub-states keep being followed.
        if (state.fullPathHash != _hash && state.fullPathHash != _baseline![_layer])
        {
            _hash = state.fullPathHash;
        }

        // A looping recovery can hold one hash continuously; remember that the
        // original animation clearly reached its loop.
        if (state.loop)
        {
            _seenLoop = true;
        }

        // The 0.3s grace stops the start frames, which may still show baseline, from triggering an
        // immediate replay.
        if (elapsed > 0.3f)
        {
            // A return to baseline means the action state ended. The second branch
            // covers a non-looping clip reaching its end before the baseline hash
            // returns. Requiring a non-looping near-end prevents false replay.
            if (state.fullPathHash == _baseline![_layer]
                || (!_seenLoop && !state.loop && state.normalizedTime >= 0.97f))
            {
                Replay();
            }
        }
    }

    private void Replay()
    {
        // The baselines are taken again first, so the next detection compares against the current
        // states.
        MarkLayers();
        _animation!.SetTrigger(_parameter!);
    }

    /// <summary>
    /// Disabling stops the action so no Bool stays set on the Animator.
    /// </summary>
    private void OnDisable() => Stop();

    private void OnDestroy()
    {
        Stop();

        if (_body != null)
        {
            // The death handler is unhooked so a destroyed component is not called on death.
            _body.m_onDeath -= Stop;
        }
    }
}
