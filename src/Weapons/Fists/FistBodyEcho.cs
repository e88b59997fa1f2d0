/*
 * Plays one translucent off-white echo of the actor's body, adding a MeleeArtEchoView the first
 * time and reusing it afterwards. A lunge and a step pass different echo counts, offsets and
 * timings. Nothing plays on a headless instance or while slash effects are off.
 */
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    // A translucent echo of the body on a lunge or a step, drawn by the shared
    // melee art echo view.
    internal static class FistBodyEcho
    {
        internal const float Ahead = 1.3f;

        internal static void Show(Humanoid actor, Vector3 direction)
        {
            Play(actor, false);
        }

        internal static void Step(Humanoid actor)
        {
            Play(actor, true);
        }

        private static void Play(Humanoid actor, bool step)
        {
            if (actor == null || Jotunn.Managers.GUIManager.IsHeadless() ||
                !SwordPresentationConfig.SlashEffects)
            {
                return;
            }

            var view = actor.GetComponent<MeleeArtEchoView>();
            if (view == null)
            {
                view = actor.gameObject.AddComponent<MeleeArtEchoView>();
            }
            // A step passes 3 and an offset of 0, while a lunge passes 1 and Ahead (1.3) as the
            // offset.
            view.Play(actor, new Color(0.95f, 0.95f, 0.93f, 0.3f),
                step ? 3 : 1, step ? 0f : Ahead, step ? 0.06f : 0.15f,
                step ? 0.4f : 0.9f, step ? 0.06f : 0.16f);
        }
    }
}
