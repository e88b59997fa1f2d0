/*
 * Runs a full-screen overlay as a static phase machine. The phases are Charge, then Void, then
 * Exit, then Arrival, then None. Begin starts Charge, and Update moves to Void after 0.6 s. Void
 * lasts until Accepted switches to Exit. Exit lasts the longer of 0.5 s and the backdrop's exit
 * duration. Arrival lasts 0.5 s. All timing uses unscaled time. OnGUI draws the backdrop only in
 * Void and Exit.
 */
using PRIRONOR.Teleport.Rules;
using UnityEngine;

namespace PRIRONOR.Teleport.Travel
{
    /// <summary>
    /// Full-screen void drawn over a circle trip: the circle charges, the void holds until the
    /// teleport is accepted, then the exit and arrival play out. It only draws; travel is elsewhere.
    /// </summary>
    internal sealed class VoidTravelPresentation : MonoBehaviour
    {
        private const float ChargeSeconds = 0.6f;
        private const float ArrivalSeconds = 0.5f;
        private static VoidPhase _phase;
        private static float _phaseStarted, _travelStarted, _travelTime;
        private static IVoidBackdrop _backdrop;
        private static bool _chosen;

        internal static bool IsActive => _phase != VoidPhase.None;

        /// <summary>Glow of the circle under the player, 0 to 1 while it charges.</summary>
        internal static float CircleGlow => _phase == VoidPhase.Charge ? Mathf.Clamp01((Time.unscaledTime - _phaseStarted) / ChargeSeconds) : 0f;

        internal static void Begin(Player player)
        {
            // The backdrop is chosen on the first Begin only and is reused for every later trip.
            if (!_chosen) { _backdrop = VoidBackdrops.Choose(); _chosen = true; }
            Enter(VoidPhase.Charge);
        }

        internal static void Accepted(Player player)
        {
            if (_phase == VoidPhase.None) return;
            // The travel time runs from entering Void to acceptance. DrawExit receives it.
            _travelTime = Time.unscaledTime - _travelStarted;
            Enter(VoidPhase.Exit);
        }

        internal static void Cancel() => _phase = VoidPhase.None;

        private static void Enter(VoidPhase phase)
        {
            _phase = phase;
            _phaseStarted = Time.unscaledTime;
            if (phase == VoidPhase.Void) _travelStarted = _phaseStarted;
        }

        private void Update()
        {
            float elapsed = Time.unscaledTime - _phaseStarted;
            // Each phase is timed from its own start. For example, an exit duration of 0.8 s holds
            // Exit for 0.8 s, while 0.3 s still holds it for 0.5 s.
            if (_phase == VoidPhase.Charge && elapsed >= ChargeSeconds) Enter(VoidPhase.Void);
            else if (_phase == VoidPhase.Exit && elapsed >= Mathf.Max(ArrivalSeconds, _backdrop != null ? _backdrop.ExitDuration : 0f)) Enter(VoidPhase.Arrival);
            else if (_phase == VoidPhase.Arrival && elapsed >= ArrivalSeconds) _phase = VoidPhase.None;
        }

        private void OnGUI()
        {
            if (_backdrop == null || (_phase != VoidPhase.Void && _phase != VoidPhase.Exit)) return;
            Rect screen = new Rect(0f, 0f, Screen.width, Screen.height);
            float elapsed = Time.unscaledTime - _phaseStarted;
            if (_phase == VoidPhase.Void) _backdrop.DrawTravel(screen, 1f, elapsed);
            else _backdrop.DrawExit(screen, elapsed, _travelTime);
        }
    }
}
