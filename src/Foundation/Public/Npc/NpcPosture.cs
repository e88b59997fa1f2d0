using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// The supported route for an NPC to hold one of the body's short looping resting postures. It
    /// sets the boolean their animation state already reads, so nothing is started by a trigger that
    /// fires once (which is what left such emotes flashing past). Held on, Valheim clears nothing;
    /// Stop releases it and returns the body to its own feet.
    /// </summary>
    public static class NpcPosture
    {
        /// <summary>
        /// These are animator bool names; Hold and ClearHeld set them directly.
        /// </summary>
        public const string Sit = "emote_sit";
        public const string Kneel = "emote_kneel";
        public const string Rest = "emote_rest";
        public const string Relax = "emote_relax";

        private const string StopTrigger = "emote_stop";

        /// <summary>
        /// Keeps one posture going. Safe to call every tick.
        /// </summary>
        public static void Hold(ZSyncAnimation animation, string posture)
        {
            // An empty or null posture is ignored rather than passed to the animator.
            if (animation != null && !string.IsNullOrEmpty(posture))
                animation.SetBool(posture, true);
        }

        /// <summary>
        /// Clears every hold without changing whatever else the body is doing. Used when the hold
        /// ends for a reason other than standing, so that nothing keeps reporting a posture the
        /// body is no longer showing.
        /// </summary>
        public static void ClearHeld(ZSyncAnimation animation)
        {
            // All four bools are cleared together because the caller may not know which one was
            // held.
            if (animation == null) return;
            animation.SetBool(Sit, false);
            animation.SetBool(Kneel, false);
            animation.SetBool(Rest, false);
            animation.SetBool(Relax, false);
        }

        /// <summary>The game's own "stop whatever the body is doing" trigger.</summary>
        public static void Stop(ZSyncAnimation animation)
        {
            animation?.SetTrigger(StopTrigger);
        }

        /// <summary>Releases every held resting posture together with the own stop key, so that the body holds nothing after it stands.</summary>
        public static void StandUp(ZSyncAnimation animation)
        {
            // The bools are cleared before the trigger fires, so the stop is not followed by the
            // body sinking back into a still-set posture.
            if (animation == null) return;
            ClearHeld(animation);
            animation.SetTrigger(StopTrigger);
        }
    }
}
