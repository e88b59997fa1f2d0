/*
 * Freezes an Animator on the highest point of a cheer clip so a gesture can be held. Begin caches
 * the instance ids of clips whose names contain "cheer", rebuilding them only when the animator
 * changes, and arms capture 0.1 s later. Tick runs each frame and finds the layer playing such a
 * clip. It then follows the right hand's height through HeldGesturePeakRules until the hand passes
 * its peak, and from then on replays the state at that normalized time. A transition or a state
 * change on that layer, or Clear, ends the hold.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.CastingPresentation;

/// <summary>Holds only the cheer animation, leaving the locomotion layer intact.</summary>
internal sealed class HeldCheerPose
{
    private Animator _configured;
    private readonly HashSet<int> _cheerClips = new();
    private int _layer = -1;

    /// <summary>
    /// Builds the cheer clip set ahead of time and then leaves the pose inactive.
    /// </summary>
    internal void Preload(Animator animator)
    {
        Begin(animator);
        Clear();
    }

    private readonly List<AnimatorClipInfo> _clips = new(16);
    private Animator _animator;
    private int _state;
    private float _captureAt;
    private float _normalized;
    private HeldGesturePeakRules _peak;
    private const float Drop = 0.03f;
    private const float FallbackPeak = 0.5f;
    private bool _active, _holding;
    private Transform _hand;

    internal void Begin(Animator animator)
    {
        Clear();

        if (_configured != animator)
        {
            _configured = animator;
            _cheerClips.Clear();
            var controller = animator != null ? animator.runtimeAnimatorController : null;
            if (controller != null)
            {
                var clips = controller.animationClips;
                for (var i = 0; i < clips.Length; i++)
                {
                    // Clips are matched by instance id, which is what GetCurrentAnimatorClipInfo
                    // yields in Tick.
                    if (clips[i] != null && clips[i].name.IndexOf("cheer", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        _cheerClips.Add(clips[i].GetInstanceID());
                }
            }
        }

        _animator = animator;
        // The delay gives the animator time to enter the cheer state.
        _captureAt = Time.time + 0.1f;
        _holding = false;
        _peak = default;
        // Non-humanoid rigs get no hand, so Tick falls back to a fixed half-clip hold.
        _hand = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
        _active = animator != null;
    }

    internal void Tick()
    {
        if (!_active || _animator == null || Time.time < _captureAt) return;

        if (_layer < 0)
        {
            // Searches layers from the top down and skips any in transition. The first layer
            // playing a cheer clip is locked in until Clear.
            for (var l = _animator.layerCount - 1; l >= 0; l--)
            {
                if (_animator.IsInTransition(l)) continue;
                _clips.Clear();
                _animator.GetCurrentAnimatorClipInfo(l, _clips);
                for (var i = 0; i < _clips.Count; i++)
                {
                    var clip = _clips[i].clip;
                    if (clip == null || !_cheerClips.Contains(clip.GetInstanceID())) continue;
                    var state = _animator.GetCurrentAnimatorStateInfo(l);
                    _layer = l;
                    _state = state.fullPathHash;
                    break;
                }
                if (_layer >= 0) break;
            }
            // Nothing is found yet, so the search repeats next frame.
            if (_layer < 0) return;
        }

        // Leaving the state clears the pose, and only a new Begin restarts it.
        if (_animator.IsInTransition(_layer) || _animator.GetCurrentAnimatorStateInfo(_layer).fullPathHash != _state)
        {
            Clear();
            return;
        }

        if (_holding)
        {
            // Playing each frame pins the normalized time on this layer only, so other layers keep
            // animating.
            _animator.Play(_state, _layer, _normalized);
            return;
        }

        var current = _animator.GetCurrentAnimatorStateInfo(_layer).normalizedTime;
        // Without a hand bone, the pose holds at FallbackPeak once playback reaches it.
        if (_hand == null)
        {
            if (current >= FallbackPeak)
            {
                _normalized = FallbackPeak;
                _holding = true;
            }
            return;
        }

        // The height is taken in the animator's local space, so moving or turning the character
        // doesn't count as a rise.
        var height = _animator.transform.InverseTransformPoint(_hand.position).y;
        if (_peak.Sample(height, current, Drop))
        {
            _normalized = _peak.PeakTime;
            _holding = true;
            _animator.Play(_state, _layer, _normalized);
        }
    }

    internal void Clear()
    {
        _active = false;
        _animator = null;
        _layer = -1;
        _clips.Clear();
    }
}

/// <summary>
/// The first sample sets a baseline. A rise starts once the height exceeds the lowest value by the
/// tolerance, and the highest height and its time are then tracked. Sample returns true once the
/// height drops the tolerance below that peak. Example with tolerance 0.03: 1.00, 0.98, 1.02
/// (rise), 1.10 (peak), 1.06 returns true with PeakTime taken from the 1.10 sample.
/// </summary>
internal struct HeldGesturePeakRules
{
    private float _lowest, _highest;
    private bool _sampled, _rising;

    internal float PeakTime { get; private set; }

    internal bool Sample(float height, float normalizedTime, float tolerance)
    {
        // Non-finite samples are ignored and leave the state unchanged.
        if (float.IsNaN(height) || float.IsInfinity(height) ||
            float.IsNaN(normalizedTime) || float.IsInfinity(normalizedTime)) return false;

        if (!_sampled)
        {
            _lowest = _highest = height;
            _sampled = true;
            return false;
        }

        if (!_rising)
        {
            if (height < _lowest) _lowest = height;
            if (height - _lowest < tolerance) return false;
            _rising = true;
            _highest = height;
            PeakTime = normalizedTime;
            return false;
        }

        if (height > _highest)
        {
            _highest = height;
            PeakTime = normalizedTime;
        }

        return height < _highest - tolerance;
    }
}
