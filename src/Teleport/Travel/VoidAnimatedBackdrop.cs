/*
 * Draws the travel backdrop from three animation clips: an optional entry clip, a required travel
 * clip that plays after it, and an optional exit clip that fades in over the continuing travel
 * frame.
 */
using UnityEngine;

namespace PRIRONOR.Teleport.Travel
{
    internal sealed class VoidAnimatedBackdrop : IVoidBackdrop
    {
        private const float ExitBlend = 0.3f;
        private readonly VoidAnimationClip _entry, _travel, _exit;

        private VoidAnimatedBackdrop(VoidAnimationClip entry, VoidAnimationClip travel, VoidAnimationClip exit)
        { _entry = entry; _travel = travel; _exit = exit; }

        /// <summary>
        /// Returns null when the travel clip cannot be loaded, so callers can fall back to another
        /// backdrop.
        /// </summary>
        public static VoidAnimatedBackdrop Load()
        {
            VoidAnimationClip travel = VoidAnimationClip.Load("vacio_viaje");
            return travel != null
                ? new VoidAnimatedBackdrop(VoidAnimationClip.Load("vacio_entrada"), travel,
                    VoidAnimationClip.Load("vacio_salida"))
                : null;
        }

        public float EntryDuration => _entry != null ? _entry.Duration : 0f;
        public float ExitDuration => _exit != null ? _exit.Duration : 0f;
        public bool HasOwnEffects => true;

        /// <summary>
        /// The entry clip plays until its duration ends, then the travel clip plays with time
        /// counted from the end of entry; with no entry clip that duration is 0.
        /// </summary>
        public void DrawTravel(Rect screen, float zoom, float time)
        {
            if (time < EntryDuration) _entry.Draw(screen, time);
            else _travel.Draw(screen, time - EntryDuration, true);
        }

        public void DrawExit(Rect screen, float exitTime, float travelTime)
        {
            if (_exit == null) return;
            // Opacity ramps up over 0.3 s; 0.15 s into the exit gives 0.5.
            float opacity = Mathf.Clamp01(exitTime / ExitBlend);
            Color written = GUI.color;
            // Keep the travel frame visible underneath the exit clip while the exit clip fades in.
            if (opacity < 1f) DrawTravel(screen, 1f, travelTime + exitTime);
            GUI.color = new Color(written.r, written.g, written.b, written.a * opacity);
            _exit.Draw(screen, exitTime);
            GUI.color = written;
        }
    }
}
