/*
 * Plays the emote trigger that DialogueRules pairs with a situation on the speaker's body. It
 * skips the gesture when the body is dead, attacking, swimming or off the ground, or when danger
 * is found within 24 m. It also skips it when the body moves faster than 2.5 m/s and the situation
 * does not allow gestures while moving.
 */
using PRIRONOR.Dialogue.Rules;
using PRIRONOR.Dialogue.Runtime;
using UnityEngine;

namespace PRIRONOR.Dialogue.Presentation
{
    internal static class GesturePresenter
    {
        internal static void Play(Speaker e, Situation s)
        {
            string gesture = DialogueRules.Gesture(s);
            Character c = e.Body;
            if (gesture == null || c == null || c.IsDead() || c.InAttack() || c.IsSwimming() || !c.IsOnGround())
            {
                return;
            }
            bool moving = c.GetVelocity().magnitude > 2.5f;
            if (!DialogueRules.GestureWhileMoving(s) && moving)
            {
                return;
            }
            if (WorldProbe.InDanger(c, 24f))
            {
                return; // never a gesture while in danger
            }
            ZSyncAnimation animation = c.GetComponent<ZSyncAnimation>();
            if (animation != null)
            {
                animation.SetTrigger("emote_" + gesture);
            }
        }
    }
}
