/*
 * Gives non-player humanoids a spell-free presentation API. Attach calls For on the casting view
 * and the levitation animation without any ownership check. Begin, SetCharge and Launch drive the
 * casting view only on the client that owns the live actor. Spells are looked up by id in the
 * catalog, so an unknown id returns false and shows nothing.
 */
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Execution.CastingPresentation;
using PRIRONOR.Magic.Presentation;
using UnityEngine;

namespace PRIRONOR.Magic.Public
{
    /// <summary>
    /// Spell-free presentation boundary for third-party humanoid NPCs. Visuals
    /// remain owned by their casting actor and never claim a projectile hit.
    /// </summary>
    public static class HumanoidMagicPresentation
    {
        public static void Attach(Humanoid actor)
        {
            if (actor == null) return;
            CastingPresentationView.For(actor);
            HumanoidLevitationAnimation.For(actor);
        }

        /// <summary>
        /// Requires an alive actor whose network view is valid and owned locally. Every call that
        /// starts or changes visuals passes through this check, so only the owning client drives
        /// them.
        /// </summary>
        private static bool Owns(Humanoid actor)
        {
            if (actor == null || actor.IsDead()) return false;
            var view = actor.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner();
        }

        public static bool Begin(Humanoid actor, string spellId, CastPhase phase)
        {
            Definitions.MagicSpellDefinition spell;
            // CastPhase.Idle is refused, and an unknown spell id returns false without touching
            // the view.
            if (!Owns(actor) || phase == CastPhase.Idle ||
                !Definitions.MagicSpellCatalog.TryGet(spellId, out spell)) return false;
            CastingPresentationView.For(actor).Begin(spell, phase);
            return true;
        }

        public static void SetCharge(Humanoid actor, float charge, float heat)
        {
            if (!Owns(actor)) return;
            if (float.IsNaN(charge) || float.IsInfinity(charge) || float.IsNaN(heat) || float.IsInfinity(heat)) return;
            // Non-finite inputs are dropped, because clamping NaN still gives NaN. Finite values
            // are clamped, so charge 7 and heat -0.2 become 5 and 0.
            CastingPresentationView.For(actor).SetCharge(Mathf.Clamp(charge, 1f, 5f), Mathf.Clamp01(heat));
        }

        public static bool Launch(Humanoid actor, string spellId)
        {
            Definitions.MagicSpellDefinition spell;
            if (!Owns(actor) || !Definitions.MagicSpellCatalog.TryGet(spellId, out spell)) return false;
            CastingPresentationView.For(actor).Launch(spell, true);
            return true;
        }

        public static void Cancel(Humanoid actor)
        {
            if (actor == null) return;
            // Unlike the other calls, this skips the owner check and uses GetComponent rather than
            // For, so an actor without a casting view is left untouched.
            actor.GetComponent<CastingPresentationView>()?.CancelOwned();
        }
    }
}
