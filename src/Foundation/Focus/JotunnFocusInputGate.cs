/*
 * Blocks game input through GUIManager while focus is held and lifts the block on Exit, but not
 * while a mouse button is still down. If a button is down at Exit, a hidden persistent
 * ReleaseWaiter polls every frame and unblocks once both buttons have been up across two
 * successive updates. Enter cancels a pending wait, so refocusing keeps the existing block.
 */
using System;
using Jotunn;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Focus;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PRIRONOR.Foundation.Focus
{
    /// <summary>Open-ended input hold. Existing Jotunn groups stack without exposing a game-input release operation.</summary>
    internal sealed class JotunnFocusInputGate : IFocusInputGate
    {
        public void Enter()
        {
            if (_waiter != null) _waiter.Cancel();
            // _held ensures one hold applies at most one block, however often Enter is called.
            if (_held) return;
            // On a headless instance or outside the scene named main, Enter throws and leaves
            // input untouched.
            if (GUIManager.IsHeadless() || SceneManager.GetActiveScene().name != "main")
                throw new InvalidOperationException("Window focus is available only in the gameplay client scene.");
            GUIManager.BlockInput(true);
            _held = true;
        }

        public void Exit()
        {
            if (!_held) return;
            // A window that spans input release remains mounted while the physical button is still
            // held elsewhere. Never unblock until it has been released for at least one frame.
            if (!Input.GetMouseButton(0) && !Input.GetMouseButton(1)
                && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1))
            {
                Unblock();
                return;
            }
            if (_waiter == null)
            {
                // The waiter is created once and reused. HideAndDontSave and DontDestroyOnLoad
                // keep it hidden and alive across scene loads.
                var host = new GameObject("MT_FocusReleaseWaiter") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(host);
                _waiter = host.AddComponent<ReleaseWaiter>();
                _waiter.Done = Unblock;
            }
            _waiter.Arm();
        }

        private void Unblock()
        {
            if (!_held) return;
            GUIManager.BlockInput(false);
            _held = false;
        }

        private bool _held;
        private ReleaseWaiter _waiter;

        private sealed class ReleaseWaiter : MonoBehaviour
        {
            internal Action Done;
            private int _releasedFrame = -1;

            internal void Arm()
            {
                // Resetting the release frame makes each wait start fresh.
                _releasedFrame = -1;
                enabled = true;
            }

            internal void Cancel() { enabled = false; }

            private void Update()
            {
                if (Input.GetMouseButton(0) || Input.GetMouseButton(1))
                {
                    _releasedFrame = -1;
                    return;
                }
                if (_releasedFrame < 0)
                {
                    _releasedFrame = Time.frameCount;
                    return;
                }
                // Example: buttons first seen up on frame 100 record 100, and the block lifts on
                // frame 101 if they are still up. A press in between resets the count.
                if (Time.frameCount <= _releasedFrame) return;
                enabled = false;
                Done?.Invoke();
            }
        }
    }
}
