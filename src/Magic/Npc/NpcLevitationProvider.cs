/*
 * Reports and changes NPC levitation. IsLevitating reads the networked bool
 * "PRIRONOR.Magic.v2.FlightSphere". SetLevitating acts only on the owner's instance and compares
 * against that flag to decide when to start or stop the sphere and animation. It never writes the
 * flag itself.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Presentation;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;
namespace PRIRONOR.Magic.Npc
{
    internal sealed class NpcLevitationProvider : INpcLevitationProvider
    {
        public bool IsLevitating(Character character)
        {
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() &&
                view.GetZDO().GetBool("PRIRONOR.Magic.v2.FlightSphere", false);
        }
        public void Attach(Humanoid actor) { HumanoidLevitationAnimation.For(actor); }
        public void SetLevitating(Humanoid actor, bool active, bool moving)
        {
            if (actor == null) return;
            ZNetView view = actor.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            HumanoidLevitationAnimation vfx = HumanoidLevitationAnimation.For(actor);
            // The flag is read before any change. Start effects run only on the switch into
            // levitation, while the pose is refreshed on every active call.
            bool was = IsLevitating(actor);
            if (active)
            {
                if (!was) { vfx?.OnStart(actor); SpellSphereVisual.Flight(actor, true, true); }
                vfx?.SetState(actor, moving ? HumanoidLevitationAnimation.FlightPose.Flying
                    : HumanoidLevitationAnimation.FlightPose.Floating);
            }
            else if (was) { SpellSphereVisual.Flight(actor, false, true); vfx?.OnStop(actor); }
        }
    }
}
