using System;
using System.Collections;
using PRIRONOR.Magic.Talents;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Runs spell effects off the cast moment - after a delay, or repeatedly
    /// over a channel - from one shared MonoBehaviour.
    /// </summary>
    internal sealed class MagicScheduler : MonoBehaviour
    {
        private static MagicScheduler _instance;

        internal static void Attach(GameObject host)
        {
            // Only the first attach counts. Later calls are ignored while an instance lives.
            if (_instance == null && host != null) _instance = host.AddComponent<MagicScheduler>();
        }

        internal static void After(float delay, Action action)
        {
            // With no instance, or a null action, the request is silently dropped.
            if (_instance != null && action != null) _instance.StartCoroutine(AfterRoutine(delay, action));
        }

        // repeats a tick every interval for the given duration, with direct
        // talent effects suppressed while each tick runs.
        internal static void Repeat(float interval, float duration, Action tick)
        {
            if (_instance != null && tick != null)
                _instance.StartCoroutine(RepeatRoutine(interval, duration, tick));
        }

        private static IEnumerator AfterRoutine(float delay, Action action)
        {
            yield return new WaitForSeconds(delay);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so one failed effect does not take down the
                // scheduler.
                Debug.LogError("[PRIRONOR.Magic] Deferred spell effect failed: " + ex);
            }
        }

        private static IEnumerator RepeatRoutine(float interval, float duration, Action tick)
        {
            // The first tick runs at once. Ticks continue while Time.time is before end: interval
            // 0.25 and duration 1 give about four.
            float end = Time.time + duration;
            // One wait object is reused for every tick.
            var wait = new WaitForSeconds(interval);
            while (Time.time < end)
            {
                // The previous value is saved and restored in finally, so nested or failing ticks
                // leave the outer state intact.
                bool prev = MagicTalentCapstone.SuppressDirect;
                MagicTalentCapstone.SuppressDirect = true;
                try { tick(); }
                catch (Exception ex)
                {
                    Debug.LogError("[PRIRONOR.Magic] Repeating spell effect failed: " + ex);
                    // One failing tick ends the whole repeat.
                    yield break;
                }
                finally
                {
                    MagicTalentCapstone.SuppressDirect = prev;
                }
                yield return wait;
            }
        }

        // stop every pending effect when the scheduler is disabled.
        private void OnDisable()
        {
            // Coroutines do not resume when the object is re-enabled, so pending effects are lost.
            StopAllCoroutines();
        }

        private void OnDestroy()
        {
            // Clears the instance so a later Attach can create a new one.
            if (_instance == this) _instance = null;
        }
    }
}
